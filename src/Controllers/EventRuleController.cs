/*
 * Exposes HTTP endpoints that read and replace the event and action rules held by the
 * configuration manager. The GET endpoint projects the configured rule groups into API types. The
 * POST endpoint validates the incoming groups, converts them back into configuration types on the
 * object returned by GetCurrentConfigClone, and submits that object through TryUpdate. Conditions
 * whose attribute is not in _optionList are saved with ValueId, SubValue and SubValueId cleared.
 * Exceptions in either endpoint become a 400 response built by ErrorHelper.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using OrionIntegration.Helpers;
using IConfigurationManager = OrionIntegration.Configuration.IConfigurationManager;
using OrionIntegration.Types;

namespace OrionIntegration.Controllers
{
    /// <summary>
    /// Both endpoints sit under api/rules and require the Basic authentication scheme.
    /// </summary>
    [Route("api/rules")]
    [Authorize(AuthenticationSchemes = "Basic")]
    public class EventRuleController : ControllerBase
    {
        /// <summary>
        /// Attribute names whose conditions keep ValueId, SubValue and SubValueId when saved;
        /// Contains matches each entry exactly and case-sensitively.
        /// </summary>
        private readonly String[] _optionList = new String[] {
            "Тип события", 
            "Точка доступа (дверь)", 
            "Раздел", 
            "Группа разделов", 
            "Элемент", 
            "Тип элемента", 
            "Компьютер", 
            "Зона доступа", 
            "Режим прохода", 
            "Сотрудник" 
        };

        public EventRuleController(IConfigurationManager configManager)
        {
            this.ConfigManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
        }

        private IConfigurationManager ConfigManager { get; }

        /// <summary>
        /// Handles GET api/rules, returning both rule sections, with each condition copied field by
        /// field into new API objects.
        /// </summary>
        [HttpGet]
        public IActionResult GetEventRules()
        {
            try
            {
                // Starting from empty lists means a null section in the configuration comes back
                // as an empty list rather than null.
                var eventRules = new List<GeneralRule<EventRule>>();
                var actionRules = new List<GeneralRule<ActionRule>>();
                if (this.ConfigManager.CurrentConfiguration.EventRules != null)
                {
                    // Rules?.Select leaves Rules null for a group with no rules, and the Where
                    // then drops that group along with any group whose Marker is null; for groups
                    // (A, rules), (null, rules) and (B, null), only A is returned.
                    eventRules = this.ConfigManager.CurrentConfiguration.EventRules.Select(chr => new GeneralRule<EventRule>
                    {
                        Marker = chr.Marker,
                        Rules = chr.Rules?.Select(r => new EventRule
                        {
                            Id = r.Id,
                            Name = r.Name,
                            EventConditions = r.EventConditions.Select(c => new EventCondition
                            {
                                Id = c.Id,
                                Attribute = c.Attribute,
                                Condition = c.Condition,
                                Value = c.Value,
                                ValueId = c.ValueId,
                                SubValueId = c.SubValueId,
                                SubValue = c.SubValue
                            }).ToList()
                        }).ToList()
                    }).Where(chr => chr.Marker != null && chr.Rules != null).ToList();
                }
                if (this.ConfigManager.CurrentConfiguration.ActionRules != null)
                {
                    // Action groups are projected without the Marker/Rules filter used for event
                    // groups, and each rule also carries its ActionId.
                    actionRules = this.ConfigManager.CurrentConfiguration.ActionRules.Select(chr => new GeneralRule<ActionRule>
                    {
                        Marker = chr.Marker,
                        Rules = chr.Rules.Select(r => new ActionRule
                        {
                            Id = r.Id,
                            Name = r.Name,
                            ActionId = r.ActionId,
                            EventConditions = r.EventConditions.Select(c => new EventCondition
                            {
                                Id = c.Id,
                                Attribute = c.Attribute,
                                Condition = c.Condition,
                                Value = c.Value,
                                ValueId = c.ValueId,
                                SubValueId = c.SubValueId,
                                SubValue = c.SubValue
                            }).ToList()
                        }).ToList()
                    }).ToList();
                }
                return this.Ok(new Rules {
                    EventRules = eventRules,
                    ActionRules = actionRules
                });
            }
            catch (Exception ex)
            {
                return this.BadRequest(ErrorHelper.GetError("Не удалось получить правила", ex));
            }
        }

        /// <summary>
        /// Handles POST api/rules/update; a null body skips validation, and both configuration
        /// sections are then set to null.
        /// </summary>
        [HttpPost("update")]
        public IActionResult UpdateEventRules([FromBody] Rules rules)
        {
            try
            {
                // All stops at the first invalid group, and an empty list passes; event groups are
                // checked before action groups.
                if (rules != null && !rules.EventRules.All(Validate))
                {
                    return this.BadRequest("Неправильные параметры запроса");
                }

                if (rules != null && !rules.ActionRules.All(Validate))
                {
                    return this.BadRequest("Неправильные параметры запроса");
                }

                // Edits go to the object returned by GetCurrentConfigClone, and nothing is
                // submitted until TryUpdate below.
                var config = this.ConfigManager.GetCurrentConfigClone();
                // The Rules?.Select step would yield a null rule list for a group without rules,
                // but validation above already rejects such groups when the body is present.
                config.EventRules = rules?.EventRules.Select(chr => new Configuration.GeneralRule<Configuration.EventRule>(
                    chr.Marker,
                    chr.Rules?
                        .Select(this.GetEventRule)
                        .ToList())).ToList();

                config.ActionRules = rules?.ActionRules.Select(chr => new Configuration.GeneralRule<Configuration.ActionRule>(
                    chr.Marker, 
                    chr.Rules?
                        .Select(this.GetActionRule)
                        .ToList()))
                    .ToList();
                // A false result from TryUpdate returns 400 without an exception, so the catch
                // block is not reached.
                if (!this.ConfigManager.TryUpdate(config))
                {
                    return this.BadRequest("Не удалось обновить файл конфигурации");
                }
                
                return this.Ok();
            }
            catch (Exception ex)
            {
                return this.BadRequest(ErrorHelper.GetError("Не удалось обновить правила", ex));
            }
        }

        /// <summary>
        /// Converts one API event rule into its configuration form, keeping Id and Name. Condition
        /// references survive only for attributes listed in _optionList. For example, a condition
        /// whose attribute equals the first entry keeps its ValueId, while one with any other
        /// attribute keeps only Id, Attribute, Condition and Value.
        /// </summary>
        private Configuration.EventRule GetEventRule(EventRule r)
        {
            return new Configuration.EventRule(
                r.Id,
                r.Name,
                r.EventConditions.Select(c => {
                    if (!this._optionList.Contains(c.Attribute))
                    {
                        return new Configuration.EventCondition(
                            id: c.Id, 
                            attribute: c.Attribute, 
                            condition: c.Condition, 
                            value: c.Value,
                            valueId: null,
                            subValue: null,
                            subValueId: null);
                    }

                    return new Configuration.EventCondition(
                        id: c.Id, 
                        attribute: c.Attribute, 
                        condition: c.Condition, 
                        value: c.Value, 
                        valueId: c.ValueId,
                        subValue: c.SubValue, 
                        subValueId: c.SubValueId);
                }).ToList());
        }

        /// <summary>
        /// Performs the same condition conversion as GetEventRule and additionally passes ActionId
        /// through to the configuration rule.
        /// </summary>
        private Configuration.ActionRule GetActionRule(ActionRule r)
        {
            return new Configuration.ActionRule(
                r.Id,
                r.Name,
                r.EventConditions.Select(c => {
                    if (!this._optionList.Contains(c.Attribute))
                    {
                        return new Configuration.EventCondition(
                            id: c.Id, 
                            attribute: c.Attribute, 
                            condition: c.Condition, 
                            value: c.Value,
                            valueId: null,
                            subValue: null,
                            subValueId: null);
                    }

                    return new Configuration.EventCondition(
                        id: c.Id, 
                        attribute: c.Attribute, 
                        condition: c.Condition, 
                        value: c.Value, 
                        valueId: c.ValueId,
                        subValue: c.SubValue, 
                        subValueId: c.SubValueId);
                }).ToList(),
                actionId: r.ActionId);
        }

        /// <summary>
        /// Accepts an event group only when its Marker is not blank, its Rules list is present, no
        /// single rule repeats an attribute, and every condition passes the condition overload.
        /// </summary>
        private static bool Validate(GeneralRule<EventRule> rule)
        {
            if (string.IsNullOrWhiteSpace(rule.Marker))
            {
                return false;
            }

            if (rule.Rules == null)
            {
                return false;
            }

            // Grouping is done per rule, so two conditions with attribute X in one rule fail,
            // while two rules each holding one X condition pass.
            if (rule.Rules.Select(eventRule => eventRule.EventConditions
                .GroupBy(x => x.Attribute)
                .Any(g => g.Count() > 1))
                .Any(anyDuplicate => anyDuplicate))
            {
                return false;
            }

            // Method-group Validate here resolves to the EventCondition overload, since the
            // elements are conditions.
            if (!rule.Rules.All(r => r.EventConditions.All(Validate)))
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Applies the same checks as the event-group overload to action groups; ActionId is not
        /// examined.
        /// </summary>
        private static bool Validate(GeneralRule<ActionRule> rule)
        {
            if (string.IsNullOrWhiteSpace(rule.Marker))
            {
                return false;
            }

            if (rule.Rules == null)
            {
                return false;
            }

            if (rule.Rules.Select(eventRule => eventRule.EventConditions
                .GroupBy(x => x.Attribute)
                .Any(g => g.Count() > 1))
                .Any(anyDuplicate => anyDuplicate))
            {
                return false;
            }

            if (!rule.Rules.All(r => r.EventConditions.All(Validate)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires Id, Attribute, Condition and Value to be non-blank; ValueId, SubValue and
        /// SubValueId are not checked, because they may be cleared anyway during conversion.
        /// </summary>
        private static bool Validate(EventCondition condition)
        {
            if (string.IsNullOrWhiteSpace(condition.Id))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(condition.Attribute))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(condition.Condition))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(condition.Value))
            {
                return false;
            }

            return true;
        }
    }
}

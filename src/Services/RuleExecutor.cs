using Orion;
using OrionIntegration.Configuration;
using OrionIntegration.Converters;

namespace OrionIntegration.Services;

/// <summary>
/// The conditions of one rule as predicates on an access-control event; the rule passes when all
/// of them hold.
/// </summary>
public class RuleFuncs
{
    public RuleFuncs(IReadOnlyList<Func<TEvent, bool>> conditions)
    {
        Conditions = conditions;
    }

    public IReadOnlyList<Func<TEvent, bool>> Conditions { get; }

    public bool Accept(TEvent @event) => Conditions.All(condition => condition(@event));
}

/// <summary>
/// Turns the stored event rules into predicates through RulesConverter and applies them to events.
/// </summary>
public static class RuleExecutor
{
    public static Dictionary<string, IReadOnlyList<RuleFuncs>> GetRuleFunctionDictionary(IReadOnlyList<GeneralRule<ConditionRule>> rules)
    {
        return rules
            .GroupBy(rule => rule.Marker)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<RuleFuncs>)group
                .SelectMany(rule => rule.Rules ?? [])
                .Select(rule => new RuleFuncs((rule.EventConditions ?? []).Select(GetCondition).ToList()))
                .ToList());
    }

    /// <summary>
    /// The event property named by the attribute is compared, as text, with the condition's value;
    /// a condition that can't be evaluated rejects the event.
    /// </summary>
    private static Func<TEvent, bool> GetCondition(EventCondition condition)
    {
        return @event =>
        {
            try
            {
                var property = typeof(TEvent).GetProperty(RulesConverter.ConvertAttribute[condition.Attribute])!;
                var additionalCondition = RulesConverter.GetAdditionalCondition(condition);
                return RulesConverter.ConvertCondition[condition.Condition]((property.GetValue(@event)?.ToString(), RulesConverter.ConvertValue(condition)))
                    && (additionalCondition == null || additionalCondition(@event));
            }
            catch (Exception)
            {
                return false;
            }
        };
    }

    /// <summary>
    /// Tells whether the event passes at least one rule of the marker; filters holds the rules it
    /// passes.
    /// </summary>
    public static bool AcceptEvent(IReadOnlyDictionary<string, IReadOnlyList<RuleFuncs>> channelRules, TEvent @event,
        string marker, out IReadOnlyList<RuleFuncs> filters)
    {
        filters = channelRules.TryGetValue(marker, out var rules) ? rules.Where(rule => rule.Accept(@event)).ToList() : [];
        return filters.Count > 0;
    }
}

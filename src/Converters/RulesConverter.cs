/*
 * Translates rule conditions, whose attributes, operators and item types are given as Russian
 * display text, into event property names, comparison functions and values. ConvertAttribute
 * selects the event field and ConvertCondition the comparison. ConvertValue produces the value to
 * compare, and GetAdditionalCondition adds an extra filter where one attribute label needs it.
 */
using System;
using System.Collections.Generic;
using Orion;
using OrionIntegration.Configuration;

#nullable disable

namespace OrionIntegration.Converters;

public class RulesConverter
{
    /// <summary>
    /// Keyed by operator text. Both operands are lower-cased before comparison, so "ABC" equals
    /// "abc"; neither operand may be null, because ToLower is called on each.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Func<(string, string), bool>> ConvertCondition =
        new Dictionary<string, Func<(string, string), bool>>
        {
            {"Равно", p => Equals(p.Item1.ToLower(), p.Item2.ToLower())},
            {"Не равно", p => !Equals(p.Item1.ToLower(), p.Item2.ToLower())}
        };

    /// <summary>
    /// Maps attribute labels to event property names. Both the section label and the section-group
    /// label map to SectionId; GetAdditionalCondition tells them apart.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ConvertAttribute =
        new Dictionary<string, string>
        {
            {"Тип события", "EventTypeId"},
            {"Точка доступа (дверь)", "AccessPointId"},
            {"Раздел", "SectionId"},
            {"Группа разделов", "SectionId"},
            {"Элемент", "ItemId"},
            {"Тип элемента", "ItemType"},
            {"Компьютер", "ComputerId"},
            {"Зона доступа", "AccessZoneId"},
            {"Режим прохода", "PassMode"},
            {"Сотрудник", "PersonId"},
            {"Фамилия сотрудника", "LastName"},
            {"Имя сотрудника", "FirstName"},
            {"Отчество сотрудника", "MiddleName"},
            {"Описание события", "Description"},
            {"Номер карты доступа", "CardNo"},
            {"Табельный номер сотрудника", "TabNum"},
            {"Идентификатор заблокирован", "IsBlocked"},
            {"Нет прав доступа", "IsNoRights"},
            {"Нарушено правило antipassback", "IsBrokenAntipassback"},
            {"Нарушение окна времени", "IsBrokenTimeWindow"},
            {"Истек или не начался срок действия идентификатора", "IsExpired"},
            {"Ошибка ввода дополнительного кода", "IsAdditionalCodeInputError"},
            {"Предъявлен код принуждения", "IsDuressCode"},
            {"Ошибка подтверждающего кода", "IsConfirmationCodeError"},
            {"Ожидание подтверждения по кнопке", "IsConfirmationWaiting"},
        };

    public static Func<TEvent, bool> GetAdditionalCondition(EventCondition condition)
    {
        // For the section-group attribute, an event matches only when its ItemType is
        // "SECTIONGROUP". Every other attribute returns null, meaning no extra filter.
        if (condition.Attribute == "Группа разделов")
            return p => p.ItemType == "SECTIONGROUP";
        return null;
    }

    /// <summary>
    /// Priority: the item-type attribute converts its text; otherwise SubValueId wins over ValueId,
    /// and Value is the fallback. For example, ValueId 5 with no SubValueId yields "5".
    /// </summary>
    public static string ConvertValue(EventCondition condition)
    {
        if (condition.Attribute == "Тип элемента")
            return ConvertItemType(condition.Value);
        if (condition.SubValueId != null)
            return condition.SubValueId.ToString();
        if (condition.ValueId != null) 
            return condition.ValueId.ToString();
        return condition.Value;
    }

    /// <summary>
    /// Only the exact lower-case labels match; any other text throws ArgumentOutOfRangeException.
    /// </summary>
    private static string ConvertItemType(string value)
    {
        return value switch
        {
            "раздел" => "SECTION",
            "вход (шлейф)" => "LOOP",
            "устройство" => "DEVICE",
            "считыватель" => "READER",
            "выход (реле)" => "RELAY",
            "зона доступа" => "ACCESSZONE",
            "точка доступа (дверь)" => "ACCESSPOINT",
            "группа разделов" => "SECTIONGROUP",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown item type")
        };
    }
}

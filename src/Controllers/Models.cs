using System.Collections.Generic;

namespace OrionIntegration.Controllers;

/// <summary>
/// Request and response models of the settings and rules routes; the stored forms are in
/// OrionIntegration.Configuration.
/// </summary>
public class ChannelBinder
{
    public string? ChannelMarker { get; set; }
    public int ReaderId { get; set; }
}

public class User
{
    public string? Login { get; set; }
    public string? Password { get; set; }
}

public class Rules
{
    public List<GeneralRule<EventRule>>? EventRules { get; set; }
    public List<GeneralRule<ActionRule>>? ActionRules { get; set; }
}

public class GeneralRule<T>
{
    public string? Marker { get; set; }
    public List<T>? Rules { get; set; }
}

public class EventRule
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public List<EventCondition>? EventConditions { get; set; }
}

public class ActionRule : EventRule
{
    public int? ActionId { get; set; }
}

public class EventCondition
{
    public string? Id { get; set; }
    public string? Attribute { get; set; }
    public string? Condition { get; set; }
    public string? Value { get; set; }
    public int? ValueId { get; set; }
    public string? SubValue { get; set; }
    public int? SubValueId { get; set; }
}

namespace OrionIntegration.Types;

// Request and response models of the access-control, analytics and video routes.

/// <summary>
/// The access-control server's address and credentials, in the same form as the other servers'.
/// </summary>
public class OrionSettings : ServerSettings
{
}

public class Credentials
{
    public string? Login { get; set; }
    public string? Password { get; set; }
}

public class OptionType
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public class OrionEventType
{
    public int Id { get; set; }
    public string? CharId { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? HexColor { get; set; }
    public bool IsAlarm { get; set; }
    public string? Comments { get; set; }
}

/// <summary>
/// A result of the access-control server with its error text, null when the call succeeded.
/// </summary>
public class OrionResponse<T>
{
    public OrionResponse(T? result, string? error)
    {
        Result = result;
        Error = error;
    }

    public T? Result { get; }
    public string? Error { get; }
}

public class ChannelData
{
    public int ChannelID { get; set; }
    public bool IsEnabled { get; set; }
    public string? Name { get; set; }
    public string? ServerName { get; set; }
    public string? Marker { get; set; }
}

public class ServerData
{
    public string? Name { get; set; }
    public string? ServerID { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? Login { get; set; }
    public string? Password { get; set; }
}

public class DominationServerData
{
    public List<ChannelData>? Channels { get; set; }
    public IReadOnlyList<AutomationAction>? ActionList { get; set; }
}

/// <summary>
/// A user event of a video server paired with the name of its macro.
/// </summary>
public class AutomationAction
{
    public int Id { get; set; }
    public int Access { get; set; }
    public string? Name { get; set; }
}

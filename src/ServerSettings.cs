namespace OrionIntegration;

/// <summary>
/// Address and credentials of an analytics or video server as the web interface sends and shows
/// them; the port stays text until the controllers have checked it.
/// </summary>
public class ServerSettings
{
    public string? Host { get; set; }
    public string? Port { get; set; }
    public string? Login { get; set; }
    public string? Password { get; set; }
    public bool IsConnected { get; set; }
    public bool IsConnecting { get; set; }
}

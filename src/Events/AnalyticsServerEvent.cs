/*
 * JSON-mapped connection status of the analytics server, with a string marker; it is nested inside
 * ServerEvent.
 */
using Newtonsoft.Json;

namespace OrionIntegration.Events;

public class AnalyticsServerEvent
{
    [JsonProperty("Marker")]
    public string Marker { get; set; }
    [JsonProperty("IsConnecting")]
    public bool IsConnecting { get; set; }
    [JsonProperty("IsConnected")]
    public bool IsConnected { get; set; }
}

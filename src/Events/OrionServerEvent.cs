/*
 * JSON-mapped connecting and connected flags for the Orion server, nested inside ServerEvent.
 */
using Newtonsoft.Json;

namespace OrionIntegration.Events;

public class OrionServerEvent
{
    [JsonProperty("IsConnecting")]
    public bool IsConnecting { get; set; }
    [JsonProperty("IsConnected")]
    public bool IsConnected { get; set; }

}

/*
 * JSON root holding Orion and analytics server status; a property missing from the JSON stays
 * null.
 */
using Newtonsoft.Json;

namespace OrionIntegration.Events;

public class ServerEvent
{
    [JsonProperty("Orion")]
    public OrionServerEvent Orion { get; set; }
    [JsonProperty("AnalyticsServer")]
    public AnalyticsServerEvent AnalyticsServer { get; set; }

}

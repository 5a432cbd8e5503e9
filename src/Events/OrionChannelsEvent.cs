/*
 * JSON shape that pairs an Orion event description with a string marker.
 */
using Newtonsoft.Json;

namespace OrionIntegration.Events;

public class OrionChannelsEvent
{
    [JsonProperty("Event")]
    public TOrionEvent Event { get; set; }
    [JsonProperty("Marker")]
    public string Marker { get; set; }
}

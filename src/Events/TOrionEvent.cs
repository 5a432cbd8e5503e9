/*
 * Event description; with no JsonProperty attribute, Newtonsoft maps it to a JSON key named
 * Description.
 */
using Newtonsoft.Json;

namespace OrionIntegration.Events;

public class TOrionEvent
{
    public string Description { get; set; }
}

/*
 * Deep-copies a value through a JSON serialize-and-deserialize round trip with the same settings.
 */
using Newtonsoft.Json;

namespace OrionIntegration.Configuration
{
    internal static class Json
    {
        public static T? DeepClone<T>(T? obj, JsonSerializerSettings? settings = null)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj, settings), settings);
        }
    }
}

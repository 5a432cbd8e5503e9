/*
 * Server-configuration file format that writes enum values as camelCase strings; its constructor
 * replaces the converter list on settings the base constructor has already created.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace OrionIntegration.Configuration
{
    internal class JsonServerConfig : JsonConfigurationFile<ServerConfig>
    {
        public JsonServerConfig()
        {
            JsonSerializerSettings.Converters = new List<JsonConverter>()
            {
                new StringEnumConverter(new CamelCaseNamingStrategy())
            };
        }
    }
}

/*
 * Reads, writes and clones a configuration object as UTF-8, indented JSON with null values
 * omitted. Subclasses add their own converters to the shared protected settings, which all three
 * operations use.
 */
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace OrionIntegration.Configuration
{
    internal abstract class JsonConfigurationFile<TConfig> : IConfigurationFile<TConfig>
    {
        private readonly Encoding _encoding = Encoding.UTF8;
        private readonly Formatting _formatting = Formatting.Indented;
        protected readonly JsonSerializerSettings JsonSerializerSettings;

        protected JsonConfigurationFile()
        {
            JsonSerializerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        }

        public void WriteConfiguration(string fileName, TConfig configuration)
        {
            string data = JsonConvert.SerializeObject(configuration, _formatting, JsonSerializerSettings);
            File.WriteAllText(fileName, data, _encoding);
        }

        public TConfig ReadConfiguration(string fileName)
        {
            string data = File.ReadAllText(fileName, _encoding);
            return JsonConvert.DeserializeObject<TConfig>(data, JsonSerializerSettings);
        }

        /// <summary>
        /// Cloning with the same settings as the file I/O means property-level converters run here
        /// too, so a clone matches what a save and reload would produce.
        /// </summary>
        public TConfig CloneConfiguration(TConfig configuration) => Json.DeepClone(configuration, JsonSerializerSettings);
    }
}

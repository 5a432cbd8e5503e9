/*
 * A Newtonsoft.Json converter for string properties that encrypts values with PasswordProtector
 * when writing and decrypts them when reading.
 */
using System;
using Newtonsoft.Json;
using OrionIntegration.Services;

namespace OrionIntegration.Converters
{
    public class PasswordProtectJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null) return;
            var stringValue = value.ToString();

            try
            {
                // Empty strings are written unchanged. If encryption throws, the exception is
                // printed and the string is written unencrypted.
                if (!string.IsNullOrEmpty(stringValue))
                    stringValue = PasswordProtector.Encrypt(stringValue);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            serializer.Serialize(writer, stringValue);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null) return null;
            var stringValue = string.Empty;
            var value = serializer.Deserialize(reader, objectType);
            if (value != null)
                stringValue = value.ToString();

            // Empty text is returned as is. If decryption throws, the exception is printed and the
            // text is returned exactly as read.
            if (string.IsNullOrEmpty(stringValue))
                return stringValue;

            try
            {
                stringValue = PasswordProtector.Decrypt(stringValue);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return stringValue;
        }

        public override bool CanConvert(Type objectType)
        {
            // Only the string type is claimed.
            return objectType == typeof(string);
        }
    }
}

// Stands in for the outside Common library's JsonHelper.
using System.Text.Json;

namespace Common
{
    public static class JsonHelper
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };

        public static T JsonToObject<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, options);
        }

        public static string ObjectToJson(object value)
        {
            return JsonSerializer.Serialize(value, options);
        }

        /// <summary>
        /// The key's value where the JSON is an object holding it, else null.
        /// </summary>
        public static string GetValueByKey(string json, string key)
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty(key, out var value))
            {
                return null;
            }

            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }
    }
}

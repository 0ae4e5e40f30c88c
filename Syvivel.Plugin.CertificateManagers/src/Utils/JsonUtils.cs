/*
 * Serializes and deserializes with the default System.Text.Json options. Deserialize throws
 * InvalidOperationException when the result is null, for example on the JSON literal null.
 */
using System.Text.Json;

namespace Syvivel.Plugin.CertificateManagers.Utils
{
    internal class JsonUtils
    {
        public static string Serialize<T>(T obj)
        {
            return JsonSerializer.Serialize(obj);
        }

        public static T Deserialize<T>(string json)
        {
            var result = JsonSerializer.Deserialize<T>(json);

            return result == null ? throw new System.InvalidOperationException("Deserialization failed") : result;
        }
    }
}

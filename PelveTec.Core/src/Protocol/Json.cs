/*
 * Shared System.Text.Json settings for protocol messages and the settings file: camelCase names
 * when writing, case-insensitive matching when reading, and null properties omitted. Deserialize
 * turns a JSON null result into a JsonException, so callers get either an object or an exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveTec.Core.Protocol
{
    public static class Json
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

        public static T Deserialize<T>(string json) =>
            JsonSerializer.Deserialize<T>(json, Options) ?? throw new JsonException("Pusta odpowiedź");
    }
}

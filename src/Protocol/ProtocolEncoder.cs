using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObviRo.Protocol;

public static class ProtocolEncoder
{
    /// <summary>
    /// Shared options keep camelCase names and drop null values for every message, both when
    /// encoding and decoding.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Encode<T>(T message) where T : BaseMessage
    {
        return JsonSerializer.Serialize(message, Options);
    }

    /// <summary>
    /// Reads only the "type" field so the caller can pick the concrete class before a full decode;
    /// malformed JSON or a missing field yields null.
    /// </summary>
    public static string? DecodeType(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("type", out var typeProp))
                return typeProp.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns null for bad JSON instead of throwing, so one broken message cannot stop the receive
    /// loop.
    /// </summary>
    public static T? Decode<T>(string json) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch
        {
            return null;
        }
    }

    public static JsonDocument? ParseJson(string json)
    {
        try { return JsonDocument.Parse(json); }
        catch { return null; }
    }
}

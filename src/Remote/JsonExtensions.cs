using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Remote;

public static class JsonExtensions
{
    /// <summary>
    /// Deserializes JSON text without throwing.
    /// </summary>
    /// <returns><c>true</c> with the value if <paramref name="text"/> is JSON of <typeparamref name="T"/>, else <c>false</c>.</returns>
    public static bool TryDeserialize<T>(this string text, [NotNullWhen(true)] out T? value, JsonTypeInfo<T> typeInfo)
    {
        try
        {
            value = JsonSerializer.Deserialize(text, typeInfo);
        }
        catch (JsonException)
        {
            value = default;
        }
        // JSON null gives false as well. Only JsonException is caught; other exceptions propagate.
        return value is not null;
    }
}

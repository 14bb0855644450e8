using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.CheckoutCom.Infrastructure.Serialization;

/// <summary>
/// Accepts a JSON integer into a nullable whole number. Anything else, a
/// number with a fraction among it, reads as null rather than being rounded
/// to fit.
/// </summary>
internal sealed class CheckoutComExactIntegerConverter : JsonConverter<long?>
{
    public override long? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, even a string, object or array, so the reader
        // always ends past it.
        JsonElement value = JsonElement.ParseValue(ref reader);

        // For example, 12.5, "12", or an integer beyond the long range all read as null.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long exact)
            ? exact
            : null;
    }

    /// <summary>
    /// Serializing any member that carries this converter throws.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer, long? value, JsonSerializerOptions options) =>
        throw new NotSupportedException("This converter only reads.");
}

/*
 * Writes and reads BrowserType as its Description string ("chrome_131"), refusing a string that
 * names no member.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace H2Client.Models;

public class BrowserTypeConverter : JsonConverter<BrowserType>
{
    /// <summary>
    /// Finds the enum field whose name is the value's ToString and reads its DescriptionAttribute;
    /// a value that is not a named member, or a member without the attribute, ends in a
    /// NullReferenceException.
    /// </summary>
    private static string Describe(BrowserType value) =>
        typeof(BrowserType).GetField(value.ToString())!.GetCustomAttribute<DescriptionAttribute>()!.Description;

    public override BrowserType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        // Linear search over the members, returning the first whose description equals the token
        // text; a null or unmatched text falls through to the JsonException.
        foreach (var value in Enum.GetValues<BrowserType>())
            if (Describe(value) == text) return value;
        throw new JsonException($"Unknown browser type: {text}");
    }

    public override void Write(Utf8JsonWriter writer, BrowserType value, JsonSerializerOptions options) =>
        writer.WriteStringValue(Describe(value));
}

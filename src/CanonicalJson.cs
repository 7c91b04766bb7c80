/*
 * Produces and checks the one byte form that hashes and signatures are taken over. Validate walks
 * a parsed element recursively and throws ContractException on a duplicate member name, a lone
 * surrogate or a number that is not a plain Int64 integer. Write applies the same string and
 * number reads while emitting members in ordinal name order with no whitespace. Serialize turns
 * that text into UTF-8 and Sha256 hashes those bytes into lowercase hex, so two inputs that differ
 * only in member order or spacing hash alike.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SylaNor.ResponseService;

/// <summary>
/// RFC 8785 canonical JSON restricted to the contract's number space: every number is a plain
/// Int64 integer, so the canonical number form is its decimal text. Hashes and signatures are
/// only ever taken over these bytes.
/// </summary>
public static class CanonicalJson
{
    /// <summary>
    /// Throws on the first violation it meets, depth first; true, false and null have nothing to
    /// check and pass through the switch.
    /// </summary>
    public static void Validate(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // Ordinal, so names that differ only in case, such as "a" and "A", count as
                // distinct members.
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    if (!names.Add(ReadName(property)))
                        throw new ContractException("JSON member names must be unique.");
                    Validate(property.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray()) Validate(item);
                break;
            case JsonValueKind.String:
                ReadString(value);
                break;
            case JsonValueKind.Number:
                ReadInteger(value);
                break;
        }
    }

    /// <summary>
    /// The exclusion drops one member of the root object only, which lets an object be hashed
    /// without the member that will hold that hash; nested objects keep every member.
    /// </summary>
    public static byte[] Serialize(JsonElement value, string? excludedTopLevelProperty = null)
    {
        var builder = new StringBuilder();
        Write(builder, value, excludedTopLevelProperty);
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    public static string Sha256(JsonElement value, string? excludedTopLevelProperty = null) =>
        Hex.Lower(SHA256.HashData(Serialize(value, excludedTopLevelProperty)));

    private static void Write(StringBuilder builder, JsonElement value, string? excluded)
    {
        switch (value.ValueKind)
        {
            // For example {"b":1,"a":[true]} becomes {"a":[true],"b":1}, and "Z" (0x5A) sorts
            // before "a" (0x61).
            case JsonValueKind.Object:
                // Members are ordered by UTF-16 code units, which is what ordinal comparison does.
                var members = value.EnumerateObject()
                    .Select(property => (Name: ReadName(property), property.Value))
                    .Where(member => excluded is null || member.Name != excluded)
                    .OrderBy(member => member.Name, StringComparer.Ordinal)
                    .ToArray();
                builder.Append('{');
                for (int index = 0; index < members.Length; index++)
                {
                    if (index > 0)
                    {
                        // Sorting puts equal names next to each other, so comparing each name with
                        // the one before it finds every duplicate without a set.
                        if (members[index].Name == members[index - 1].Name)
                            throw new ContractException("JSON member names must be unique.");
                        builder.Append(',');
                    }
                    WriteString(builder, members[index].Name);
                    builder.Append(':');
                    Write(builder, members[index].Value, null);
                }
                builder.Append('}');
                break;
            case JsonValueKind.Array:
                builder.Append('[');
                bool first = true;
                foreach (var item in value.EnumerateArray())
                {
                    if (!first) builder.Append(',');
                    first = false;
                    Write(builder, item, null);
                }
                builder.Append(']');
                break;
            case JsonValueKind.String:
                WriteString(builder, ReadString(value));
                break;
            case JsonValueKind.Number:
                // The raw text was already checked to be a plain integer, so this reproduces it,
                // for example -42, whatever the current culture is.
                builder.Append(ReadInteger(value).ToString(CultureInfo.InvariantCulture));
                break;
            case JsonValueKind.True:
                builder.Append("true");
                break;
            case JsonValueKind.False:
                builder.Append("false");
                break;
            case JsonValueKind.Null:
                builder.Append("null");
                break;
            // Only JsonValueKind.Undefined reaches here.
            default:
                throw new ContractException("Unsupported JSON value.");
        }
    }

    /// <summary>Minimal RFC 8785 escaping: quote, backslash and control characters only.</summary>
    private static void WriteString(StringBuilder builder, string value)
    {
        builder.Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (character < 0x20)
                        builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        builder.Append(character);
                    break;
            }
        }
        builder.Append('"');
    }

    private static string ReadName(JsonProperty property) => RequireWellFormed(property.Name);

    private static string ReadString(JsonElement value)
    {
        string? text;
        // An escaped lone surrogate cannot be turned into a string and is refused here.
        try { text = value.GetString(); }
        catch (InvalidOperationException) { throw new ContractException("JSON strings must be well-formed UTF-16."); }
        return RequireWellFormed(text ?? string.Empty);
    }

    private static string RequireWellFormed(string text)
    {
        for (int index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
                index++;
            else if (char.IsSurrogate(text[index]))
                throw new ContractException("JSON strings must not contain lone surrogates.");
        }
        return text;
    }

    /// <summary>Plain integers only: no fraction, exponent, leading zero or negative zero.</summary>
    private static long ReadInteger(JsonElement value)
    {
        var raw = value.GetRawText();
        var digits = raw.StartsWith('-') ? raw[1..] : raw;
        // The raw token text is checked so that only one spelling of each value is accepted: 42
        // and -7 pass, 007, 1.0, 1e2 and -0 fail the text checks, and 9223372036854775808 passes
        // them but fails TryGetInt64.
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit) || (digits.Length > 1 && digits[0] == '0')
            || raw == "-0" || !value.TryGetInt64(out var parsed))
            throw new ContractException("JSON numbers must be plain integers within Int64.");
        return parsed;
    }
}

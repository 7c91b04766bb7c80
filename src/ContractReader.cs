/*
 * Reads single fields from System.Text.Json elements and turns each shape, length, format or range
 * violation into a ContractException. Callers run ExactObject on an object first to pin its
 * property names, then call typed readers such as Text, Integer or Path on individual properties.
 * Most string readers pass through Text for length and control-character checks, and Pattern adds
 * a whole-string regex match on top. Path readers delegate the path rules to
 * LocalPathPolicy.TryNormalize.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SylaNor.ResponseService;

internal static class ContractReader
{
    /// <summary>
    /// These patterns carry no anchors. Pattern supplies the whole-string requirement by comparing
    /// the match length with the value length.
    /// </summary>
    private static readonly Regex IdentifierRegex = new("[A-Za-z0-9][A-Za-z0-9_.:@/-]{0,127}", RegexOptions.CultureInvariant);
    private static readonly Regex NonceRegex = new("[A-Za-z0-9_-]{24,128}", RegexOptions.CultureInvariant);
    private static readonly Regex ShaRegex = new("[0-9a-f]{64}", RegexOptions.CultureInvariant);
    /// <summary>
    /// IgnoreCase lets a lowercase "s-1-" prefix through. After the prefix, only digits and hyphens
    /// are allowed.
    /// </summary>
    private static readonly Regex SidRegex = new("S-1-[0-9-]{3,184}", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// This format is always 20 characters long and ends in a literal Z, which is why Timestamp
    /// asks Text for exactly 20.
    /// </summary>
    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    public static void ExactObject(JsonElement value, string field, string[] required,
        string[]? optional = null)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new ContractException($"{field} must be an object.");
        var allowed = new HashSet<string>(required, StringComparer.Ordinal);
        if (optional is not null) allowed.UnionWith(optional);
        // Duplicate property names collapse into one entry in this set. The check compares names
        // only and leaves value types to the field readers.
        var seen = value.EnumerateObject().Select(item => item.Name).ToHashSet(StringComparer.Ordinal);
        var missing = required.Where(item => !seen.Contains(item)).ToArray();
        var extra = seen.Where(item => !allowed.Contains(item)).ToArray();
        if (missing.Length != 0 || extra.Length != 0)
            throw new ContractException($"{field} has missing or unknown fields.");
    }

    public static string Text(JsonElement parent, string property, int minimum, int maximum)
    {
        // GetProperty throws KeyNotFoundException when the property is absent, so presence must
        // already be guaranteed by ExactObject.
        var element = parent.GetProperty(property);
        if (element.ValueKind != JsonValueKind.String)
            throw new ContractException($"{property} must be a string.");
        var value = element.GetString() ?? string.Empty;
        // Length is counted in UTF-16 code units, and any control character such as a tab or
        // newline fails.
        if (value.Length < minimum || value.Length > maximum || value.Any(char.IsControl))
            throw new ContractException($"{property} has an invalid length or characters.");
        return value;
    }

    public static string Pattern(JsonElement parent, string property, Regex pattern,
        int minimum, int maximum)
    {
        var value = Text(parent, property, minimum, maximum);
        // A partial match fails. For "S-1-5-18x", SidRegex matches "S-1-5-18" with length 8
        // against a value of length 9, so the value is rejected.
        if (!pattern.IsMatch(value) || pattern.Match(value).Length != value.Length)
            throw new ContractException($"{property} has an invalid format.");
        return value;
    }

    public static string Identifier(JsonElement parent, string property) =>
        Pattern(parent, property, IdentifierRegex, 1, 128);

    public static string Nonce(JsonElement parent, string property) =>
        Pattern(parent, property, NonceRegex, 24, 128);

    public static string Sha256(JsonElement parent, string property) =>
        Pattern(parent, property, ShaRegex, 64, 64);

    /// <summary>
    /// The 7 is "S-1-" plus the regex minimum of three characters, and the 188 is 4 plus 184.
    /// </summary>
    public static string Sid(JsonElement parent, string property) =>
        Pattern(parent, property, SidRegex, 7, 188);

    public static Guid Guid(JsonElement parent, string property)
    {
        var value = Text(parent, property, 36, 36);
        // An uppercase UUID parses but formats back in lowercase, so the round-trip comparison
        // rejects it.
        if (!System.Guid.TryParseExact(value, "D", out var parsed) || parsed.ToString("D") != value)
            throw new ContractException($"{property} must be a canonical lowercase UUID.");
        return parsed;
    }

    public static DateTimeOffset Timestamp(JsonElement parent, string property)
    {
        var value = Text(parent, property, 20, 20);
        // The result always carries a zero offset because of AssumeUniversal together with
        // AdjustToUniversal.
        if (!DateTimeOffset.TryParseExact(value, TimestampFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            throw new ContractException($"{property} must use YYYY-MM-DDTHH:MM:SSZ.");
        return parsed;
    }

    public static int Integer(JsonElement parent, string property, int minimum, int maximum)
    {
        var value = Integer64(parent, property, minimum, maximum);
        // Integer64 has already bounded the value to an int range, so this checked cast cannot
        // overflow.
        return checked((int)value);
    }

    public static long Integer64(JsonElement parent, string property, long minimum, long maximum)
    {
        var element = parent.GetProperty(property);
        // A fractional number such as 1.5 fails TryGetInt64 and is reported as out of range.
        if (!element.TryGetInt64(out var value) || value < minimum || value > maximum)
            throw new ContractException($"{property} must be an integer in the allowed range.");
        return value;
    }

    public static bool Boolean(JsonElement parent, string property)
    {
        var element = parent.GetProperty(property);
        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new ContractException($"{property} must be a boolean.");
        return element.GetBoolean();
    }

    public static T Enum<T>(JsonElement parent, string property) where T : struct, Enum
    {
        var value = Text(parent, property, 1, 64);
        // Matching is case-sensitive because ignoreCase is false.
        if (!System.Enum.TryParse<T>(value, false, out var parsed))
            throw new ContractException($"{property} has an unsupported value.");
        return parsed;
    }

    public static string OneOf(JsonElement parent, string property, params string[] allowed)
    {
        var value = Text(parent, property, 1, 256);
        if (!allowed.Contains(value, StringComparer.Ordinal))
            throw new ContractException($"{property} has an unsupported value.");
        return value;
    }

    public static string[] IdentifierArray(JsonElement parent, string property, int minimum, int maximum)
    {
        var element = parent.GetProperty(property);
        if (element.ValueKind != JsonValueKind.Array)
            throw new ContractException($"{property} must be an array.");
        var values = element.EnumerateArray().Select((item, index) =>
        {
            // Each element is wrapped in a one-property document so that Identifier's
            // property-based reader can validate it. A non-string element fails inside Text.
            using var document = JsonDocument.Parse("{\"v\":" + item.GetRawText() + "}");
            return Identifier(document.RootElement, "v");
        }).ToArray();
        // Count and duplicates are checked only after every element has validated. Duplicates are
        // compared ordinally.
        if (values.Length < minimum || values.Length > maximum || values.Distinct(StringComparer.Ordinal).Count() != values.Length)
            throw new ContractException($"{property} has an invalid count or duplicates.");
        return values;
    }

    public static string[] PathArray(JsonElement parent, string property, int minimum, int maximum)
    {
        var element = parent.GetProperty(property);
        if (element.ValueKind != JsonValueKind.Array)
            throw new ContractException($"{property} must be an array.");
        var values = element.EnumerateArray().Select(item =>
        {
            if (item.ValueKind != JsonValueKind.String)
                throw new ContractException($"{property} entries must be strings.");
            var path = item.GetString() ?? string.Empty;
            ValidatePath(path, property);
            return path;
        }).ToArray();
        // Duplicates are compared ignoring case, so "C:\a.txt" and "c:\A.TXT" count as the same
        // entry.
        if (values.Length < minimum || values.Length > maximum
            || values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
            throw new ContractException($"{property} has an invalid count or duplicates.");
        return values;
    }

    public static string Path(JsonElement parent, string property)
    {
        var path = Text(parent, property, 1, 1024);
        ValidatePath(path, property);
        return path;
    }

    public static string? OptionalString(JsonElement parent, string property, Regex pattern,
        int minimum, int maximum)
    {
        var element = parent.GetProperty(property);
        // The property must still exist. A JSON null yields null, and any other value must pass
        // the full Pattern check.
        return element.ValueKind == JsonValueKind.Null ? null
            : Pattern(parent, property, pattern, minimum, maximum);
    }

    public static void RequireLiteral(JsonElement parent, string property, string expected)
    {
        // Passing the expected length as both bounds rejects wrong lengths inside Text. The
        // ordinal compare then rejects a case variant such as "hkcu".
        if (!string.Equals(Text(parent, property, expected.Length, expected.Length), expected, StringComparison.Ordinal))
            throw new ContractException($"{property} is unsupported.");
    }

    private static void ValidatePath(string path, string property)
    {
        // The normalized form is discarded. Callers keep and return the raw input string.
        if (!LocalPathPolicy.TryNormalize(path, out _))
            throw new ContractException($"{property} must be a fully qualified local filesystem path.");
    }
}

/*
 * Builds the fact dictionaries reported for a native status source and turns raw text into bounded
 * labels. Available adds available, source and observed_at fields to the caller's facts.
 * Unavailable carries only a reason. Both are checked by PrivacyGuard.EnsureSafe before being
 * returned.
 */
using System.Text;
using System.Text.Json;

namespace SylaNor.ResponseService;

internal static class NativeStatusFacts
{
    public static IReadOnlyDictionary<string, object> Available(string source, IReadOnlyDictionary<string, object> facts)
    {
        // The initializer runs after the copy, so these three keys overwrite any same-named caller
        // facts.
        var result = new Dictionary<string, object>(facts, StringComparer.Ordinal)
        {
            ["available"] = true,
            ["source"] = source,
            ["observed_at"] = DurableLedger.FormatTimestamp(DateTimeOffset.UtcNow)
        };
        PrivacyGuard.EnsureSafe(result);
        return result;
    }

    public static IReadOnlyDictionary<string, object> Unavailable(string source, string reason)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["available"] = false,
            ["source"] = source,
            ["reason"] = reason
        };
        PrivacyGuard.EnsureSafe(result);
        return result;
    }

    public static string StateHash(IReadOnlyDictionary<string, object> facts)
    {
        // Round-trips through UTF-8 JSON because CanonicalJson.Sha256 takes a JsonElement.
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(facts));
        return CanonicalJson.Sha256(document.RootElement);
    }

    public static string BoundedText(string? value, int maximumCharacters)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        var builder = new StringBuilder(Math.Min(value.Length, maximumCharacters));
        foreach (var rune in value.EnumerateRunes())
        {
            var replacement = Rune.IsControl(rune) ? " " : rune.ToString();
            // The limit counts UTF-16 chars, and a rune that would not fit ends the loop, so
            // surrogate pairs are never split. For example, with a limit of 3, "ab😀" gives "ab".
            if (builder.Length + replacement.Length > maximumCharacters)
            {
                break;
            }

            builder.Append(replacement);
        }

        // A result that trims to empty, such as all control characters, becomes "unknown".
        var text = builder.ToString().Trim();
        return text.Length == 0 ? "unknown" : text;
    }

    public static string Token(string? value, int maximumCharacters)
    {
        var text = BoundedText(value, maximumCharacters);
        // A single disallowed character, including a space, turns the whole value into "unknown".
        return text.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_')
            ? text
            : "unknown";
    }
}

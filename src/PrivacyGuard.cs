using System.Text.Json;
using System.Text.RegularExpressions;

namespace SylaNor.ResponseService;

/// <summary>
/// Last check before anything leaves the service or enters the ledger: no member may carry a path,
/// nonce, secret or plaintext, and no string may be a file path or unbounded text.
/// </summary>
public static class PrivacyGuard
{
    private static readonly string[] DeniedNameEndings =
        ["path", "paths", "nonce", "secret", "password", "private_key", "plaintext"];
    private static readonly Regex WindowsPath = new(@"^([A-Za-z]:[\\/]|\\\\|//)", RegexOptions.CultureInvariant);

    public static void EnsureSafe(object? value)
    {
        var element = value is JsonElement json ? json : JsonSerializer.SerializeToElement(value);
        Walk(element);
    }

    private static void Walk(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    var name = property.Name.ToLowerInvariant();
                    if (DeniedNameEndings.Any(name.EndsWith))
                        throw Denied();
                    Walk(property.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray()) Walk(item);
                break;
            case JsonValueKind.String:
                var text = element.GetString() ?? string.Empty;
                if (text.Length > 4096 || WindowsPath.IsMatch(text) || Path.IsPathFullyQualified(text))
                    throw Denied();
                break;
        }
    }

    private static ContainmentException Denied() =>
        new("privacy_guard_denied", "A value would disclose a path, secret or unbounded text.");
}

namespace SylaNor.ResponseService;

/// <summary>Unpadded base64url (RFC 4648 section 5), decoded strictly.</summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Refuses padding, characters outside the alphabet and a length no encoding produces; a value
    /// that does not re-encode to itself carries stray trailing bits and is refused too.
    /// </summary>
    public static bool TryDecode(string? value, out byte[] decoded)
    {
        decoded = [];
        if (value is null || value.Length % 4 == 1
            || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
            return false;
        var standard = value.Replace('-', '+').Replace('_', '/');
        standard += new string('=', (4 - standard.Length % 4) % 4);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(standard); }
        catch (FormatException) { return false; }
        if (!string.Equals(Encode(bytes), value, StringComparison.Ordinal))
            return false;
        decoded = bytes;
        return true;
    }
}

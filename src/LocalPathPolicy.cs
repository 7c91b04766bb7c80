namespace SylaNor.ResponseService;

/// <summary>Accepts only a fully qualified local path of the running OS, in its full form.</summary>
public static class LocalPathPolicy
{
    public static bool TryNormalize(string path, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl) || !Path.IsPathFullyQualified(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
            || path.AsSpan(Math.Min(2, path.Length)).Contains(':')
            || path.Split('\\', '/').Contains(".."))
            return false;
        normalized = Path.GetFullPath(path);
        return true;
    }
}

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace SylaNor.ResponseService;

/// <summary>
/// Canonicalizes the boot time returned by Windows into the service's opaque
/// local boot id.
/// </summary>
public sealed class WindowsBootIdentityProvider : IBootIdentityProvider
{
    /// <summary>
    /// The trailing NUL ends the prefix so the tick bytes cannot merge into it; changing this
    /// string changes every boot id.
    /// </summary>
    private const string DomainSeparator = "sylanor-response-service/windows-os-boot-v1\0";

    public WindowsBootIdentityProvider()
        : this(CreateWindowsBootTimeSource())
    {
    }

    internal WindowsBootIdentityProvider(IWindowsBootTimeSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The id is fixed once per instance; a failing boot-time read makes construction throw.
        CurrentBootId = DeriveBootId(source.ReadLastBootTimeUtc());
    }

    public string CurrentBootId { get; }

    /// <summary>
    /// Hashes the UTC tick count of Windows LastBootUpTime, prefixed with a
    /// domain separator, into an opaque boot id.
    /// </summary>
    internal static string DeriveBootId(DateTimeOffset lastBootTime)
    {
        var domainBytes = Encoding.UTF8.GetBytes(DomainSeparator);
        var input = new byte[domainBytes.Length + sizeof(long)];
        domainBytes.CopyTo(input, 0);
        // Big-endian ticks make the hash input independent of machine byte order.
        BinaryPrimitives.WriteInt64BigEndian(
            input.AsSpan(domainBytes.Length),
            lastBootTime.UtcDateTime.Ticks);

        var digest = SHA256.HashData(input);
        // Only the first 16 digest bytes are kept, giving "boot-" plus 32 lowercase hex
        // characters.
        return "boot-" + Convert.ToHexString(digest.AsSpan(0, 16)).ToLowerInvariant();
    }

    private static IWindowsBootTimeSource CreateWindowsBootTimeSource()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "The Windows boot identity is Windows-only.");
        }

        return new WindowsWmiBootTimeSource();
    }
}

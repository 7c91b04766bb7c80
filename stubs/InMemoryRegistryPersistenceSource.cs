// Stands in for WindowsRegistryPersistenceSource (HKEY_USERS): an in-memory hive.
using System.Collections.Concurrent;

namespace SylaNor.ResponseService.Stubs;

/// <summary>An in-memory hive a caller writes values into; anything not written is absent.</summary>
internal sealed class InMemoryRegistryPersistenceSource : IRegistryPersistenceSource
{
    // Registry names are case-insensitive.
    private readonly ConcurrentDictionary<string, (string Kind, object? Data)> _values = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _deniedKeys = new(StringComparer.OrdinalIgnoreCase);

    public void Write(string userSid, string keyPath, string valueName, string kind, object? data) =>
        _values[Name(userSid, keyPath, valueName)] = (kind, data);

    /// <summary>Makes a key unreadable, as an ACL that denies the service would.</summary>
    public void Deny(string userSid, string keyPath) => _deniedKeys[Name(userSid, keyPath)] = true;

    public RegistryPersistenceSnapshot Read(string userSid, string keyPath, string valueName) =>
        _deniedKeys.ContainsKey(Name(userSid, keyPath)) ? RegistryPersistenceSnapshot.Inaccessible
        : _values.TryGetValue(Name(userSid, keyPath, valueName), out var value)
            ? RegistryPersistenceSnapshot.FromValue(value.Kind, value.Data)
            : RegistryPersistenceSnapshot.Absent;

    // NUL cannot occur in a contract string, so it separates the parts unambiguously.
    private static string Name(params string[] parts) => string.Join('\0', parts);
}

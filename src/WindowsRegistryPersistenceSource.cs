namespace SylaNor.ResponseService;

/// <summary>One exact registry value: present, absent, inaccessible, unsupported or corrupt.</summary>
internal sealed record RegistryPersistenceSnapshot(string Status, string? Kind, string? Data);

/// <summary>Reads HKEY_USERS\&lt;sid&gt;\&lt;key path&gt; value unexpanded.</summary>
internal sealed class WindowsRegistryPersistenceSource : IRegistryPersistenceSource
{
    public RegistryPersistenceSnapshot Read(string userSid, string keyPath, string valueName) =>
        throw new NotImplementedException("issue 5");
}

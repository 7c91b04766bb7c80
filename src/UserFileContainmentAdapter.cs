using System.Security.Cryptography;

namespace SylaNor.ResponseService;

/// <summary>
/// Inherits startup containment unchanged; user-file targeting differs only through the namespace
/// policy passed in.
/// </summary>
public sealed class UserFileContainmentAdapter : StartupContainmentAdapter
{
    public UserFileContainmentAdapter(
        IStartupFileSystem fileSystem, IStartupNamespacePolicy namespacePolicy,
        ResponseVault vault, DurableLedger ledger, long maximumSourceBytes,
        Action<string>? faultHook = null)
        : base(fileSystem, namespacePolicy, vault, ledger, maximumSourceBytes, faultHook) { }
}

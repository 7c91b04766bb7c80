/*
 * Records for a prepared encrypted preimage and its stored form; JSON serialization and
 * SafeReference both leave out the local paths and the snapshot.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SylaNor.ResponseService.Protection;

namespace SylaNor.ResponseService;

public sealed record PreparedPreimage(Guid ActionId, string PreimageRef, string TargetId, string EncryptedSha256,
    [property: System.Text.Json.Serialization.JsonIgnore] string EncryptedPath, [property: System.Text.Json.Serialization.JsonIgnore] string StagingPath, [property: System.Text.Json.Serialization.JsonIgnore]
    StartupFileSnapshot Snapshot)
{
    /// <summary>
    /// Returns only the reference, target and encrypted hash, so callers get no file paths or
    /// snapshot.
    /// </summary>
    public IReadOnlyDictionary<string, object> SafeReference() => new Dictionary<string, object>
    {
        ["preimage_ref"] = PreimageRef,
        ["target_id"] = TargetId,
        ["encrypted_preimage_sha256"] = EncryptedSha256
    };
}

/// <summary>
/// Holds the key only in protected form, beside the nonce, tag and ciphertext.
/// </summary>
internal sealed record EncryptedPreimageRecord(
    string SchemaVersion,
    Guid ActionId,
    string ProtectorId,
    byte[] ProtectedKey,
    byte[] Nonce,
    byte[] Tag,
    byte[] Ciphertext,
    string PlaintextSha256);

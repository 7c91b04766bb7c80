/*
 * Stores user action envelopes as protected JSON records, one file per action id under a root
 * directory that the constructor protects. Save serializes the envelope canonically, protects it,
 * hashes the plain canonical bytes, writes the record to a temp file with write-through and then
 * moves it into place. Load reads the record back and checks its schema, id and protector before
 * it unprotects the payload, then checks the hash and the envelope's identity. Plain and protected
 * byte arrays are zeroed after use in both directions.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SylaNor.ResponseService;

internal sealed record ProtectedLocalActionRecord(
    string SchemaVersion,
    Guid ActionId,
    string ProtectorId,
    string ProtectedAction,
    string ActionSha256);

public sealed class LocalUserActionStore
{
    private const string SchemaVersion = "sylanor-local-user-action-v1";
    private readonly string _root;
    private readonly IKeyProtector _protector;

    public LocalUserActionStore(string root, IKeyProtector protector, IVaultDirectoryProtector directoryProtector)
    {
        // The full path is fixed once, and the directory is protected before any record is
        // written.
        _root = Path.GetFullPath(root);
        _protector = protector;
        directoryProtector.Protect(_root);
    }

    public void Save(ActionEnvelope action)
    {
        // The hash is computed over the plain canonical bytes, so Load can check it only after
        // unprotecting.
        byte[] canonical = CanonicalJson.Serialize(action.Root);
        byte[] protectedBytes = _protector.Protect(canonical);
        // Set once this save has created its temp file, which a failed save then removes.
        string? createdTemp = null;
        try
        {
            var record = new ProtectedLocalActionRecord(
                SchemaVersion,
                action.ActionId,
                _protector.ProtectorId,
                Convert.ToBase64String(protectedBytes),
                Hex.Lower(SHA256.HashData(canonical)));

            string path = RecordPath(action.ActionId);
            // The temp name has a leading dot and the id in N format, 32 hex digits with no
            // hyphens.
            string temp = Path.Combine(_root, "." + action.ActionId.ToString("N") + ".tmp");
            byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(record, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            });
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // createdTemp is set only after CreateNew succeeds, so a failed open never
                    // deletes a temp file this save did not create.
                    createdTemp = temp;
                    stream.Write(serialized);
                    stream.Flush(flushToDisk: true);
                }
            // Move without overwrite throws if the record already exists, so each action id can be
            // saved only once.
            File.Move(temp, path);
        }
        catch when (createdTemp is not null)
        {
            // A leftover temp file would make every later save of this action id fail.
            File.Delete(createdTemp);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public ActionEnvelope Load(Guid actionId)
    {
        var record = JsonSerializer.Deserialize<ProtectedLocalActionRecord>(
            File.ReadAllBytes(RecordPath(actionId)),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })
            ?? throw new ContainmentException("local_action_invalid", "The quarantine action record is invalid.");
        // The record must match this schema, the requested id and this protector before any
        // unprotect is tried.
        if (record.SchemaVersion != SchemaVersion
            || record.ActionId != actionId
            || record.ProtectorId != _protector.ProtectorId)
        {
            throw new ContainmentException("local_action_invalid", "The quarantine action record binding is invalid.");
        }

        byte[] protectedBytes;
        try { protectedBytes = Convert.FromBase64String(record.ProtectedAction); }
        catch (FormatException error) { throw new ContainmentException("local_action_invalid", error.Message); }
        byte[] canonical = _protector.Unprotect(protectedBytes);
        try
        {
            // The hash is compared as lowercase hex with ordinal string equality.
            if (Hex.Lower(SHA256.HashData(canonical)) != record.ActionSha256)
                throw new ContainmentException("local_action_invalid", "The quarantine action record failed integrity validation.");
            using var document = JsonDocument.Parse(canonical);
            var action = ActionEnvelope.Parse(document.RootElement);
            // Only a USER_FILE_QUARANTINE envelope whose own id matches the requested one is
            // accepted.
            if (action.ActionId != actionId || action.ActionCode != "USER_FILE_QUARANTINE")
                throw new ContainmentException("local_action_invalid", "The quarantine action record has the wrong identity.");
            return action;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    /// <summary>
    /// For an id, the record file is its N-format digits followed by .action.v1.json inside the
    /// root.
    /// </summary>
    private string RecordPath(Guid actionId)
        => Path.Combine(_root, actionId.ToString("N") + ".action.v1.json");
}

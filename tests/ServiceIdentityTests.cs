/*
 * Covers the persisted service identity. Its parts are the load-or-create path, the public pin
 * file, opaque ids and MACs, signed frames, tamper detection, legacy records, staged key rotation
 * and rotation acknowledgement. Each test uses a fresh temp root and a fake clock, and Open
 * reloads from disk every time. That way each assertion sees only what was persisted, never
 * leftover in-memory state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Time.Testing;
using SylaNor.ResponseService.Stubs;

namespace SylaNor.ResponseService.Tests;

public sealed class ServiceIdentityTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory();
    /// <summary>
    /// A fixed fake clock keeps validity windows and the acknowledgement retry deterministic.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero));
    private readonly FileKeyProtector _protector;
    private readonly ServiceOptions _options;

    public ServiceIdentityTests()
    {
        // The file-backed protector encrypts the key material stored in the identity record.
        _protector = new FileKeyProtector(Path.Combine(_root.FullName, "protector.key"));
        // Only the identity path, the pin path and one allowed client SID are set. Every other
        // option keeps its default.
        _options = new ServiceOptions
        {
            IdentityPath = Path.Combine(_root.FullName, "identity", "service-identity.v1.json"),
            IdentityPinPath = Path.Combine(_root.FullName, "public", "service-identity.pin.json"),
            AllowedClientSids = ["S-1-5-21-1-2-3-1001"]
        };
    }

    public void Dispose() => _root.Delete(recursive: true);

    private ServiceIdentity Open() => ServiceIdentity.LoadOrCreate(_options, _protector, sandbox: true, _time);

    /// <summary>
    /// Parses the pin file the identity publishes, which holds the current key and, after a
    /// rotation, the previous one.
    /// </summary>
    private ParsedServiceIdentityPin Pin() => ServiceIdentity.ReadPin(File.ReadAllBytes(_options.IdentityPinPath));

    /// <summary>
    /// Builds a rotation request from the identity's current key id and generation, valid for five
    /// minutes from now. It passes the pin path and the allowed SIDs along to StageRotation.
    /// </summary>
    private ServiceIdentityRotationReceipt Rotate(ServiceIdentity identity) => identity.StageRotation(new ServiceIdentityRotationRequest(
        Guid.NewGuid(), Base64Url.Encode(RandomNumberGenerator.GetBytes(32)), "tenant-1", "device-1", identity.KeyId, identity.Generation,
        _time.GetUtcNow(), _time.GetUtcNow().AddMinutes(5), _time.GetUtcNow().AddDays(1), Guid.NewGuid().ToString("N"),
        new RequestSignature("desktop-key", "identity_rotation", "ES256", new byte[64])), _options.IdentityPinPath, _options.AllowedClientSids, true);

    [Fact]
    public void ReopenKeepsKeyAndIdentifiers()
    {
        var first = Open();
        var second = Open();
        // A freshly created identity is at generation 1, and reopening it does not raise that.
        Assert.Equal(1, second.Generation);
        Assert.Equal(first.KeyId, second.KeyId);
        // The published pin names the same current key as the identity.
        Assert.Equal(first.KeyId, Pin().Trust.Current.KeyId);
        Assert.Equal(first.OpaqueId("ledger", "a", "b"), second.OpaqueId("ledger", "a", "b"));
        // ("ab") and ("a", "b") give different ids, so the parts are not simply joined together.
        Assert.NotEqual(first.OpaqueId("ledger", "ab"), first.OpaqueId("ledger", "a", "b"));
        Assert.Equal(first.ComputeMac("record", [1, 2]), second.ComputeMac("record", [1, 2]));
        // A MAC over empty data under the same label does not equal the opaque id's bytes.
        Assert.NotEqual(Convert.FromHexString(first.OpaqueId("record")), first.ComputeMac("record", []));
    }

    [Fact]
    public void FrameVerifiesWithThePinnedKeyAndFailsWhenChanged()
    {
        var frame = Open().CreateAuthenticatedFrame("status_receipt", new { accepted = true, Ledger = new { last_sequence = 4 } },
            Base64Url.Encode(RandomNumberGenerator.GetBytes(32)), "S-1-5-21-1-2-3-1001", "boot-1", Guid.NewGuid());
        var wire = JsonNode.Parse(JsonSerializer.SerializeToUtf8Bytes(frame,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }))!.AsObject();
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Pin().Trust.Current.PublicKeySpki, out _);
        // Checks the ECDSA P-256/SHA-256 signature with the pinned public key. The signed bytes
        // are the canonical JSON of the wire object with the signature property left out.
        bool Verifies() => Base64Url.TryDecode(wire["signature"]!.GetValue<string>(), out var signature)
            && key.VerifyData(CanonicalJson.Serialize(JsonSerializer.SerializeToElement(wire), "signature"), signature, HashAlgorithmName.SHA256);

        Assert.Equal(4, wire["payload"]!["ledger"]!["last_sequence"]!.GetValue<int>());
        Assert.True(Verifies());
        // Changing the key generation breaks the signature, so that field is part of the signed
        // bytes.
        wire["service_key_generation"] = 2;
        Assert.False(Verifies());
    }

    [Theory]
    [InlineData("record")]
    [InlineData("head")]
    public void TamperedRecordOrHeadIsRefused(string target)
    {
        Open();
        if (target == "record")
        {
            var record = JsonNode.Parse(File.ReadAllText(_options.IdentityPath))!;
            // Edits the record's Generation in place without touching the head file.
            record["Generation"] = 2;
            File.WriteAllText(_options.IdentityPath, record.ToJsonString());
        }
        else
        {
            var head = JsonNode.Parse(File.ReadAllText(_options.IdentityPath + ".head.json"))!;
            var payload = Convert.FromBase64String(head["ProtectedPayload"]!.GetValue<string>());
            // Flips the lowest bit of the last byte of the protected head payload.
            payload[^1] ^= 1;
            head["ProtectedPayload"] = Convert.ToBase64String(payload);
            File.WriteAllText(_options.IdentityPath + ".head.json", head.ToJsonString());
        }
        // Both kinds of tampering make loading throw a CryptographicException.
        Assert.ThrowsAny<CryptographicException>(Open);
    }

    [Fact]
    public void LegacyRecordOpensAsGenerationOne()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var identifierKey = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(_options.IdentityPath)!);
        // Writes a legacy-format record that holds only the protected private key and the
        // protected identifier key.
        File.WriteAllBytes(_options.IdentityPath, JsonSerializer.SerializeToUtf8Bytes(new LegacyProtectedServiceIdentityRecord(
            "legacy", _protector.ProtectorId, _protector.Protect(key.ExportPkcs8PrivateKey()), _protector.Protect(identifierKey))));

        var identity = Open();
        // A legacy record loads as generation 1, with a key id derived from that key's public
        // SPKI.
        Assert.Equal((1L, ServiceIdentity.DeriveKeyId(key.ExportSubjectPublicKeyInfo())), (identity.Generation, identity.KeyId));
        // A second open gives the same key id, so the legacy key stays in use.
        Assert.Equal(identity.KeyId, Open().KeyId);
    }

    [Fact]
    public void StageRotationLoadsTheNewKeyAfterRestart()
    {
        var identity = Open();
        var ledgerId = identity.OpaqueId("ledger", "x");
        // The rotation is staged, not applied: the receipt reports generation 2 and asks for a
        // restart.
        var receipt = Rotate(identity);

        Assert.Equal((2L, identity.KeyId, true), (receipt.Generation, receipt.PreviousKeyId, receipt.RestartRequired));
        Assert.True(identity.RestartRequired);
        // The identity already open keeps generation 1 until it is reopened.
        Assert.Equal(1, identity.Generation);
        // A second rotation while one is still pending is refused.
        Assert.Throws<IdentityRotationException>(() => Rotate(identity));
        var reopened = Open();
        Assert.Equal((2L, receipt.CurrentKeyId, false), (reopened.Generation, reopened.KeyId, reopened.RestartRequired));
        // The ledger opaque id survives rotation, so the identifier key is carried over unchanged.
        Assert.Equal(ledgerId, reopened.OpaqueId("ledger", "x"));
        var trust = Pin().Trust;
        // After rotation the pin names the new key as current and the old key as previous.
        Assert.Equal((2L, receipt.CurrentKeyId, identity.KeyId), (trust.Generation, trust.Current.KeyId, trust.Previous?.KeyId));
        Assert.Equal(receipt.PreviousKeyValidUntil, trust.PreviousValidUntil);
    }

    [Fact]
    public void AcknowledgementChecksThePinAndRaisesTheHighWater()
    {
        var identity = Open();
        // Saves the record and head file bytes from before rotation so they can be restored later.
        var oldFiles = new[] { "", ".head.json" }.Select(suffix => (suffix, File.ReadAllBytes(_options.IdentityPath + suffix))).ToArray();
        Rotate(identity);
        var rotated = Open();
        ServiceIdentityRotationAcknowledgementReceipt Acknowledge(string pinSha) => rotated.AcknowledgeRotation(new(
            Guid.NewGuid(), Base64Url.Encode(RandomNumberGenerator.GetBytes(32)), "tenant-1", "device-1", rotated.KeyId, rotated.Generation,
            pinSha, _time.GetUtcNow(), _time.GetUtcNow().AddMinutes(5), Guid.NewGuid().ToString("N"),
            new RequestSignature("desktop-key", "identity_rotation", "ES256", new byte[64])), _options.IdentityPinPath);
        // The acknowledgement must carry the lowercase SHA-256 of the pin file as it is on disk
        // now.
        var pinSha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(_options.IdentityPinPath)));

        // A hash that does not match the pin file is refused.
        Assert.Throws<AuthorizationException>(() => Acknowledge(new string('0', 64)));
        var receipt = Acknowledge(pinSha);
        Assert.Equal((2L, rotated.KeyId, pinSha, true), (receipt.Generation, receipt.CurrentKeyId, receipt.PinSha256, receipt.HighWaterAcknowledged));
        _time.Advance(TimeSpan.FromMinutes(1));
        // Acknowledging again a minute later returns an equal receipt.
        Assert.Equal(receipt, Acknowledge(pinSha));
        foreach (var (suffix, bytes) in oldFiles) File.WriteAllBytes(_options.IdentityPath + suffix, bytes);
        // Putting back the pre-rotation files fails to load once the rotation has been
        // acknowledged.
        Assert.Throws<IdentityRotationException>(Open);
    }
}

/*
 * Tests the request contract from end to end. A valid signed action request is built as a JSON
 * tree, parsed, and its digest checked; then one thing at a time is changed to show that parsing
 * refuses it. Further tests pin down the canonical JSON form that the digest is taken over, the
 * strict Base64url decoder, the length-prefixed IPC frame, the privacy guard's refusals and the
 * local path rules. ValidRequest builds a new tree on each call, so a test may change its copy
 * freely.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SylaNor.ResponseService.Tests;

public sealed class ContractTests
{
    /// <summary>
    /// Thirty-two bytes make 43 unpadded Base64url characters; the "challenge" refusal case below
    /// depends on that length.
    /// </summary>
    private static readonly string Challenge = Base64Url.Encode(new byte[32]);

    private static JsonObject ValidRequest() => new()
    {
        ["protocol_version"] = "sylanor-response-ipc-v1",
        ["request_id"] = "6f1d4c52-5a43-4b8e-9f0e-2c1b7f3e9a10",
        ["challenge"] = Challenge,
        ["operation"] = "execute_action",
        ["action"] = new JsonObject
        {
            ["schema_version"] = "security-remediation-v1",
            ["action_id"] = "0b8a3f7e-1c2d-4e5f-8a9b-0c1d2e3f4a5b",
            ["case_id"] = "a1b2c3d4-e5f6-4a7b-8c9d-0e1f2a3b4c5d",
            ["tenant_id"] = "tenant-1",
            ["device_id"] = "device-1",
            ["action_code"] = "DEFENDER_ACTIVE_SET_PREVIEW",
            ["risk_class"] = "R0",
            ["evidence"] = new JsonObject
            {
                ["finding_id"] = "finding-1", ["snapshot_sha256"] = new string('a', 64),
                ["source_health"] = "healthy", ["evidence_ids"] = new JsonArray("evidence-1")
            },
            ["target"] = new JsonObject
            {
                ["kind"] = "defender_active_set", ["identity"] = "defender", ["state_sha256"] = new string('b', 64),
                ["owner"] = "system", ["adapter"] = "defender_active_set_preview", ["adapter_version"] = "1.0"
            },
            ["authority"] = new JsonObject
            {
                ["proposer_class"] = "detector", ["actor_id"] = "detector-1", ["role"] = "detector",
                ["policy_version"] = "policy-1", ["device_group"] = "group-1", ["approval_rule"] = "automatic_r0"
            },
            ["boundaries"] = new JsonObject
            {
                ["arguments"] = new JsonObject(),
                ["allowed_effects"] = new JsonArray("read_defender_status", "write_ledger"),
                ["forbidden_effects"] = new JsonArray("arbitrary_command_execution", "defender_policy_change",
                    "delete_endpoint_object", "disable_security_control", "mutate_registry",
                    "mutate_scheduled_task", "start_defender_scan"),
                ["maximum_objects"] = 1
            },
            ["freshness"] = new JsonObject
            {
                ["issued_at"] = "2026-01-01T00:00:00Z", ["expires_at"] = "2026-01-01T00:05:00Z",
                ["nonce"] = "request-nonce-000000000000", ["idempotency_key"] = "key-1",
                ["boot_id"] = "boot-1", ["sequence"] = 1
            },
            ["recovery"] = new JsonObject
            {
                ["reversibility"] = "FULLY_REVERSIBLE", ["inverse_action_code"] = null, ["recovery_owner"] = "service"
            },
            ["approval"] = null
        },
        ["signatures"] = new JsonArray(new JsonObject
        {
            ["key_id"] = "proposal-1", ["purpose"] = "proposal", ["algorithm"] = "ES256",
            ["signature"] = Base64Url.Encode(new byte[64])
        })
    };

    private static SignedActionRequest Parse(string json) => SignedActionRequest.Parse(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void ValidSignedRequestParsesWithTheEnvelopeDigestLeavingOutTheApproval()
    {
        var request = Parse(ValidRequest().ToJsonString());
        Assert.Equal("execute_action", request.Operation);
        Assert.Equal("DEFENDER_ACTIVE_SET_PREVIEW", request.Action.ActionCode);
        Assert.Equal(Challenge, request.Challenge);
        Assert.Single(request.Signatures);
        // The action holds "approval": null, so leaving that member out changes the canonical
        // bytes. Together the two asserts show that the digest is taken without it.
        Assert.Equal(CanonicalJson.Sha256(request.Action.Root, "approval"), request.Action.ActionDigest);
        Assert.NotEqual(CanonicalJson.Sha256(request.Action.Root), request.Action.ActionDigest);
    }

    public static TheoryData<string> Refused() => new()
    {
        "duplicate", "float", "unknown", "challenge", "uncatalogued"
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void MalformedOrUncataloguedRequestsAreRefused(string fault)
    {
        var request = ValidRequest();
        var action = request["action"]!.AsObject();
        string json;
        switch (fault)
        {
            // JsonObject cannot hold a duplicate key, so the duplicate is made by editing the
            // text. The replace depends on the compact form that ToJsonString writes by default.
            // If the pattern stopped matching, the request would stay valid and this case would
            // fail.
            case "duplicate":
                json = request.ToJsonString().Replace("\"operation\":\"execute_action\"",
                    "\"operation\":\"execute_action\",\"operation\":\"execute_action\"");
                break;
            // The value 1.0 is integral, so it is the non-integer number form itself that gets
            // refused.
            case "float":
                json = request.ToJsonString().Replace("\"sequence\":1", "\"sequence\":1.0");
                break;
            case "unknown":
                action["extra"] = "x";
                json = request.ToJsonString();
                break;
            // The last of 43 characters holds 4 data bits and 2 unused bits. "B" sets an unused
            // bit, so no encoding of 32 bytes ends in it.
            case "challenge":
                request["challenge"] = Challenge[..42] + "B";
                json = request.ToJsonString();
                break;
            default:
                action["action_code"] = "DEFENDER_POLICY_DISABLE";
                json = request.ToJsonString();
                break;
        }
        Assert.Throws<ContractException>(() => Parse(json));
    }

    [Fact]
    public void CanonicalJsonSortsByCodeUnitsEscapesMinimallyAndLeavesOutTheExcludedMember()
    {
        using var document = JsonDocument.Parse(
            "{ \"b\": [true, null, -7], \"\\u20ac\": \"\\u00e9\\n\\u0001\\\"\\/\", \"A\": {\"z\": 0, \"y\": \"\"}, \"\\ud83d\\ude00\": 1, \"a\": false }");
        Assert.Equal("{\"A\":{\"y\":\"\",\"z\":0},\"a\":false,\"b\":[true,null,-7],\"\u20ac\":\"\u00e9\\n\\u0001\\\"/\",\"\ud83d\ude00\":1}",
            Encoding.UTF8.GetString(CanonicalJson.Serialize(document.RootElement)));
        Assert.Equal("{\"A\":{\"y\":\"\",\"z\":0},\"a\":false,\"b\":[true,null,-7],\"\ud83d\ude00\":1}",
            Encoding.UTF8.GetString(CanonicalJson.Serialize(document.RootElement, "\u20ac")));
    }

    [Theory]
    [InlineData("{\"a\":1,\"a\":2}")]
    [InlineData("{\"a\":[{\"b\":1,\"b\":1}]}")]
    [InlineData("{\"a\":1e3}")]
    [InlineData("{\"a\":-0}")]
    [InlineData("{\"a\":9223372036854775808}")]
    [InlineData("{\"a\":\"\\ud800\"}")]
    public void CanonicalJsonRefusesDuplicatesNonIntegersAndLoneSurrogates(string json)
    {
        // JsonDocument accepts every input here, so each refusal comes from a canonical-form rule.
        // The cases are a duplicate key at the top level or inside an array, an exponent even for
        // the integral 1e3, negative zero, 2^63 (one past long.MaxValue), and an unpaired high
        // surrogate.
        using var document = JsonDocument.Parse(json);
        Assert.Throws<ContractException>(() => CanonicalJson.Validate(document.RootElement));
    }

    [Fact]
    public void Base64UrlDecodesOnlyItsOwnUnpaddedForm()
    {
        // FB FF 01 splits into the 6-bit groups 62, 63, 60 and 1, which the URL alphabet writes as
        // "-", "_", "8" and "B".
        var bytes = new byte[] { 0xfb, 0xff, 0x01 };
        Assert.Equal("-_8B", Base64Url.Encode(bytes));
        Assert.True(Base64Url.TryDecode("-_8B", out var decoded));
        Assert.Equal(bytes, decoded);
        // Padding and the standard alphabet's "+" and "/" are refused. Encode would write FB FF as
        // "-_8"; "-_9" differs only in the two unused trailing bits, so it is refused too.
        Assert.False(Base64Url.TryDecode("-_8=", out _));
        Assert.False(Base64Url.TryDecode("+/8B", out _));
        Assert.False(Base64Url.TryDecode("-_9", out _));
    }

    [Fact]
    public async Task IpcFramesRoundTripAndBadLengthsOrShortStreamsAreRefused()
    {
        using var stream = new MemoryStream();
        // The prefix is a 4-byte little-endian length, here 3, and the payload follows it.
        await IpcProtocol.WriteFrameAsync(stream, [1, 2, 3], CancellationToken.None);
        Assert.Equal(new byte[] { 3, 0, 0, 0, 1, 2, 3 }, stream.ToArray());
        stream.Position = 0;
        Assert.Equal(new byte[] { 1, 2, 3 }, await IpcProtocol.ReadFrameAsync(stream, CancellationToken.None));
        // The refused frames are a zero length; a length of 1 + 16·65536 = 1,048,577 with nothing
        // behind it; a length of 3 with only 2 payload bytes; and a prefix cut to 2 bytes.
        foreach (var frame in new[] { new byte[] { 0, 0, 0, 0 }, [1, 0, 16, 0], [3, 0, 0, 0, 1, 2], [3, 0] })
            await Assert.ThrowsAsync<ContractException>(() => IpcProtocol.ReadFrameAsync(new MemoryStream(frame), CancellationToken.None));
    }

    /// <summary>
    /// Both key names and string values are checked: artifact_path, the mixed-case Request_Nonce
    /// and a private_key inside an array's object are refused as keys, and drive-letter and UNC
    /// file paths are refused as values.
    /// </summary>
    [Theory]
    [InlineData("{\"artifact_path\":\"x\"}")]
    [InlineData("{\"Request_Nonce\":\"x\"}")]
    [InlineData("{\"a\":[{\"private_key\":\"x\"}]}")]
    [InlineData("{\"a\":\"C:\\\\Users\\\\a\\\\x.exe\"}")]
    [InlineData("{\"a\":\"\\\\\\\\server\\\\share\\\\x\"}")]
    public void PrivacyGuardRefusesPathsSecretsAndFilePathValues(string json)
    {
        using var document = JsonDocument.Parse(json);
        var error = Assert.Throws<ContainmentException>(() => PrivacyGuard.EnsureSafe(document.RootElement));
        Assert.Equal("privacy_guard_denied", error.Code);
    }

    [Fact]
    public void PrivacyGuardRefusesUnboundedTextAndLocalPathPolicyAcceptsOnlyPlainFullPaths()
    {
        // 4096 characters is accepted and 4097 is refused. A backslash task path with no drive or
        // server part also passes.
        Assert.Throws<ContainmentException>(() => PrivacyGuard.EnsureSafe(new { text = new string('x', 4097) }));
        PrivacyGuard.EnsureSafe(new { text = new string('x', 4096), task = @"\Vendor\Updater" });
        var root = Path.GetTempPath();
        Assert.True(LocalPathPolicy.TryNormalize(Path.Combine(root, "a", "b.txt"), out var normalized));
        Assert.Equal(Path.GetFullPath(Path.Combine(root, "a", "b.txt")), normalized);
        // The refused inputs are a relative path, a ".." segment (even though it would resolve
        // under the root), UNC paths with either slash, a \\?\ device path, a colon inside a name
        // and a control character. Each path is passed as the assert message, so a failure names
        // its input.
        foreach (var path in new[] { "relative.txt", Path.Combine(root, "..", "x"), @"\\server\share\x", "//server/share/x",
                     @"\\?\C:\x", Path.Combine(root, "a:b"), Path.Combine(root, "a\u0001") })
            Assert.False(LocalPathPolicy.TryNormalize(path, out _), path);
    }
}

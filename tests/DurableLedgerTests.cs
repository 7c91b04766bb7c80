/*
 * Tests that the ledger keeps its record count, head MAC and per-boot sequence across a reopen,
 * and that loading repairs only the damage a crash can leave. Open builds a new DurableLedger over
 * the same file and its .head.sealed companion, which is how the tests stand for a restart. Each
 * test gets its own TestSupport folder, which Dispose removes.
 */
using System.Text.Json;

namespace SylaNor.ResponseService.Tests;

/// <summary>Actions built directly, carrying only what the ledger and the vault read.</summary>
internal static class TestActions
{
    /// <summary>
    /// Every call gives a new action id, case id, nonce and idempotency key, while the fixed clock
    /// keeps the issue and expiry times equal across calls.
    /// </summary>
    public static ActionEnvelope Create(long sequence, string bootId = "boot-1")
    {
        var id = Guid.NewGuid();
        using var root = JsonDocument.Parse($"{{\"action_id\":\"{id}\"}}");
        var now = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
        return new ActionEnvelope(root.RootElement.Clone(), id, Guid.NewGuid(), "tenant-1", "device-1", "PERSISTENCE_STARTUP_FILE_DISABLE",
            RiskClass.R1, "finding-1", "healthy", "startup_file", "target", new string('0', 64), "owner", "startup", "1", "analyst", "actor-1",
            "responder", "policy-1", "group-1", "per_action", default, ["quarantine"], ["delete"], 1, now, now.AddMinutes(5),
            Guid.NewGuid().ToString("N"), "key-" + id.ToString("N"), bootId, sequence, "FULLY_REVERSIBLE", null!, "owner", null!);
    }
}

public sealed class DurableLedgerTests : IDisposable
{
    private readonly TestSupport _support = new();
    private readonly string _path;

    public DurableLedgerTests() => _path = _support.Options.LedgerPath;

    public void Dispose() => _support.Dispose();

    /// <summary>
    /// faultHook receives the named stages of Append; throwing from it stops the append at that
    /// stage, as a crash would.
    /// </summary>
    private DurableLedger Open(Action<string>? faultHook = null) => new(_path, _support.Protector, _support.Identity, _support.Time, faultHook);

    private static void Append(DurableLedger ledger, long sequence) =>
        ledger.Append(TestActions.Create(sequence), "PLANNED", new Dictionary<string, object?> { ["step"] = sequence });

    [Fact]
    public void AppendAndReopenKeepSequenceAndHead()
    {
        var ledger = Open();
        var older = TestActions.Create(1);
        ledger.Append(older, "PLANNED", new Dictionary<string, object?>());
        Append(ledger, 5);
        // A later step of the older action follows the newer action's record.
        ledger.Append(older, "EXECUTING", new Dictionary<string, object?>());

        var reopened = Open();
        // Three records were appended, so Sequence is 3 whatever action sequences they carry.
        Assert.Equal((3L, ledger.HeadMac), (reopened.Sequence, reopened.HeadMac));
        // LastBootSequence gives the highest action sequence seen for a boot: 5 here, although the
        // last record carries 1. A boot with no records gives 0.
        Assert.Equal((5L, 0L), (reopened.LastBootSequence("boot-1"), reopened.LastBootSequence("boot-2")));
    }

    [Theory]
    [InlineData("changed_line", -1)]
    [InlineData("removed_last_record", -1)]
    [InlineData("missing_head", -1)]
    [InlineData("torn_last_line", 2)]
    [InlineData("one_ahead_of_head", 3)]
    [InlineData("crash_on_first_append", 1)]
    public void LoadRepairsOnlyACrashBoundary(string damage, long expectedSequence)
    {
        var ledger = Open();
        Append(ledger, 1);
        Append(ledger, 2);
        var lines = File.ReadAllLines(_path);
        // Only a torn last line or one extra line past the head is repaired. A changed line, a
        // removed record or a missing head file makes Open throw.
        switch (damage)
        {
            case "changed_line": File.WriteAllText(_path, lines[0].Replace("PLANNED", "CHANGED") + "\n" + lines[1] + "\n"); break;
            case "removed_last_record": File.WriteAllText(_path, lines[0] + "\n"); break;
            case "missing_head": File.Delete(_path + ".head.sealed"); break;
            case "torn_last_line": File.AppendAllText(_path, "{\"schema_version\":"); break;
            case "one_ahead_of_head":
                // The stage name must match the ledger's own, or nothing throws and Assert.Throws
                // fails. The crash leaves the third line written but the sealed head still at
                // record 2.
                var crashing = Open(stage => { if (stage == "after_ledger_line_before_sealed_head") throw new IOException("crash"); });
                Assert.Throws<IOException>(() => Append(crashing, 3));
                break;
            case "crash_on_first_append":
                File.Delete(_path);
                File.Delete(_path + ".head.sealed");
                // With both files gone, the crashing append is the ledger's first record, so the
                // repair yields sequence 1.
                goto case "one_ahead_of_head";
        }

        if (expectedSequence < 0)
        {
            Assert.Throws<LedgerException>(() => Open());
            return;
        }
        Assert.Equal(expectedSequence, Open().Sequence);
        // The repair is durable: the file ends on a newline and the head matches the log again.
        Assert.Equal(expectedSequence, Open().Sequence);
        Assert.EndsWith("\n", File.ReadAllText(_path));
    }
}

using System.Text.Json;

namespace SylaNor.ResponseService;

public sealed partial class DurableLedger
{
    /// <summary>The highest action sequence the ledger holds for the boot id, 0 when none.</summary>
    internal long LastBootSequence(string bootId)
    {
        lock (_gate) return _bootSequences.TryGetValue(bootId, out var binding) ? binding.Sequence : 0;
    }

    /// <summary>
    /// Replays every complete line, cuts off a torn last line, and then requires the log to end
    /// at the sealed head or exactly one record past it (the crash CommitRecord describes), in
    /// which case the head is rewritten to the last record. With no sealed head the log must be
    /// empty or hold exactly one record, the same crash one past the empty ledger.
    /// </summary>
    private void LoadAndVerify()
    {
        lock (_gate)
        {
            var macBeforeLast = _lastMac;
            if (File.Exists(_path))
            {
                var bytes = File.ReadAllBytes(_path);
                int start = 0, lineNumber = 0;
                while (start < bytes.Length)
                {
                    int end = Array.IndexOf(bytes, (byte)'\n', start);
                    // A line without its newline was never followed by a head write, so it is a
                    // torn append and nothing can depend on it.
                    if (end < 0) { TruncateTo(start); break; }
                    lineNumber++;
                    macBeforeLast = _lastMac;
                    try
                    {
                        using var document = JsonDocument.Parse(bytes.AsMemory(start, end - start));
                        LoadRecord(document.RootElement, lineNumber);
                    }
                    catch (Exception exception) when (exception is JsonException or ContractException or FormatException)
                    {
                        throw new LedgerException($"Invalid ledger record at line {lineNumber}.", exception);
                    }
                    start = end + 1;
                }
            }
            if (!File.Exists(_headPath))
            {
                if (_sequence == 0) return;
                if (_sequence > 1) throw new LedgerException("The ledger has records but no sealed head.");
                WriteSealedHead(new(HeadSchemaVersion, _sequence, _lastMac, _ledgerId));
                return;
            }
            var head = ReadSealedHead();
            if (head.Sequence == _sequence && ServiceIdentity.FixedEquals(head.RecordMac, _lastMac)) return;
            if (head.Sequence + 1 == _sequence && ServiceIdentity.FixedEquals(head.RecordMac, macBeforeLast))
            {
                WriteSealedHead(new(HeadSchemaVersion, _sequence, _lastMac, _ledgerId));
                return;
            }
            throw new LedgerException("The ledger log does not end at its sealed head.");
        }
    }
}

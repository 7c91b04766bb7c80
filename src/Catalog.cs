/*
 * Checks an incoming ActionEnvelope against a fixed, read-only catalog of eight response actions.
 * Validate looks up the action code in Actions. It then requires the envelope's risk class, target
 * kind, adapter, adapter version, effect lists, reversibility and approval fields to equal that
 * catalog entry. Only after all of that passes does it hand the JSON arguments to
 * ValidateArguments, which applies a per-code argument schema through ContractReader. The two R1
 * file actions add their own path rules on top of the shared path check, and every rejection is
 * raised as a ContractException.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SylaNor.ResponseService;

public static class Catalog
{
    public static readonly Regex ActionCode = new("[A-Z][A-Z0-9_]{2,95}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Every catalog entry shares this list. Validate compares it with SequenceEqual, so the order
    /// of these strings is part of the contract, not just their membership.
    /// </summary>
    private static readonly string[] CommonForbiddenEffects =
        ["arbitrary_command_execution", "defender_policy_change", "delete_endpoint_object",
            "disable_security_control", "mutate_registry", "mutate_scheduled_task", "start_defender_scan"];

    /// <summary>
    /// Six entries are R0 actions built through the R0 helper, and two are R1 file moves that pass
    /// true for the boolean argument. Keys use ordinal comparison, so lookups are case-sensitive,
    /// and callers receive only a read-only view of the table.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ActionSpec> Actions = new ReadOnlyDictionary<string, ActionSpec>(new Dictionary<string, ActionSpec>(StringComparer.Ordinal)
    {
        ["EVIDENCE_PRESERVE"] = R0("EVIDENCE_PRESERVE", "evidence_set",
            "evidence_preserve_preview", ["read_file_content", "read_file_metadata", "write_ledger"]),
        ["VERIFY_REMEDIATION"] = R0("VERIFY_REMEDIATION", "evidence_artifact",
            "evidence_verify", ["read_file_content", "read_file_metadata", "write_ledger"]),
        ["DEFENDER_ACTIVE_SET_PREVIEW"] = R0("DEFENDER_ACTIVE_SET_PREVIEW", "defender_active_set",
            "defender_active_set_preview", ["read_defender_status", "write_ledger"]),
        ["PERSISTENCE_REGISTRY_PREVIEW"] = R0("PERSISTENCE_REGISTRY_PREVIEW", "registry_value",
            "registry_persistence_preview", ["read_registry_value", "write_ledger"]),
        ["PERSISTENCE_TASK_PREVIEW"] = R0("PERSISTENCE_TASK_PREVIEW", "scheduled_task",
            "scheduled_task_preview", ["read_scheduled_task", "write_ledger"]),
        ["PERSISTENCE_STARTUP_FILE_DISABLE"] = new ActionSpec(
            "PERSISTENCE_STARTUP_FILE_DISABLE", RiskClass.R1, true, "startup_file",
            "startup_file_disable", ["move_exact_startup_file_to_vault", "write_encrypted_preimage", "write_ledger"],
            CommonForbiddenEffects, "FULLY_REVERSIBLE"),
        ["USER_FILE_QUARANTINE"] = new ActionSpec(
            "USER_FILE_QUARANTINE", RiskClass.R1, true, "user_file",
            "user_file_quarantine", ["move_exact_user_file_to_vault", "write_encrypted_preimage", "write_ledger"],
            CommonForbiddenEffects, "FULLY_REVERSIBLE"),
        ["DEFENDER_SCAN_PREVIEW"] = R0("DEFENDER_SCAN_PREVIEW", "defender_scan_request",
            "defender_scan_preview", ["read_defender_status", "render_preview", "write_ledger"]),
    });

    /// <summary>
    /// Fills in the fields that all R0 entries share: false for the boolean argument, the common
    /// forbidden effects and FULLY_REVERSIBLE.
    /// </summary>
    private static ActionSpec R0(string code, string kind, string adapter, string[] effects) => new(
        code, RiskClass.R0, false, kind, adapter, effects, CommonForbiddenEffects, "FULLY_REVERSIBLE");

    public static void Validate(ActionEnvelope action)
    {
        // Unknown codes fail before any other field is read. Because the comparison is ordinal,
        // "evidence_preserve" in lowercase is rejected.
        if (!Actions.TryGetValue(action.ActionCode, out var spec))
            throw new ContractException("action_code is outside the closed beta catalog.");
        // The adapter version is not stored in ActionSpec and must be the literal "1.0" for every
        // action.
        if (action.RiskClass != spec.RiskClass || action.TargetKind != spec.TargetKind
            || action.Adapter != spec.Adapter || action.AdapterVersion != "1.0")
            throw new ContractException("Risk or target adapter does not match the closed beta catalog.");
        // SequenceEqual needs the same items in the same order. Sending ["write_ledger",
        // "read_file_content", "read_file_metadata"] for EVIDENCE_PRESERVE fails even though it
        // holds the same set of effects.
        if (!action.AllowedEffects.SequenceEqual(spec.AllowedEffects, StringComparer.Ordinal)
            || !action.ForbiddenEffects.SequenceEqual(spec.ForbiddenEffects, StringComparer.Ordinal))
            throw new ContractException("Effect boundaries do not exactly match the closed beta catalog.");
        // The && binds tighter than ||, so this reads as (R1 and MaximumObjects is not 1) or
        // reversibility differs. An R1 envelope with MaximumObjects 2 is rejected, while
        // MaximumObjects is not constrained here for R0.
        if (action.RiskClass == RiskClass.R1 && action.MaximumObjects != 1
            || action.Reversibility != spec.Reversibility)
            throw new ContractException("Object scope or reversibility does not match the catalog.");
        // The risk class already equals the spec's at this point. R0 must carry automatic_r0 with
        // no approval and no inverse. R1 must carry per_action with an approval, plus an inverse
        // chosen by code: USER_FILE_RESTORE for USER_FILE_QUARANTINE, and
        // PERSISTENCE_STARTUP_FILE_RESTORE for the other R1 entry.
        if (spec.RiskClass == RiskClass.R0)
        {
            if (action.ApprovalRule != "automatic_r0" || action.Approval is not null
                || action.InverseActionCode is not null)
                throw new ContractException("R0 must use automatic authorization and no approval or inverse.");
        }
        else if (action.ApprovalRule != "per_action" || action.Approval is null
            || action.InverseActionCode != (action.ActionCode == "USER_FILE_QUARANTINE"
                ? "USER_FILE_RESTORE" : "PERSISTENCE_STARTUP_FILE_RESTORE"))
            throw new ContractException("R1 requires exact approval and the closed restore inverse.");
        // Arguments are inspected last, so argument errors surface only for envelopes whose
        // catalog fields already match.
        ValidateArguments(action.ActionCode, action.Arguments);
    }

    /// <summary>
    /// Each case calls ExactObject before the field readers. The readers use
    /// JsonElement.GetProperty, so pinning the property set first is what keeps a missing field
    /// from escaping as a non-contract exception.
    /// </summary>
    private static void ValidateArguments(string code, JsonElement arguments)
    {
        switch (code)
        {
            case "EVIDENCE_PRESERVE":
                ContractReader.ExactObject(arguments, "arguments",
                    ["artifact_paths", "include_sha256", "max_bytes"]);
                ContractReader.PathArray(arguments, "artifact_paths", 1, 100);
                ContractReader.Boolean(arguments, "include_sha256");
                // 26_214_400 is 25 × 1024 × 1024 bytes.
                ContractReader.Integer(arguments, "max_bytes", 1, 26_214_400);
                break;
            case "VERIFY_REMEDIATION":
                ContractReader.ExactObject(arguments, "arguments",
                    ["artifact_path", "expected_sha256", "expected_size"]);
                ContractReader.Path(arguments, "artifact_path");
                ContractReader.Sha256(arguments, "expected_sha256");
                // The lower bound of 0 lets a zero-length artifact be verified, and the upper
                // bound matches EVIDENCE_PRESERVE's max_bytes.
                ContractReader.Integer(arguments, "expected_size", 0, 26_214_400);
                break;
            case "DEFENDER_ACTIVE_SET_PREVIEW":
                // Only an empty object is accepted.
                ContractReader.ExactObject(arguments, "arguments", []);
                break;
            case "PERSISTENCE_REGISTRY_PREVIEW":
                ContractReader.ExactObject(arguments, "arguments", ["hive", "key_path", "value_name"]);
                // The hive must be exactly "HKCU", and key_path is matched ordinally against the
                // two Run keys, so a differently cased key path is rejected.
                ContractReader.RequireLiteral(arguments, "hive", "HKCU");
                ContractReader.OneOf(arguments, "key_path", [
                    @"Software\Microsoft\Windows\CurrentVersion\Run",
                    @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
                ]);
                ContractReader.Text(arguments, "value_name", 1, 16383);
                break;
            case "PERSISTENCE_TASK_PREVIEW":
                // task_uri and approver_sid are required, while policy_proof may be omitted.
                ContractReader.ExactObject(arguments, "arguments",
                    ["task_uri", "approver_sid"], ["policy_proof"]);
                var taskUri = ContractReader.Text(arguments, "task_uri", 1, 260);
                // The URI must be rooted with a backslash, and anything under \Microsoft\ is
                // refused regardless of case. For example, "\microsoft\Foo" is rejected and
                // "\Vendor\Foo" is accepted.
                if (!taskUri.StartsWith('\\') || taskUri.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase))
                    throw new ContractException("Task URI is outside the beta preview namespace.");
                ContractReader.Sid(arguments, "approver_sid");
                // Only the proof's shape is checked here; nothing in this method verifies it.
                if (arguments.TryGetProperty("policy_proof", out var proof))
                    SignedTaskPreviewPolicyVerifier.ValidateShape(proof);
                break;
            case "PERSISTENCE_STARTUP_FILE_DISABLE":
                ContractReader.ExactObject(arguments, "arguments",
                    ["path", "volume_serial", "file_id", "sha256", "approver_sid"]);
                // The path first passes the shared LocalPathPolicy check inside
                // ContractReader.Path, then the startup-specific extension and prefix rules.
                ValidateStartupPath(ContractReader.Path(arguments, "path"));
                ContractReader.Text(arguments, "volume_serial", 1, 64);
                // file_id may contain only hex digits, colons and hyphens, 8 to 128 characters,
                // and Pattern requires the whole value to match.
                ContractReader.Pattern(arguments, "file_id", new Regex("[0-9A-Fa-f:-]{8,128}", RegexOptions.CultureInvariant), 8, 128);
                ContractReader.Sha256(arguments, "sha256");
                ContractReader.Sid(arguments, "approver_sid");
                break;
            case "USER_FILE_QUARANTINE":
                ContractReader.ExactObject(arguments, "arguments",
                    ["path", "volume_serial", "file_id", "sha256", "approver_sid"]);
                // Quarantine places no limit on file extension, but it refuses UNC paths through
                // ValidateLocalFilePath.
                ValidateLocalFilePath(ContractReader.Path(arguments, "path"));
                ContractReader.Text(arguments, "volume_serial", 1, 64);
                ContractReader.Pattern(arguments, "file_id",
                    new Regex("[0-9A-Fa-f:-]{8,128}", RegexOptions.CultureInvariant), 8, 128);
                ContractReader.Sha256(arguments, "sha256");
                ContractReader.Sid(arguments, "approver_sid");
                break;
            case "DEFENDER_SCAN_PREVIEW":
                ContractReader.ExactObject(arguments, "arguments", ["scan_type"], ["target_path"]);
                var scanType = ContractReader.OneOf(arguments, "scan_type", ["quick", "full", "custom"]);
                var hasTarget = arguments.TryGetProperty("target_path", out var target);
                // target_path is required exactly when scan_type is "custom" and rejected
                // otherwise, and it is validated as a path only when present.
                if (scanType == "custom" && !hasTarget)
                    throw new ContractException("A custom scan preview requires target_path.");
                if (scanType != "custom" && hasTarget)
                    throw new ContractException("target_path is accepted only for custom scan previews.");
                if (hasTarget) ContractReader.Path(arguments, "target_path");
                break;
            // Every catalog code has a case above, so this branch is reached only for a code
            // outside the switch.
            default:
                throw new ContractException("Unknown action arguments.");
        }
    }

    /// <summary>The startup file types PERSISTENCE_STARTUP_FILE_DISABLE may name, lowercase.</summary>
    internal static readonly string[] StartupFileTypes = [".lnk", ".url", ".exe", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js"];

    /// <summary>
    /// Path.GetExtension returns an empty string for a name without an extension, which fails the
    /// lookup. ".LNK" passes because it is lowercased first.
    /// </summary>
    private static void ValidateStartupPath(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (!StartupFileTypes.Contains(extension))
            throw new ContractException("Startup file type is outside the closed beta catalog.");
        // Forward slashes are folded to backslashes so that the prefix and segment tests below see
        // a single separator.
        var normalized = path.Replace('/', '\\');
        // Rejects paths that are not fully qualified, the \\?\ and \\.\ device prefixes, any ".."
        // segment, and any colon past index 2. For example, "C:\x\a.lnk:s" is rejected, while the
        // drive colon in "C:\x" sits at index 1 and is skipped. Math.Min keeps AsSpan in range for
        // strings shorter than two characters.
        if (!Path.IsPathFullyQualified(normalized) || normalized.StartsWith(@"\\?\", StringComparison.Ordinal)
            || normalized.StartsWith(@"\\.\", StringComparison.Ordinal)
            || normalized.Contains(@"\..\", StringComparison.Ordinal)
            || normalized.EndsWith(@"\..", StringComparison.Ordinal)
            || normalized.AsSpan(Math.Min(2, normalized.Length)).Contains(':'))
        {
            throw new ContractException("Startup path is not a supported fully qualified Windows path.");
        }
    }

    /// <summary>
    /// Applies the same tests as ValidateStartupPath without the extension check. It also rejects
    /// any path beginning with \\, so UNC share paths are refused.
    /// </summary>
    private static void ValidateLocalFilePath(string path)
    {
        var normalized = path.Replace('/', '\\');
        if (!Path.IsPathFullyQualified(normalized) || normalized.StartsWith(@"\\?\", StringComparison.Ordinal)
            || normalized.StartsWith(@"\\.\", StringComparison.Ordinal)
            || normalized.StartsWith(@"\\", StringComparison.Ordinal)
            || normalized.Contains(@"\..\", StringComparison.Ordinal)
            || normalized.EndsWith(@"\..", StringComparison.Ordinal)
            || normalized.AsSpan(Math.Min(2, normalized.Length)).Contains(':'))
        {
            throw new ContractException("The quarantine target is not a supported local Windows file path.");
        }
    }
}

using System.Globalization;
using Comfort.Core.Profiles;

namespace Comfort.Core.Kw1281;

/// <summary>One validated EEPROM write — address and value, both range-checked.</summary>
public readonly record struct MirrorFoldWrite(int Address, byte Value);

/// <summary>
/// Reason an activation/deactivation cannot run. Mapped to short, constant-message status copy
/// at the UI edge so it stays free of raw flow tokens and EEPROM bytes.
/// </summary>
public enum MirrorFoldRefusal
{
    /// <summary>No refusal — the plan is runnable.</summary>
    None,
    FamilyUnsupported,
    NeedLicense,
    NeedProfile,
    NoOriginalValues,
}

/// <summary>
/// Result of planning a mirror fold operation. <see cref="CanRun"/> is true only when
/// <see cref="Writes"/> is non-empty AND <see cref="Refusal"/> is <see cref="MirrorFoldRefusal.None"/>.
/// A refused plan carries no writes, so running it executes nothing.
/// </summary>
public sealed record MirrorFoldPlan(
    IReadOnlyList<MirrorFoldWrite> Writes,
    MirrorFoldRefusal Refusal)
{
    /// <summary>
    /// An empty, unrefused plan still reports false here, so a caller can gate the run button on
    /// this alone.
    /// </summary>
    public bool CanRun => Refusal == MirrorFoldRefusal.None && Writes.Count > 0;
}

/// <summary>
/// Pure, testable planner for mirror-folding activation/deactivation.
///
/// <para>
/// <see cref="PlanActivation"/> returns <see cref="MirrorFoldRefusal.FamilyUnsupported"/> when no
/// profile applies to the family. This matches <see cref="PlanDeactivation"/>, which also
/// refuses unsupported families unless <c>ignoreCompatibility</c> is set.
/// </para>
/// </summary>
public static class MirrorFoldPlanner
{
    /// <summary>
    /// Plans the activation write for the given family. When no profile applies, the plan is
    /// refused via <see cref="MirrorFoldRefusal.FamilyUnsupported"/>.
    /// </summary>
    public static MirrorFoldPlan PlanActivation(string family, bool ignoreCompatibility = false)
    {
        // A null family is treated as an empty string, which the helper is expected to match no
        // profile for.
        var profiles = MirrorFoldHelper.GetProfiles(family ?? "", ignoreCompatibility);
        if (profiles.Count == 0)
            return Refuse(MirrorFoldRefusal.FamilyUnsupported);

        // Each profile writes the same target value to every one of its addresses; two profiles
        // sharing an address would produce two writes to it, in profile order.
        var writes = profiles
            .SelectMany(p => p.Addresses.Select(a => new MirrorFoldWrite(a, p.TargetValue)))
            .ToList();
        return new MirrorFoldPlan(writes, MirrorFoldRefusal.None);
    }

    /// <summary>
    /// Plans the deactivation writes from the stored original values. Re-checks its own
    /// guards (licensed, profile selected, original values present, and — unless
    /// <paramref name="ignoreCompatibility"/> — family support) and returns a refusal rather
    /// than an empty plan with no explanation.
    /// </summary>
    public static MirrorFoldPlan PlanDeactivation(
        CarProfile? profile,
        string family,
        bool isLicensed,
        bool ignoreCompatibility = false)
    {
        // Guards run in a fixed order, so an unlicensed user with no profile sees NeedLicense, not
        // NeedProfile.
        if (!isLicensed)
            return Refuse(MirrorFoldRefusal.NeedLicense);

        if (profile == null)
            return Refuse(MirrorFoldRefusal.NeedProfile);

        if (profile.MirrorFoldOriginal.Count == 0)
            return Refuse(MirrorFoldRefusal.NoOriginalValues);

        // Family support is checked last, after the stored originals, so a profile without
        // originals reports NoOriginalValues even on an unsupported family.
        if (!ignoreCompatibility && !MirrorFoldHelper.IsSupportedFamily(family ?? ""))
            return Refuse(MirrorFoldRefusal.FamilyUnsupported);

        var writes = new List<MirrorFoldWrite>();
        // Keys are sorted as strings, not numbers, so "10000" precedes "9000"; the write order is
        // stable but not numeric.
        foreach (var kv in profile.MirrorFoldOriginal
                     .OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // A non-numeric key aborts the whole plan with an exception instead of skipping that
            // entry, so no partial undo is planned.
            if (!int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var addr))
                throw new InvalidOperationException($"Invalid address key in profile: {kv.Key}");
            // The cast keeps only the low byte: a stored 256 becomes 0x00 and 511 becomes 0xFF.
            writes.Add(new MirrorFoldWrite(addr, (byte)kv.Value));
        }
        return new MirrorFoldPlan(writes, MirrorFoldRefusal.None);
    }

    /// <summary>
    /// Formats the effect line — the activation address list and target values as plain text.
    /// </summary>
    public static string DescribeActivation(string family, Func<string, string, string> l, bool ignoreCompatibility = false)
    {
        var profiles = MirrorFoldHelper.GetProfiles(family ?? "", ignoreCompatibility);
        return string.Join(
            Environment.NewLine,
            profiles.Select(p =>
            {
                // Any side key other than "driver" is labelled as the passenger mirror.
                var sideName = p.SideKey == "driver"
                    ? l("comfort.other.fold_mirrors.driver", "Driver mirror")
                    : l("comfort.other.fold_mirrors.passenger", "Passenger mirror");
                // Addresses are zero-padded to five digits, so 4361 shows as "04361".
                var addrStr = string.Join(", ", p.Addresses.Select(a => a.ToString("00000", CultureInfo.InvariantCulture)));
                return $"{sideName}: {addrStr} -> 0x{p.TargetValue:X2}";
            }));
    }

    /// <summary>Formats the planned addresses/values the way the activation details list shows them.</summary>
    public static string DescribeWrites(MirrorFoldPlan plan)
        => string.Join(
            Environment.NewLine,
            plan.Writes.Select(w => $"  addr {w.Address} → 0x{w.Value:X2}"));

    /// <summary>
    /// Translates a refusal into short, constant localized copy. Never includes raw flow
    /// tokens or EEPROM bytes — the UI edge only shows fixed messages.
    /// </summary>
    public static string RefusalText(MirrorFoldRefusal refusal, Func<string, string, string> l) => refusal switch
    {
        MirrorFoldRefusal.FamilyUnsupported =>
            l("comfort.other.fold_mirrors.family_unsupported",
              "Mirror folding activation is not supported for this controller family."),
        MirrorFoldRefusal.NeedLicense =>
            l("comfort.other.fold_mirrors.need_license",
              "Deactivation requires an active license."),
        MirrorFoldRefusal.NeedProfile =>
            l("comfort.other.fold_mirrors.need_profile",
              "Deactivation requires a selected car profile."),
        MirrorFoldRefusal.NoOriginalValues =>
            l("comfort.other.fold_mirrors.no_original",
              "No original values in profile. Run a check first while mirror folding is disabled."),
        _ => "",
    };

    /// <summary>
    /// Executes the plan's writes sequentially via <paramref name="writeAsync"/>, reporting
    /// cumulative <c>(done,total)</c> progress. Throws <see cref="Exception"/>
    /// if a controller write fails.
    /// </summary>
    public static async Task RunAsync(
        MirrorFoldPlan plan,
        Func<int, byte, Task<bool>> writeAsync,
        Func<int, int, Task> progress)
    {
        // An empty plan completes immediately without calling progress.
        var total = plan.Writes.Count;
        var done = 0;
        foreach (var write in plan.Writes)
        {
            // A failed write stops the run at once; earlier writes stay applied on the controller
            // and later ones are never sent.
            if (!await writeAsync(write.Address, write.Value))
                throw new Exception($"WriteEeprom failed at addr {write.Address}");
            // Progress is reported only after a write succeeds, so done never counts the failing
            // address.
            done++;
            await progress(done, total);
        }
    }

    /// <summary>
    /// Translates a read status (or profile flag) into the short status line shown in the
    /// inline UI.
    /// </summary>
    public static string FormatStatus(
        MirrorFoldStatus? status,
        CarProfile? profile,
        bool isLicensed,
        Func<string, string, string> l)
    {
        if (status != null)
        {
            if (status.IsActive) return string.Format(l("comfort.other.fold_mirrors.status.active", "Activated. {0}"), status.ValuesSummary);
            if (status.IsPartial) return string.Format(l("comfort.other.fold_mirrors.status.partial", "Partially activated. {0}"), status.ValuesSummary);
            return string.Format(l("comfort.other.fold_mirrors.status.inactive", "Not activated. {0}"), status.ValuesSummary);
        }
        // The cached profile flag is shown only to licensed users and only when no live reading
        // exists.
        if (isLicensed && profile?.MirrorFoldActivated is { } flag)
            return flag
                ? l("comfort.other.fold_mirrors.status.active_profile", "Activated (from profile)")
                : l("comfort.other.fold_mirrors.status.inactive_profile", "Not activated (from profile)");
        return l("comfort.other.fold_mirrors.status.not_checked", "Not checked.");
    }

    /// <summary>
    /// Derives the cached driver/passenger activation flag. Returns <c>null</c> when neither
    /// side has a reading; true only when every present side is active.
    /// </summary>
    public static bool? EvaluateActivated(MirrorFoldStatus? driver, MirrorFoldStatus? passenger)
    {
        var anyActive = driver?.IsActive == true || passenger?.IsActive == true;
        var anyNotActive = (driver != null && !driver.IsActive) || (passenger != null && !passenger.IsActive);
        // Null means neither side was read; a reading of one side alone decides the result.
        if (!anyActive && !anyNotActive) return null;
        return anyActive && !anyNotActive;
    }

    /// <summary>
    /// Captures the read values as address→value for original-values persistence, but only
    /// when at least one side reads fully inactive.
    /// </summary>
    public static Dictionary<string, int> CollectOriginalValues(MirrorFoldStatus? driver, MirrorFoldStatus? passenger)
    {
        var hasReadings = driver != null || passenger != null;
        // Partial readings do not count, so originals are captured only from a side that is fully
        // inactive.
        var needsCheck = (driver != null && !driver.IsActive && !driver.IsPartial)
            || (passenger != null && !passenger.IsActive && !passenger.IsPartial);
        var values = new Dictionary<string, int>();
        // Returns an empty map rather than null when nothing should be stored.
        if (!hasReadings || !needsCheck) return values;

        // Once one side qualifies, values from both present sides are kept, including a side that
        // reads active or partial.
        foreach (var status in new[] { driver, passenger })
        {
            if (status == null) continue;
            // A second side with the same address overwrites the first side's value.
            foreach (var kv in status.Values)
                values[kv.Key.ToString(CultureInfo.InvariantCulture)] = kv.Value;
        }
        return values;
    }

    /// <summary>
    /// Refusals always carry an empty write list, so CanRun is false for them.
    /// </summary>
    private static MirrorFoldPlan Refuse(MirrorFoldRefusal refusal) => new([], refusal);
}

/*
 * Turns edited coding bytes into a write plan and can then carry it out. Any copy mismatch without
 * a majority blocks the plan, so it holds no writes. Otherwise each edited byte that differs from
 * the read value, or has no read value, becomes a change. With a layout, each change also fans out
 * to every address the layout gives for that byte. The array overloads convert to maps and then
 * use the same dictionary logic. RunAsync performs the plan's writes in order.
 */
namespace Comfort.Core.Kw1281;

public static class CodingWritePlanner
{
    /// <summary>
    /// Resolves a layout only when the family is non-empty and supported; otherwise the layout is
    /// null, and the plan has changes but no mirror-fold writes.
    /// </summary>
    public static CodingWritePlan Plan(
        string? family,
        IReadOnlyDictionary<int, byte> edited,
        IReadOnlyDictionary<int, byte> original,
        int maxByteIndex,
        IReadOnlyList<CcmCodingCopyMismatch>? mismatches = null)
    {
        // Alias-aware "which bytes exist" set, used only by the mirror-fold.
        // Null for unknown / unsupported families so nothing is folded there.
        CcmCodingLayout? layout =
            !string.IsNullOrEmpty(family) && CcmCodingDumpHelper.IsSupportedFamily(family)
                ? CcmCodingUnits.Layout(CcmCodingUnit.Comfort, family)
                : null;
        return Plan(layout, edited, original, maxByteIndex, mismatches);
    }

    public static CodingWritePlan Plan(
        CcmCodingLayout? layout,
        IReadOnlyDictionary<int, byte> edited,
        IReadOnlyDictionary<int, byte> original,
        int maxByteIndex,
        IReadOnlyList<CcmCodingCopyMismatch>? mismatches = null)
    {
        // Any mismatch without a majority makes the whole plan a blocker list with no changes and
        // no folds, so RunAsync has nothing to write for it.
        var blockers = mismatches?.Where(m => !m.HasMajority).ToArray()
            ?? Array.Empty<CcmCodingCopyMismatch>();
        if (blockers.Length > 0)
        {
            return new CodingWritePlan(
                Array.Empty<CodingChange>(),
                Array.Empty<MirrorFoldWrite>(),
                blockers);
        }

        var changes = new List<CodingChange>();
        // The bound is inclusive, and changes come out in ascending byte order; a maxByteIndex of
        // -1 yields no changes.
        for (int idx = 0; idx <= maxByteIndex; idx++)
        {
            if (!edited.TryGetValue(idx, out byte newValue)) continue;
            bool hasOld = original.TryGetValue(idx, out byte oldValue);
            // A byte with no read value always counts as changed. For example, edited {3: 0x10}
            // against original {3: 0x0F} gives Byte3 0x0F -> 0x10, while an equal value is
            // skipped.
            if (!hasOld || oldValue != newValue)
                changes.Add(new CodingChange(idx, hasOld, oldValue, newValue));
        }

        // Mirror-fold: every canonical change writes every aliased address that
        // holds the same logical byte.
        var folds = new List<MirrorFoldWrite>();
        if (layout is not null)
        {
            foreach (var change in changes)
            {
                // Changes outside the layout's byte range get no fold writes but stay in the
                // change list.
                if (change.ByteIndex < 0 || change.ByteIndex >= layout.Value.ByteCount) continue;
                foreach (int addr in layout.Value.AddressesOf(change.ByteIndex))
                    folds.Add(new MirrorFoldWrite(addr, change.NewValue));
            }
        }

        return new CodingWritePlan(changes, folds);
    }

    /// <summary>Compatibility wrapper using parallel arrays.</summary>
    public static CodingWritePlan Plan(
        string? family,
        byte[] edited, bool[] hasEdited,
        byte[] read, bool[] hasRead,
        IReadOnlyList<CcmCodingCopyMismatch>? mismatches = null)
    {
        ToMaps(edited, hasEdited, read, hasRead, out var editedMap, out var originalMap);
        // The edited array's length sets the range, so read values past its end are ignored and an
        // empty array gives an empty plan.
        return Plan(family, editedMap, originalMap, edited.Length - 1, mismatches);
    }

    public static CodingWritePlan Plan(
        CcmCodingLayout? layout,
        byte[] edited, bool[] hasEdited,
        byte[] read, bool[] hasRead,
        IReadOnlyList<CcmCodingCopyMismatch>? mismatches = null)
    {
        ToMaps(edited, hasEdited, read, hasRead, out var editedMap, out var originalMap);
        return Plan(layout, editedMap, originalMap, edited.Length - 1, mismatches);
    }

    private static void ToMaps(
        byte[] edited,
        bool[] hasEdited,
        byte[] read,
        bool[] hasRead,
        out Dictionary<int, byte> editedMap,
        out Dictionary<int, byte> originalMap)
    {
        editedMap = new Dictionary<int, byte>();
        originalMap = new Dictionary<int, byte>();
        for (int idx = 0; idx < edited.Length; idx++)
        {
            // A shorter hasEdited array leaves the remaining bytes marked as not edited.
            if (idx < hasEdited.Length && hasEdited[idx])
                editedMap[idx] = edited[idx];
            if (idx < read.Length && idx < hasRead.Length && hasRead[idx])
                originalMap[idx] = read[idx];
        }
    }

    public static string DescribeBlockers(CodingWritePlan plan)
        => string.Join("\n", plan.Blockers.Select(b => b.Describe()));

    /// <summary>
    /// Produces one line per change, such as "Byte3: 0x0F -&gt; 0x10", with "??" when there is no
    /// original value.
    /// </summary>
    public static string DescribeChanges(CodingWritePlan plan)
        => string.Join("\n",
            plan.Changes.Select(c => $"Byte{c.ByteIndex}: "
                + (c.HasOriginal ? $"0x{c.OldValue:X2}" : "??") + $" -> 0x{c.NewValue:X2}"));

    public static async Task RunAsync(
        CodingWritePlan plan,
        Func<int, byte, Task<bool>> writeAsync,
        Func<int, int, Task> progress)
    {
        int total = plan.Writes.Count;
        int done = 0;
        foreach (var w in plan.Writes)
        {
            // Stops at the first write that returns false, so earlier writes stay applied.
            // Progress is reported only after each successful write, as (done, total).
            if (!await writeAsync(w.Address, w.Value))
                throw new Exception($"WriteEeprom failed at addr {w.Address}");
            done++;
            await progress(done, total);
        }
    }
}

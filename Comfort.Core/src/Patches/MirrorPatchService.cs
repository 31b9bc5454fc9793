using BitFab.KW1281Test.Ccm;

namespace Comfort.Core.Patches;

/// <summary>
/// Scans and writes the door mirror-fold patch slot, which is guarded by a
/// 4-byte anchor in front of the patch code.
/// </summary>
public sealed class MirrorPatchService
{
    private readonly Func<int, int, Task<byte[]>> _readDump;
    private readonly Func<int, byte[], Task> _writeBytes;
    private readonly Action<string> _log;

    /// <summary>Bridges the service to a live ECU session: a window read and a byte write.</summary>
    public MirrorPatchService(
        Func<int, int, Task<byte[]>> readDump,
        Func<int, byte[], Task> writeBytes,
        Action<string>? log = null)
    {
        // Both delegates are required; only the log is optional and defaults to a no-op.
        _readDump = readDump ?? throw new ArgumentNullException(nameof(readDump));
        _writeBytes = writeBytes ?? throw new ArgumentNullException(nameof(writeBytes));
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Reads the door module window and works out the live state of the mirror
    /// patch.
    /// </summary>
    /// <remarks>
    /// A sanity check rejects blank windows and windows showing a counter
    /// pattern; those surface as "door not responding", not "not patchable".
    /// </remarks>
    public async Task<MirrorScanResult> ScanAsync()
    {
        byte[] dump;
        try
        {
            dump = await _readDump(
                PatchHelper.MirrorScanStart,
                PatchHelper.MirrorScanLength);
        }
        catch (CcmRefusedException e)
        {
            _log("Mirror scan: door module window refused by the controller. " + e.Message);
            // A refused read is reported as a non-responding door rather than thrown, so callers
            // see one state for both refusal and garbage.
            return Empty(MirrorScanState.DoorNotResponding);
        }

        // A blank or counter-pattern window would otherwise be searched and reported as "signature
        // not found", which is misleading.
        if (PatchHelper.LooksUnreadable(dump))
        {
            _log($"Mirror scan: door module window 0x{PatchHelper.MirrorScanStart:X4} unreadable (blank/counter pattern).");
            return Empty(MirrorScanState.DoorNotResponding);
        }

        var doorIdent = PatchHelper.ReadDoorModuleIdent(dump);
        if (doorIdent is not null)
        {
            _log("Mirror scan: door module ident = " + doorIdent);
        }

        var windowOffset = PatchHelper.FindMirrorCodeBlock(dump);
        if (windowOffset < 0)
        {
            _log("Mirror patch signature not found in 0x2000..0x2200.");
            // The ident is kept even without a signature, so the UI can still name the module.
            return Empty(MirrorScanState.SignatureNotFound) with { DoorIdent = doorIdent };
        }

        var address = PatchHelper.MirrorScanStart + windowOffset;
        // This is an offset into dump, not an absolute address. FindMirrorCodeBlock guarantees it
        // is at least 0.
        var headerOffset = windowOffset + PatchHelper.MirrorHeaderOffset;
        var target = PatchHelper.MirrorPatchReplacementCode;

        var pending = new List<MirrorPatchWrite>();
        // Header differences are collected before code differences, so pending lists header
        // addresses first.
        Collect(pending, dump, headerOffset, address + PatchHelper.MirrorHeaderOffset,
            PatchHelper.MirrorHeaderEnabled);
        Collect(pending, dump, windowOffset, address, target);

        // Enabled only when all four header bytes equal the computed enabled anchor. This is
        // independent of whether the code matches.
        var enabled = PatchHelper.MatchesAt(dump, headerOffset, PatchHelper.MirrorHeaderEnabled);

        _log($"Mirror patch block found at 0x{address:X4} " +
             $"(header 0x{address + PatchHelper.MirrorHeaderOffset:X4}, enabled={enabled}); " +
             $"pending writes: {pending.Count}.");

        return new MirrorScanResult(MirrorScanState.Found, address, enabled, doorIdent, pending);
    }


    /// <summary>
    /// Writes <see cref="PatchHelper.MirrorHeaderDisabled"/>,
    /// <see cref="PatchHelper.MirrorPatchReplacementCode"/> then
    /// <see cref="PatchHelper.MirrorHeaderEnabled"/>, reads the code and the
    /// enabled header back, and returns <see cref="MirrorApplyState.Applied"/>
    /// only when both match in full.
    /// </summary>
    /// <returns>
    /// <see cref="MirrorApplyState.Applied"/> on success;
    /// <see cref="MirrorApplyState.VerifyFailed"/> when the code read-back differs;
    /// <see cref="MirrorApplyState.EnableFailed"/> when the code is in place but
    /// the header read-back differs (header rolled back).
    /// </returns>
    public async Task<MirrorApplyState> ApplyAsync(
        int codeAddress,
        Action<MirrorApplyStep>? onStep = null)
    {
        // The header sits just before the code. For example, code at 0x2010 puts the header at
        // 0x200C.
        var headerAddress = codeAddress + PatchHelper.MirrorHeaderOffset;
        var headerDisabled = false;
        var enabled = false;
        try
        {
            onStep?.Invoke(MirrorApplyStep.Disabling);
            // The header is disabled before any code is touched, so a partial code write is never
            // left marked enabled.
            await _writeBytes(headerAddress, PatchHelper.MirrorHeaderDisabled);
            // From here on, the finally block re-disables the header on every exit except success,
            // including exceptions, VerifyFailed and EnableFailed.
            headerDisabled = true;
            _log($"Mirror patch: header at 0x{headerAddress:X4} set to FF FF FF FF (patch disabled).");

            var code = PatchHelper.MirrorPatchReplacementCode;
            onStep?.Invoke(MirrorApplyStep.Writing);
            await _writeBytes(codeAddress, code);
            _log($"Mirror patch: {code.Length} code bytes written at 0x{codeAddress:X4}.");

            onStep?.Invoke(MirrorApplyStep.Verifying);
            // Reads back exactly the written length; MatchesAt returns false if fewer bytes come
            // back.
            var verify = await _readDump(codeAddress, code.Length);
            if (!PatchHelper.MatchesAt(verify, 0, code))
            {
                _log("Mirror patch verification failed, patch left disabled.");
                return MirrorApplyState.VerifyFailed;
            }

            onStep?.Invoke(MirrorApplyStep.Enabling);
            var header = PatchHelper.MirrorHeaderEnabled;
            // The header is written only after the code has verified, so an enabled header always
            // sits in front of verified code.
            await _writeBytes(headerAddress, header);
            var readBack = await _readDump(headerAddress, PatchHelper.MirrorHeaderLength);
            if (!PatchHelper.MatchesAt(readBack, 0, header))
            {
                _log("Mirror patch: header write-back mismatch, patch left disabled.");
                return MirrorApplyState.EnableFailed;
            }

            enabled = true;
            // Clearing these flags is what skips the rollback in finally. It must happen only
            // after the header read-back matched.
            headerDisabled = false;
            _log($"Mirror patch: header at 0x{headerAddress:X4} set to " +
                 $"0x{header[0]:X2} 0x{header[1]:X2} 0x{header[2]:X2} 0x{header[3]:X2} (patch enabled).");
            _log($"Mirror patch applied and verified at 0x{codeAddress:X4}.");
            return MirrorApplyState.Applied;
        }
        finally
        {
            if (headerDisabled && !enabled)
            {
                // Exceptions thrown in try still propagate after this runs, since the rollback
                // catches its own errors.
                await EnsureDisabledAsync(headerAddress);
            }
        }
    }

    /// <summary>
    /// Reads the coding byte at <see cref="PatchHelper.SafeOffAddresses"/>[0] and
    /// returns it when the right-hand-drive bit is set (otherwise null).
    /// </summary>
    public async Task<byte?> CheckRightHandDriveAsync()
    {
        try
        {
            // Reads all three coding bytes, but only the first is examined.
            var coding = await _readDump(
                    PatchHelper.SafeOffAddresses[0],
                    PatchHelper.SafeOffAddresses.Length);
            // An empty read counts as "bit not set" and returns null.
            if (coding.Length > 0 && (coding[0] & PatchHelper.CodingRhdBit) != 0)
            {
                _log($"Mirror patch preflight: coding byte at {PatchHelper.SafeOffAddresses[0]} = 0x{coding[0]:X2} (RHD bit set).");
                return coding[0];
            }
        }
        catch (Exception e)
        {
            _log("Mirror patch preflight: coding read failed: " + e.Message);
        }

        return null;
    }

    /// <summary>
    /// Best-effort restore of the anchor to disabled; retries up to five times
    /// until the read-back confirms the write.
    /// </summary>
    private async Task EnsureDisabledAsync(int headerAddress)
    {
        // Each attempt writes and then reads back. A write that succeeds but reads back wrong also
        // goes on to the next attempt.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                await _writeBytes(headerAddress, PatchHelper.MirrorHeaderDisabled);
                var back = await _readDump(headerAddress, PatchHelper.MirrorHeaderLength);
                if (PatchHelper.MatchesAt(back, 0, PatchHelper.MirrorHeaderDisabled))
                {
                    _log($"Mirror patch: rollback ok, header at 0x{headerAddress:X4} disabled.");
                    return;
                }
            }
            catch (Exception e)
            {
                _log($"Mirror patch: rollback attempt {attempt} failed: {e.Message}");
            }
        }

        // After five failed attempts this only logs and does not throw, so the caller's original
        // result or exception stands.
        _log($"Mirror patch: ROLLBACK FAILED, header at 0x{headerAddress:X4} may be left enabled!");
    }

    private static MirrorScanResult Empty(MirrorScanState state) =>
        new(state, null, null, null, Array.Empty<MirrorPatchWrite>());

    /// <summary>
    /// Keeps the differing bytes rather than just counting them, because the
    /// write needs to know exactly which addresses to touch.
    /// </summary>
    private static void Collect(
        List<MirrorPatchWrite> into,
        byte[] dump,
        int dumpOffset,
        int absAddress,
        IReadOnlyList<byte> target)
    {
        // Bytes whose offset falls outside dump are skipped, so they never appear as pending
        // writes.
        for (var i = 0; i < target.Count; i++)
        {
            var off = dumpOffset + i;
            if (off < 0 || off >= dump.Length)
            {
                continue;
            }

            if (dump[off] != target[i])
            {
                into.Add(new MirrorPatchWrite(absAddress + i, dump[off], target[i]));
            }
        }
    }
}

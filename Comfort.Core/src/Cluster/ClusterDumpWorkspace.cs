namespace Comfort.Core.Cluster;

/// <summary>A contiguous EEPROM range holding the current pending values.</summary>
public sealed record ClusterPendingRange(int Start, int Length, IReadOnlyList<int> Addresses);

/// <summary>
/// Pending EEPROM cell changes plus the cached dump buffers they are staged against.
/// </summary>
public sealed class ClusterDumpWorkspace
{
    private readonly Dictionary<int, byte> _pending = new();
    private readonly List<string> _labels = new();

    public bool IsConnected { get; set; }

    public byte[]? OfflineDumpBytes { get; set; }

    public string? OfflineDumpPath { get; set; }

    /// <summary>Whole-EEPROM buffer cached from the last READ / rollback re-check.</summary>
    public byte[]? LastKnownBytes { get; set; }

    /// <summary>Start address of <see cref="LastKnownBytes"/> in device Flash space.</summary>
    public int LastKnownStart { get; set; }

    /// <summary>Readable image captured by Settings → Immo / PIN.</summary>
    public byte[]? ImmoScanBytes { get; set; }

    /// <summary>Detected ROM identifier, used for layout detection.</summary>
    public string? DetectedRomId { get; set; }

    public IReadOnlyDictionary<int, byte> Pending => _pending;

    public IReadOnlyList<string> PendingLabels => _labels;

    public int PendingCount => _pending.Count;

    public bool HasPending => _pending.Count > 0;

    public bool HasAnySource =>
        IsConnected || OfflineDumpBytes != null || LastKnownBytes != null || ImmoScanBytes != null;

    /// <summary>Reader over the best available mirror of the device EEPROM, if any source exists.</summary>
    public ClusterDumpReader? Reader =>
        TryGetScanBytes(out var bytes, out var start) ? new ClusterDumpReader(bytes, start) : null;

    /// <summary>Layout detected from the current mirror (scan reader first, then connection cache).</summary>
    public ClusterEepromLayout? Layout =>
        (Reader ?? LastKnownReader) is { } dump ? ClusterEepromLayout.Detect(dump, DetectedRomId) : null;

    /// <summary>Layout-carrying reader used by the settings screens.</summary>
    public ClusterDumpReader? SettingsReader
    {
        get
        {
            if (Reader is not { } dump || Layout is not { } layout)
            {
                return null;
            }

            // ClusterDumpReader is a record struct: the copy carries the layout, Reader stays as it is.
            return dump with { Layout = layout };
        }
    }

    public ClusterDumpReader? LastKnownReader =>
        LastKnownBytes == null ? null : new ClusterDumpReader(LastKnownBytes, LastKnownStart);

    /// <summary>
    /// Immo buffer first, then the connection cache when it starts at address 0.
    /// </summary>
    public bool TryGetScanBytes(out byte[] bytes, out int start)
    {
        if (ImmoScanBytes != null)
        {
            bytes = ImmoScanBytes;
            start = 0;
            return true;
        }

        // Only a cache starting at 0 can serve as a scan buffer, because scan offsets are absolute
        // addresses.
        if (LastKnownBytes != null && LastKnownStart == 0)
        {
            bytes = LastKnownBytes;
            start = 0;
            return true;
        }

        bytes = Array.Empty<byte>();
        start = 0;
        return false;
    }

    /// <summary>Stage a changed range: update the mirrors and flag every cell of it pending.</summary>
    public void Stage(int start, byte[] newBytes)
    {
        // The mirrors are updated before the cells are flagged, so readers reflect staged values
        // at once; staging the same address again overwrites its earlier pending value.
        UpdateInMemoryBuffers(start, newBytes);
        for (var offset = 0; offset < newBytes.Length; offset++)
        {
            _pending[start + offset] = newBytes[offset];
        }
    }

    /// <summary>
    /// Labels are kept once each and in insertion order.
    /// </summary>
    public void AddLabel(string label)
    {
        if (!_labels.Contains(label))
        {
            _labels.Add(label);
        }
    }

    public void UpdateInMemoryBuffers(int start, byte[] newBytes)
    {
        ClusterEepromWriter.ApplyToCachedBuffer(LastKnownBytes, LastKnownStart, start, newBytes);
        ClusterEepromWriter.ApplyToCachedBuffer(ImmoScanBytes, 0, start, newBytes);
    }

    public void ClearPending()
    {
        _pending.Clear();
        _labels.Clear();
    }

    public ClusterPendingRange Range()
    {
        // Empty pending gives a zero-length range at 0 with no addresses.
        if (_pending.Count == 0)
        {
            return new ClusterPendingRange(0, 0, Array.Empty<int>());
        }

        var addresses = _pending.Keys.OrderBy(a => a).ToList();
        var start = addresses[0];
        // The range spans from the lowest to the highest pending address, including any unstaged
        // gaps: pending 10 and 14 give length 5 with two addresses.
        return new ClusterPendingRange(start, addresses[^1] - start + 1, addresses);
    }

    /// <summary>Pending addresses whose value differs from the current bytes.</summary>
    public IReadOnlyList<int> DifferingFrom(byte[] currentBytes, int rangeStart) =>
        Range().Addresses.Where(a => currentBytes[a - rangeStart] != _pending[a]).ToList();

    /// <summary>Overlay the pending bytes of the given addresses onto a copy of the current range bytes.</summary>
    public byte[] MergeInto(byte[] currentBytes, int rangeStart, IReadOnlyList<int> addresses)
    {
        // Cloned so the caller's buffer stays unchanged; cells not listed keep their current
        // values.
        var merged = (byte[])currentBytes.Clone();
        foreach (var address in addresses)
        {
            merged[address - rangeStart] = _pending[address];
        }

        return merged;
    }

    /// <summary>First address whose read-back doesn't match the pending value, or -1.</summary>
    public int FirstMismatch(byte[] verifyBytes, int rangeStart, IReadOnlyList<int> addresses)
    {
        // Addresses are checked in list order, so with the sorted list from Range the lowest
        // mismatching address is reported.
        foreach (var address in addresses)
        {
            if (verifyBytes[address - rangeStart] != _pending[address])
            {
                return address;
            }
        }

        return -1;
    }

    /// <summary>Overlay every pending cell onto a full-dump copy.</summary>
    public void ApplyToFullDump(byte[] dump)
    {
        foreach (var (address, value) in _pending)
        {
            // Pending addresses outside the dump are skipped rather than throwing.
            if (address >= 0 && address < dump.Length)
            {
                dump[address] = value;
            }
        }
    }
}

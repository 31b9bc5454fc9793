namespace Comfort.Core.Kw1281;

/// <summary>
/// Where a unit's coding bytes lie: <see cref="ByteCount"/> bytes from <see cref="Start"/>,
/// <see cref="ByteStride"/> apart, each held in <see cref="CopyCount"/> copies
/// <see cref="CopyStride"/> apart.
/// </summary>
public readonly record struct CcmCodingLayout(
    int Start,
    int ByteCount,
    int CopyCount,
    int ByteStride,
    int CopyStride)
{
    /// <summary>Bytes spanned from the first to the last coding address.</summary>
    public int Length => ByteStride * (ByteCount - 1) + CopyStride * (CopyCount - 1) + 1;

    /// <summary>
    /// Address of one copy of one coding byte; either index outside its range throws. With
    /// Comfort1C0, byte 2 copy 1 is 0x1100 + 2*3 + 1*1 = 0x1107.
    /// </summary>
    public int AddressOf(int byteIndex, int copyIndex)
    {
        if (byteIndex < 0 || byteIndex >= ByteCount)
            throw new ArgumentOutOfRangeException(nameof(byteIndex));
        if (copyIndex < 0 || copyIndex >= CopyCount)
            throw new ArgumentOutOfRangeException(nameof(copyIndex));
        return Start + byteIndex * ByteStride + copyIndex * CopyStride;
    }

    /// <summary>The addresses of every copy of one coding byte.</summary>
    public int[] AddressesOf(int byteIndex)
    {
        // One entry per copy, in copy order, so a caller can compare the copies of the same byte.
        var addresses = new int[CopyCount];
        for (var copy = 0; copy < CopyCount; copy++)
            addresses[copy] = AddressOf(byteIndex, copy);
        return addresses;
    }

    /// <summary>
    /// Position relative to Start, for indexing a buffer read from Start of Length bytes.
    /// Comfort1J0 byte 0 copy 2 gives 12.
    /// </summary>
    public int OffsetOf(int byteIndex, int copyIndex) => AddressOf(byteIndex, copyIndex) - Start;
}

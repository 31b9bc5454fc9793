using System.Text;

namespace Comfort.Core.Cluster;

public readonly record struct ClusterDumpReader(byte[] Bytes, int Start, ClusterEepromLayout? Layout = null)
{
    /// <summary>
    /// Same bytes and start with the layout dropped, so addresses are read as physical.
    /// </summary>
    public ClusterDumpReader Raw => new(Bytes, Start);

    public byte? Byte(int address, ClusterAddressRole role = ClusterAddressRole.Default)
    {
        if (Layout is not null)
        {
            // Logical addresses are translated by the layout first; an unmapped address reads as
            // null rather than falling back.
            var mapped = Layout.Address(address, 1, role);
            if (mapped is null) return null;
            address = mapped.Value;
        }

        // The dump begins at Start, so an address below it or past the end gives null.
        var offset = address - Start;
        return offset < 0 || offset >= Bytes.Length ? null : Bytes[offset];
    }

    public int? Le16(int address)
    {
        var block = Slice(address, 2);
        return block is null ? null : block[0] | (block[1] << 8);
    }

    public bool? Bit(int address, byte mask, ClusterAddressRole role = ClusterAddressRole.Default)
    {
        var value = Byte(address, role);
        return value is null ? null : (value.Value & mask) != 0;
    }

    public bool? ByteEquals(int address, byte value)
    {
        var actual = Byte(address);
        return actual is null ? null : actual.Value == value;
    }

    public byte[]? Slice(int address, int length)
    {
        if (length < 0) return null;
        if (Layout is not null)
        {
            // The whole range is mapped as one block, so it must be contiguous in the layout.
            var mapped = Layout.Address(address, length, ClusterAddressRole.Default);
            if (mapped is null) return null;
            address = mapped.Value;
        }

        var offset = address - Start;
        // The long cast keeps offset plus length from overflowing int.
        if (offset < 0 || (long)offset + length > Bytes.Length) return null;
        return Bytes[offset..(offset + length)];
    }

    public string? Ascii(int address, int length)
    {
        var bytes = Slice(address, length);
        if (bytes is null) return null;
        // Surrounding whitespace is trimmed and an empty result becomes null.
        var value = Encoding.ASCII.GetString(bytes).Trim();
        return value.Length == 0 ? null : value;
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Prints the array type rather than its contents.
        builder.Append("Bytes = ").Append(Bytes);
        builder.Append(", Start = ").Append(Start);
        builder.Append(", Layout = ").Append(Layout);
        return true;
    }
}

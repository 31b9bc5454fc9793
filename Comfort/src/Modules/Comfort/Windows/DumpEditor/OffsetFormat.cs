/*
 * Display choices for offsets: hexadecimal, decimal, or both.
 */
namespace Comfort.Modules.Comfort.Windows.DumpEditor
{
    public enum OffsetFormat { Hex, Dec, HexDec }
}

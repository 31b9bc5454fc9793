using System;

namespace Comfort.Core.Kw1281
{
    /// <summary>
    /// Helper methods for WindowCloser (comfort close window) functionality
    /// for instrument cluster family 1C0/1J0.
    /// </summary>
    public static class WindowCloserHelper
    {
        /// <summary>Bitmask for the window closer value (window closer active when bits 1, 2, 3 = 0)</summary>
        public const byte CloserBitMask = 0x0E;      // Bits 1, 2, 3

        /// <summary>
        /// Returns true if the family supports WindowCloser (1C0 or 1J0).
        /// </summary>
        public static bool IsSupportedFamily(string? family)
        {
            // Null or blank input yields null or an empty string, so it simply returns false. Case
            // and surrounding spaces are ignored.
            var fam = family?.Trim().ToUpperInvariant();
            return fam == "1C0" || fam == "1J0";
        }

        /// <summary>
        /// Gets the primary WindowCloserV16 address for the family.
        /// </summary>
        public static int GetPrimaryAddress(string family)
        {
            // Unlike GetAllAddresses, an unknown family throws here instead of returning an empty
            // result.
            return family.Trim().ToUpperInvariant() switch
            {
                "1C0" => 4361,
                "1J0" => 4283,
                _ => throw new NotSupportedException($"Family {family} not supported for WindowCloser")
            };
        }

        /// <summary>
        /// Gets all WindowCloserV16 addresses for the family (for scanning).
        /// </summary>
        public static int[] GetAllAddresses(string family)
        {
            // The first entry matches GetPrimaryAddress. An unknown family gives an empty array,
            // so a scan does nothing.
            return family.Trim().ToUpperInvariant() switch
            {
                "1C0" => new[] { 4361, 4362, 4363 },
                "1J0" => new[] { 4283, 4289, 4295 },
                _ => Array.Empty<int>()
            };
        }

        /// <summary>
        /// Checks if comfort close is active in the given address value.
        /// Active = CloserBitMask bits are cleared.
        /// </summary>
        public static bool IsActive(byte value)
        {
            // Only bits 1–3 count. For example, 0xF1 is active, and 0x02 is inactive because bit 1
            // is set.
            return (value & CloserBitMask) == 0;
        }

        /// <summary>
        /// Activates comfort close by clearing bits 1, 2, 3 (mask 0x0E).
        /// new_value = current_value &amp; 0xF1
        /// </summary>
        public static byte Activate(byte current)
        {
            // The other bits are kept. For example, 0xFF becomes 0xF1, and 0x0E becomes 0x00.
            return (byte)(current & ~CloserBitMask);
        }

        /// <summary>
        /// Deactivates comfort close by setting bits 1, 2, 3 high (mask 0x0E).
        /// new_value = current_value | 0x0E
        /// </summary>
        public static byte Deactivate(byte current)
        {
            // The other bits are kept. For example, 0x00 becomes 0x0E, and 0xF1 becomes 0xFF.
            return (byte)(current | CloserBitMask);
        }
    }
}

/*
 * Maps a controller family code ("1C0" or "1J0", trimmed and case-insensitive) to its WindowCloser
 * EEPROM addresses, and sets or clears bits 1-3 of a byte to switch the feature. GetPrimaryAddress
 * throws for other families, while GetAllAddresses returns an empty array.
 */
using System;

namespace Comfort.Core.Kw1281;

/// <summary>
/// WindowCloser detection and RC activation/deactivation constants.
/// </summary>
public static class WindowCloserHelper
{
    public const byte CloserBitMask = 0x0E; // bits 1-3

    public static bool IsSupportedFamily(string family)
    {
        // A null family stays null here, matches neither code, and gives false.
        var normalized = family?.Trim().ToUpperInvariant();
        return normalized is "1C0" or "1J0";
    }

    public static int GetPrimaryAddress(string family) => family.Trim().ToUpperInvariant() switch
    {
        "1C0" => 0x1109, // 4361
        "1J0" => 0x10BB, // 4283
        _ => throw new NotSupportedException($"Family {family} not supported for WindowCloser"),
    };

    public static int[] GetAllAddresses(string family) => family.Trim().ToUpperInvariant() switch
    {
        "1C0" => new[] { 0x1109, 0x110A, 0x110B }, // 4361, 4362, 4363
        "1J0" => new[] { 0x10BB, 0x10C1, 0x10C7 }, // 4283, 4289, 4295
        _ => Array.Empty<int>(),
    };

    /// <summary>WindowCloser is ACTIVE when bits 1-3 are clear (inverted logic: 0 = active).</summary>
    public static bool IsActive(byte value) => (value & CloserBitMask) == 0;

    /// <summary>
    /// Clears only bits 1-3, so 0xFF becomes 0xF1, which IsActive reports as active.
    /// </summary>
    public static byte Activate(byte current) => (byte)(current & ~CloserBitMask);

    /// <summary>
    /// Sets bits 1-3, so 0x00 becomes 0x0E.
    /// </summary>
    public static byte Deactivate(byte current) => (byte)(current | CloserBitMask);
}

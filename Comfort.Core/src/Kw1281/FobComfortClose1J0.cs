/*
 * Reads and plans the key-fob comfort-close setting on 1J0 modules, where it is held both in a
 * coding byte and in a per-door byte. Evaluate reports a single on/off state only when the coding
 * byte and all door bytes agree. PlanDoors lists the door writes needed to set every read door to
 * one state.
 */
using Comfort.Core.Localization;
using System.Collections.Generic;
using System.Linq;

namespace Comfort.Core.Kw1281
{
    /// <summary>1J0 key-fob comfort-closing map (raw addresses).</summary>
    public static class FobComfortClose1J0
    {
        public const byte DoorBit = 0x04;
        public const int CodingByteIndex = 3;
        public const int CodingBit = 3;

        public static bool IsSupported(CcmFamily family) => family == CcmFamily.CCM_1J0;

        public static int DoorAddress(CcmCodingUnit door) =>
            CcmCodingUnits.DoorWindow(door) + CcmCodingUnits.DoorCodingOffset1J0;

        public static bool IsDoorEnabled(byte value) => (value & DoorBit) != 0;

        public static byte WithDoor(byte value, bool enabled) => enabled
            ? (byte)(value | DoorBit)
            : (byte)(value & ~DoorBit);

        /// <summary>
        /// The coding bit is inverted: when bit 3 is clear the feature is on. For example 0x00
        /// means enabled and 0x08 means disabled.
        /// </summary>
        public static bool IsCodingEnabled(byte codingByte) => (codingByte & (1 << CodingBit)) == 0;

        /// <summary>Null when coding or doors are missing or disagree; display neither aggregate.</summary>
        public static bool? Evaluate(byte? codingByte, IReadOnlyDictionary<CcmCodingUnit, byte> doors)
        {
            // The door states and the coding state are merged into a distinct set. For example,
            // doors 0x04 and 0x04 with coding 0x00 leave the single value true, while a door at
            // 0x00 would also add false and yield null.
            if (codingByte is not { } coding || doors.Count == 0) return null;
            var states = doors.Values.Select(IsDoorEnabled).Append(IsCodingEnabled(coding)).Distinct().ToList();
            return states.Count == 1 ? states[0] : null;
        }

        public sealed record DoorChange(CcmCodingUnit Door, int Address, byte Old, byte New);

        /// <summary>
        /// Goes through doors in CcmCodingUnits.Doors order and skips any door missing from the
        /// readings. Doors whose byte would not change are left out, so an empty list means there
        /// is nothing to write.
        /// </summary>
        public static IReadOnlyList<DoorChange> PlanDoors(IReadOnlyDictionary<CcmCodingUnit, byte> doors, bool enable) =>
            CcmCodingUnits.Doors.Where(doors.ContainsKey).Select(door => new DoorChange(
                door, DoorAddress(door), doors[door], WithDoor(doors[door], enable))).Where(change => change.Old != change.New).ToList();
    }
}

namespace Comfort.Core.Cluster;

/// <summary>
/// Typed readers for CAR EEPROM settings that the cluster owns.
/// Multi-byte fields are little-endian.
/// </summary>
public static class ClusterDumpValues
{
    public const byte SpeedWarningCountry = 0x06;

    /// <summary>RPM gauge segment curve: four little-endian RPM thresholds at 576/584.</summary>
    public static ClusterRpmCurve ReadRpmCurve(ClusterDumpReader dump)
    {
        // Each curve is all-or-nothing: if any of its four words can't be read, the whole curve is
        // null rather than partly filled.
        int[]? Quad(int a, int b, int c, int d)
        {
            var va = dump.Le16(a); var vb = dump.Le16(b);
            var vc = dump.Le16(c); var vd = dump.Le16(d);
            return va == null || vb == null || vc == null || vd == null ? null : [va.Value, vb.Value, vc.Value, vd.Value];
        }

        // The two curves sit back to back in 16 bytes, 576-591; each word is little-endian, so the
        // first threshold of the second curve spans 584-585.
        return new ClusterRpmCurve(Quad(576, 578, 580, 582), Quad(584, 586, 588, 590));
    }

    /// <summary>Speedometer curve: eight speed points from 544 and eight step counts from 560; speeds stored at 16/kph.</summary>
    public static ClusterSpeedCurve ReadSpeedCurve(ClusterDumpReader dump)
    {
        int[] speedAddresses = [544, 546, 548, 550, 552, 554, 556, 558];
        int[] stepAddresses = [560, 562, 564, 566, 568, 570, 572, 574];
        var rawSpeed = new int?[8];
        var rawStep = new int?[8];
        for (var i = 0; i < 8; i++)
        {
            rawSpeed[i] = dump.Le16(speedAddresses[i]);
            rawStep[i] = dump.Le16(stepAddresses[i]);
        }

        // One unreadable word empties both the speeds and the steps, so callers never get a partly
        // filled curve.
        if (Array.Exists(rawSpeed, v => v == null) || Array.Exists(rawStep, v => v == null))
        {
            return new ClusterSpeedCurve(null, null);
        }

        var speed = new double[8];
        var steps = new int[8];
        for (var i = 0; i < 8; i++)
        {
            // Speeds are stored at 16 per kph; raw 1600 gives 100.0 kph, and raw 8 gives 0.5 kph.
            speed[i] = rawSpeed[i]!.Value / 16.0;
            steps[i] = rawStep[i]!.Value;
        }

        return new ClusterSpeedCurve(speed, steps);
    }

    /// <summary>Calibration checksum of a speed curve: the signal-calibration checksum at 334 plus the
    /// byte-sum delta between the original and proposed curve bytes, mod 256.</summary>
    public static byte? SpeedCurveChecksum(ClusterDumpReader dump, byte[] curveBytes)
    {
        // The 32 bytes must cover the whole range 544-575, eight speed words then eight step
        // words, so the delta is taken over the same span that is read back.
        if (curveBytes.Length != 32)
        {
            throw new ArgumentException("A speed curve must contain 32 bytes.", nameof(curveBytes));
        }

        var original = dump.Slice(544, curveBytes.Length);
        var checksum = dump.Byte(334);
        // Null when the original curve or the checksum byte at 334 can't be read; the caller then
        // has no checksum to write.
        return original == null || checksum == null
            ? null
            : AdjustCalibrationChecksum(checksum.Value, original, curveBytes);
    }

    /// <summary>Calibration-range checksum: low 8 bits of base plus original-minus-updated over the range.</summary>
    public static byte AdjustCalibrationChecksum(byte checksum, ReadOnlySpan<byte> original, ReadOnlySpan<byte> updated)
    {
        if (original.Length != updated.Length)
        {
            throw new ArgumentException("Calibration ranges must have equal lengths.", nameof(updated));
        }

        int value = checksum;
        for (var i = 0; i < original.Length; i++)
        {
            // The sum runs in int and is masked only at the end, so negative intermediate values
            // wrap correctly: base 0x10, original 0x05, updated 0x20 gives 0x10 + 0x05 - 0x20 =
            // -11, which masks to 0xF5.
            value += original[i] - updated[i];
        }

        return (byte)(value & 0xff);
    }

    /// <summary>Encode a 32-byte speed curve (8 speed points ×16 + 8 step counts, little-endian).</summary>
    public static byte[] EncodeSpeedCurve(double[] speed, int[] steps)
    {
        var bytes = new byte[32];
        for (var i = 0; i < 8; i++)
        {
            // Inverse of the read scaling: 100.0 kph becomes raw 1600, stored as 0x40 then 0x06.
            // Values above 4095.9 kph lose their high bits to the 16-bit mask.
            var raw = (int)Math.Round(speed[i] * 16);
            bytes[i * 2] = (byte)(raw & 0xff);
            bytes[i * 2 + 1] = (byte)((raw >> 8) & 0xff);
            // Step counts fill the second half, from offset 16, matching the layout ReadSpeedCurve
            // reads from 560.
            bytes[16 + i * 2] = (byte)(steps[i] & 0xff);
            bytes[16 + i * 2 + 1] = (byte)((steps[i] >> 8) & 0xff);
        }

        return bytes;
    }

    /// <summary>Coolant display range: raw values divided by 8, plus whether the mode words differ (linear).</summary>
    public static ClusterCoolantSettings ReadCoolantSettings(ClusterDumpReader dump)
    {
        var fromRaw = dump.Le16(728);
        var toRaw = dump.Le16(730);
        var modeRaw = dump.Le16(740);
        var modeDefaultRaw = dump.Le16(742);
        // Integer division drops remainders, so raw 805 and raw 800 both give 100.
        int? fromC = fromRaw == null ? null : fromRaw.Value / 8;
        int? toC = toRaw == null ? null : toRaw.Value / 8;
        // Null, not false, when either mode word can't be read.
        var isLinear = modeRaw != null && modeDefaultRaw != null ? modeRaw.Value != modeDefaultRaw.Value : (bool?)null;
        return new ClusterCoolantSettings(fromC, toC, isLinear);
    }

    // Fuel gauge: a signed litres shift (raw 128 = 0 l, each 4 raw = 1 l) and a warning
    // threshold (raw/8 = litres).
    public static ClusterFuelSettings ReadFuelSettings(ClusterDumpReader dump)
    {
        var shiftRaw = dump.Byte(326);
        var warningRaw = dump.Byte(508);
        double? shift = shiftRaw == null ? null : DecodeFuelShiftLiters(shiftRaw.Value);
        double? warning = warningRaw == null ? null : DecodeFuelWarningLiters(warningRaw.Value);
        return new ClusterFuelSettings(shift, warning);
    }

    /// <summary>Signed litres shift from its raw byte.</summary>
    public static double DecodeFuelShiftLiters(byte raw) => (raw - 128) / 4.0;

    /// <summary>
    /// Round-trips with DecodeFuelShiftLiters: -2.5 l gives 128 - 10 = 118. Shifts outside -32 to
    /// +31.75 l are clamped to the byte range.
    /// </summary>
    public static byte EncodeFuelShiftLiters(double liters) => (byte)Math.Clamp((int)Math.Round(128 + liters * 4), 0, 0xff);

    /// <summary>Fuel-warning threshold in litres from its raw byte.</summary>
    public static double DecodeFuelWarningLiters(byte raw) => raw / 8.0;

    /// <summary>
    /// 6.5 l becomes raw 52; anything above 31.875 l clamps to 255.
    /// </summary>
    public static byte EncodeFuelWarningLiters(double liters) => (byte)Math.Clamp((int)Math.Round(liters * 8), 0, 0xff);

    // Acoustic warnings: the sound-enable bit (bit 8 at 485), the forgotten-light reminder
    // (bit 1 at 495), two volumes as percentages (468, 469) and two raw values (466, 467).
    public static ClusterWarningSounds ReadWarningSounds(ClusterDumpReader dump)
    {
        return new ClusterWarningSounds(
            dump.Bit(485, 8),
            dump.Bit(495, 1, ClusterAddressRole.ForgottenLight),
            Percent(dump.Byte(468)),
            dump.Byte(466),
            Percent(dump.Byte(469)),
            dump.Byte(467));
    }

    private static double? Percent(byte? raw) => raw == null ? null : ClusterEepromMap.RawToPercent(raw.Value);

    // MFD = Multi-Function Display, the information screen in the gauge cluster. Its
    // settings are read from 501-513, 927-928, 1046-1047 and 1070.
    public static ClusterMfdSettings ReadMfdSettings(ClusterDumpReader dump)
    {
        // Only raw values 1, 17, 65 and 129 are recognised; anything else, including an unreadable
        // byte, leaves the frost warning unknown.
        bool? frostWarningActive = dump.Byte(501) switch { 1 => false, 17 or 65 or 129 => true, _ => null };
        var lowB = dump.Byte(512);
        var highB = dump.Byte(513);
        // The frost threshold is only decoded while the mode byte is recognised, so the mode and
        // the threshold are always both null or both set.
        int? frost = frostWarningActive == null || lowB == null || highB == null
            ? null
            : ClusterEepromMap.DecodeFrostWarningTemp(lowB.Value, highB.Value);
        if (frost == null)
        {
            frostWarningActive = null; // the mode is only reported together with a readable frost threshold
        }

        // MDA brightness is active when 927 holds 0xE6; it is hidden when 928 can't be read
        // or a known layout has no MFA.
        var mdaBrightnessActive = dump.ByteEquals(927, 0xE6);
        var mdaBrightnessRaw = dump.Byte(928);
        // An unknown layout keeps the value; only a detected layout without an MFA hides it.
        if (mdaBrightnessRaw == null || dump.Layout != null && !ClusterCapabilities.HasMfa(dump))
        {
            mdaBrightnessActive = null;
        }

        var distanceToEmpty = dump.Layout == null || ClusterCapabilities.HasMfa(dump) ? dump.Bit(1046, 32) : null;
        var welcomeMessage = dump.Layout == null || ClusterCapabilities.HasFullFis(dump) ? dump.ByteEquals(1047, 0x6B) : null;
        // The stored bit is inverted: a clear bit 4 at 1070 means consumption is shown at standstill.
        var fuelConsumptionAtStandstill = !dump.Bit(1070, 4);

        return new ClusterMfdSettings(
            frostWarningActive,
            frost,
            distanceToEmpty,
            welcomeMessage,
            fuelConsumptionAtStandstill,
            mdaBrightnessActive,
            dump.Byte(928) is { } mfdBrightness
                ? ClusterEepromMap.DecodeMdaBrightnessPercent(mfdBrightness)
                : null);
    }

    // ABS speed signal: byte 101 bit 1, read only for an unknown layout or the VWK 501
    // layout on the A4 platform.
    public static bool IsAbsSpeedSignal(ClusterDumpReader dump) =>
        dump.Layout == null || dump.Layout == ClusterEepromLayout.Vwk501 && ClusterCodingProfile.Platform(dump) == "A4"
            ? dump.Bit(101, 1) == true
            : false;

    /// <summary>
    /// Impulse-source selector offsets, in scan-buffer space — primary and alternate:
    /// 319 / 318 with the ABS speed signal, 321 / 320 otherwise.
    /// </summary>
    public static (int Primary, int Alternate) GetImpulseSelectorOffsets(ClusterDumpReader dump) =>
        IsAbsSpeedSignal(dump) ? (319, 318) : (321, 320);

    /// <summary>
    /// Workshop code from the raw record: byte 0 = count n (below 10), then the code's high and
    /// low bytes at offsets 2 and 3 of the 3-byte record at 1 + n × 3.
    /// </summary>
    public static int? ReadWorkshopCode(ClusterDumpReader dump)
    {
        var raw = dump.Raw;
        if (raw.Byte(0) is not { } count || count >= 10)
        {
            return null;
        }

        // With count below 10 the record lies within raw bytes 1-30; count 2 reads bytes 7-9, the
        // code from bytes 8 and 9.
        var record = raw.Slice(1 + (count * 3), 3);
        return record != null ? (record[1] << 8) | record[2] : null;
    }

    public static string? ReadWorkshopCodeText(ClusterDumpReader dump) =>
        ReadWorkshopCode(dump) is { } code ? code.ToString("D5", System.Globalization.CultureInfo.InvariantCulture) : null;

    // The speed warning works when byte 485 bit 8 is set and the country variant at 323 is
    // SpeedWarningCountry.
    public static bool? SpeedWarningWorks(ClusterDumpReader dump)
    {
        var latch = dump.Bit(485, 8);
        var country = dump.Byte(323);
        // Null when either input can't be read; otherwise true only when the latch is set and the
        // country byte equals 0x06.
        return latch is not { } l || country is not { } variant ? null : l && variant == SpeedWarningCountry;
    }

    public static ClusterCoding ReadCoding(ClusterDumpReader dump)
    {
        // The selector byte moves between 319 and 321 depending on the ABS speed signal, so coding
        // must be read through these offsets.
        var selectorOffsets = GetImpulseSelectorOffsets(dump);
        return new ClusterCoding(
            dump.Byte(324),
            dump.Byte(323),
            dump.Byte(selectorOffsets.Primary),
            dump.Byte(322));
    }

    public static ClusterModifications ReadModifications(ClusterDumpReader dump)
    {
        return new ClusterModifications(
            dump.Bit(490, 128),
            dump.Layout == null || dump.Layout == ClusterEepromLayout.Vwk501 && ClusterCodingProfile.Platform(dump) == "A4"
                ? dump.Bit(101, 1)
                : null,
            dump.Layout == null || ClusterCapabilities.HasMfa(dump) ? dump.Bit(372, 2) : null,
            dump.Layout == null || ClusterCapabilities.HasFullFis(dump) ? dump.Bit(1070, 64) : null,
            ClusterCodingProfile.Platform(dump) == "W8" ? !dump.Bit(495, 8) : dump.Bit(495, 8),
            dump.Bit(379, 4),
            dump.ByteEquals(375, 0x3E));
    }

    public static ClusterIlluminationBrightness ReadIlluminationBrightness(ClusterDumpReader dump)
    {
        return new ClusterIlluminationBrightness(
            Brightness(dump.Byte(972)),
            Brightness(dump.Byte(980)),
            Brightness(dump.Byte(964)));
    }

    private static int? Brightness(byte? raw) => raw == null ? null : ClusterEepromMap.DecodeBrightness(raw.Value);

    /// <summary>Service vector reset defaults in km and days.</summary>
    public static ClusterServiceInterval ReadServiceInterval(ClusterDumpReader dump)
    {
        var minThousandKm = dump.Byte(361);
        var maxThousandKm = dump.Byte(363);
        var warningHundredKm = dump.Byte(366);
        return new ClusterServiceInterval(
            minThousandKm == null ? null : minThousandKm.Value * 1000,
            maxThousandKm == null ? null : maxThousandKm.Value * 1000,
            dump.Le16(364),
            warningHundredKm == null ? null : warningHundredKm.Value * 100);
    }

    // Ident fields. The VIN and the donor VIN are nulled when they're runs of 'X' (blank).
    public static ClusterDumpIdent ReadIdent(ClusterDumpReader dump)
    {
        string? TextAt(int address, int length) => dump.Slice(address, length) is { } t
            ? System.Text.Encoding.ASCII.GetString(t)
            : null;

        var hardware = TextAt(284, 11)?.TrimEnd() ?? "";
        var partNumberFromScan = false;
        if (!ClusterEepromMap.LooksLikePartNumber(hardware))
        {
            // Some dumps keep the cluster's part number further in; the ASCII fallback will find it.
            hardware = ClusterEepromMap.FindPartNumberFallback(dump.Bytes) ?? "";
            // Marked as found by the fallback only when the scan actually returned text.
            partNumberFromScan = hardware.Length > 0;
        }
        var vin = Empty(TextAt(210, 17));
        var donorVin = Empty(TextAt(228, 17));

        // A donor VIN that just repeats the VIN is dropped.
        if (donorVin != null && string.Equals(donorVin, vin, StringComparison.Ordinal))
        {
            donorVin = null;
        }

        // Immo variant: EEPROM CHK check-sum bytes 252-267 → the sum of 2 × (65535 − chkᵢ),
        // little-endian word i, over the even offsets.
        int? immoVariant = null;
        var chk = dump.Slice(252, 16);
        if (chk != null)
        {
            immoVariant = 0;
            for (var i = 0; i < 16; i += 2)
            {
                // Each little-endian word adds twice its complement to 65535; an all-0xFF block
                // gives 0, and a word 0xFFFE adds 2.
                var chkWord = chk[i] | (chk[i + 1] << 8);
                immoVariant += (65535 - chkWord) * 2;
            }
        }

        var coding = ReadCoding(dump);
        var codingText = coding == null ||
                           coding.ExtraOptions is not { } extraOptions ||
                           coding.CountryVariant is not { } countryVariant ||
                           coding.ServiceInterval is not { } serviceInterval ||
                           coding.ImpulseSelector is not { } impulseSelector
            ? ""
            : extraOptions.ToString("D2", System.Globalization.CultureInfo.InvariantCulture) + countryVariant + serviceInterval + impulseSelector;

        return new ClusterDumpIdent(
            hardware,
            partNumberFromScan,
            vin,
            donorVin,
            immoVariant,
            codingText,
            dump.Byte(327),
            dump.Le16(352),
            dump.Le16(354) * 100);
    }

    /// <summary>Treat an all-'X' string as blank.</summary>
    private static string? Empty(string? text) =>
        text == null || text.All(c => c == 'X') ? null : text;
}

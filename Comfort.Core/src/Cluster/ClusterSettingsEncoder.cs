/*
 * Turns each ClusterView setting change into a list of ClusterWriteSet, where each set is a
 * labelled group of offset-and-bytes blocks. Methods that depend on current EEPROM contents take a
 * ClusterDumpReader and use its bytes, slices, layout and capability checks. They return the
 * shared empty None list when the dump is absent, a needed byte cannot be read, or the layout
 * rules out the setting. Single flag bits are changed through WithBit, which keeps the other bits
 * of the current byte. Whole-byte and multi-byte values are built directly.
 */
namespace Comfort.Core.Cluster;

/// <summary>
/// Pure byte encoders for every ClusterView setting — no I/O, no policy. Given the currently known
/// block contents plus the new value, each method returns the <b>exact</b> bytes to write
/// for that setting, including checksums and version-dependent variants.
/// They return an empty list when a required block was not retrieved (or the pick is
/// invalid).
/// </summary>
public static class ClusterSettingsEncoder
{
    /// <summary>
    /// Shared empty result. Callers should read an empty list as meaning nothing is to be written.
    /// </summary>
    static readonly IReadOnlyList<ClusterWriteSet> None = [];

    /// <summary>
    /// Wraps all given blocks into one set under a translation key and a fallback label, so they
    /// are applied together as one change.
    /// </summary>
    static IReadOnlyList<ClusterWriteSet> One(string key, string fallback, params ClusterWriteBlock[] blocks)
        => [new ClusterWriteSet(key, fallback, blocks)];

    static ClusterWriteBlock Block(int offset, params byte[] bytes)
        => new(offset, bytes);

    /// <summary>
    /// Reads the current byte and sets or clears only the mask bits, or returns null when the dump
    /// lacks that byte. Example: b = 0x12 with mask 0x08 gives 0x1A when set and stays 0x12 when
    /// cleared.
    /// </summary>
    static byte? WithBit(ClusterDumpReader d, int address, byte mask, bool set)
        => d.Byte(address) is { } b ? (byte)(set ? b | mask : b & ~mask) : null;

    // ---- warning sounds: the chime/beep pair as one change ----

    public static IReadOnlyList<ClusterWriteSet> WarningSounds(ClusterDumpReader? dump, bool speedWarning, bool forgottenLight,
        double volumeBeepPercent, int frequencyBeep, double volumeChimePercent, int frequencyChime)
    {
        if (dump is not { } d) return None;
        var w485 = WithBit(d, 485, 0x08, speedWarning);
        // The byte is read through the ForgottenLight address role and written back through a
        // block with the same role, so the read and the write resolve the same way.
        var w501 = d.Byte(495, ClusterAddressRole.ForgottenLight) is { } f
            ? (byte)(forgottenLight ? f | 0x01 : f & ~0x01) : (byte?)null;
        // Only the two flag bytes need their current contents. The volume and frequency bytes are
        // rebuilt from the inputs, and each frequency is clamped so the byte cast cannot wrap (300
        // becomes 255).
        if (w485 is not { } b485 || w501 is not { } b501) return None; // mask-only block missing
        return One("cluster.warningsounds.title_short", "Warning sounds",
            Block(485, b485), new ClusterWriteBlock(495, [b501], ClusterAddressRole.ForgottenLight),
            Block(468, ClusterEepromMap.PercentToRaw(volumeBeepPercent)),
            Block(466, (byte)Math.Clamp(frequencyBeep, 0, 255)),
            Block(469, ClusterEepromMap.PercentToRaw(volumeChimePercent)),
            Block(467, (byte)Math.Clamp(frequencyChime, 0, 255)));
    }

    // ---- illumination brightness: three two-byte blocks ----

    public static IReadOnlyList<ClusterWriteSet> IlluminationBrightness(ClusterDumpReader? dump, int needles, int scales, int displays)
    {
        if (dump is not { } d) return None;
        var blocks = new List<ClusterWriteBlock>();
        // Each pair of bytes is re-encoded from the target level and that byte's current value, in
        // the order needles 972, scales 980, displays 964.
        foreach (var (off, target) in new[] { (972, needles), (980, scales), (964, displays) })
        {
            var raw = d.Slice(off, 2);
            // A single missing slice cancels all three blocks, so brightness is never written in
            // part.
            if (raw == null) return None;
            blocks.Add(Block(off, ClusterEepromMap.EncodeBrightness(target, raw[0]), ClusterEepromMap.EncodeBrightness(target, raw[1])));
        }
        return One("cluster.patches.modifications.illumination_brightness",
            "Illumination brightness", blocks.ToArray());
    }

    public static IReadOnlyList<ClusterWriteSet> IlluminationTest(byte newByte)
        => One("cluster.patches.modifications.illumination_ignition",
            "Illumination setting with ignition on", Block(493, newByte));

    public static IReadOnlyList<ClusterWriteSet> MdaBrightness(ClusterDumpReader? dump, bool active, int percent)
    {
        // A missing byte 926, or a value of 0xFF there, means no setting can be made.
        if (dump is not { } d || d.Byte(926) is null or 255) return None;
        // The percentage drops to 0 when the setting is inactive or the percent is not positive.
        // Example: active with 0 percent writes the off state 0x33 at 927.
        int pct = active && percent > 0 ? percent : 0;
        byte state = pct > 0 ? (byte)0xE6 : (byte)0x33;
        // Byte 926 uses 0x31/0x33 on clusters with full FIS and 0x21/0x22 on others; the first
        // value of each pair applies when the percentage is above zero.
        var blocks = new List<ClusterWriteBlock>
        {
            Block(926, ClusterCapabilities.HasFullFis(d) ? (pct > 0 ? (byte)0x31 : (byte)0x33) : (pct > 0 ? (byte)0x21 : (byte)0x22)),
            Block(927, state),
            Block(928, ClusterEepromMap.EncodeMdaBrightnessPercent(pct)),
        };
        return One("cluster.patches.modifications.mfd_settings", "MFD settings", [.. blocks]);
    }

    public static IReadOnlyList<ClusterWriteSet> Features(ClusterDumpReader? dump,
        bool distanceToEmpty, bool welcomeMessage, bool fuelStandstill)
    {
        if (dump is not { } d) return None;
        var blocks = new List<ClusterWriteBlock>();
        // An unknown layout is treated as supporting every option. Bit 0x20 of 1046 is written
        // only for MFA clusters.
        if (d.Layout is null || ClusterCapabilities.HasMfa(d))
        {
            if (WithBit(d, 1046, 0x20, distanceToEmpty) is not { } b0) return None;
            blocks.Add(Block(1046, b0));
        }
        // The fuel-at-standstill flag is stored inverted: true clears bit 0x04. Its byte is
        // checked before the welcome block is added, but it is added last, so blocks run 1046,
        // 1047, 1070.
        if (WithBit(d, 1070, 0x04, !fuelStandstill) is not { } b2) return None;
        // The welcome message replaces the whole byte with either 0x6B or 0x02.
        if (d.Layout is null || ClusterCapabilities.HasFullFis(d))
            blocks.Add(Block(1047, welcomeMessage ? (byte)0x6B : (byte)0x02));
        blocks.Add(Block(1070, b2));
        return One("cluster.patches.modifications.mfd_settings", "MFD settings", [.. blocks]);
    }

    public static IReadOnlyList<ClusterWriteSet> FrostWarning(ClusterDumpReader? dump, bool active, int tempC)
    {
        if (dump is not { } d) return None;
        byte? frostMode = d.Byte(501);
        // Only these four mode values count as a supported frost setting. Turning it off resets
        // the mode to 0x01 without looking at the temperature.
        if (frostMode is not (0x01 or 0x11 or 0x41 or 0x81)) return None;
        if (!active)
            return One("cluster.mfdsettings.frost_warning", "Frost warning", Block(501, 0x01));
        // The temperature must be between 0 and 9 °C.
        if (tempC is < 0 or > 9) return None;
        if (frostMode == 0x01)
        {
            if (d.Byte(291) is not { } b291 || d.Byte(926) is not { } b926) return None;
            // When the mode is 0x01, an active mode is chosen: 0x81 if byte 291 is 0x34, otherwise
            // 0x11 if byte 926 is 0xFF, otherwise 0x41. A mode that is already active is kept.
            frostMode = b291 == 0x34 ? (byte)0x81 : (byte)(b926 == 0xFF ? 0x11 : 0x41);
        }
        return One("cluster.mfdsettings.frost_warning", "Frost warning",
            Block(501, frostMode.Value),
            new ClusterWriteBlock(512, ClusterEepromMap.EncodeFrostWarningTemp(tempC)));
    }

    /// <summary>
    /// Distance is stored in whole thousands of km (truncated), and days as a little-endian 16-bit
    /// value. Example: 15000 km and 365 days give 15, 0x6D, 0x01.
    /// </summary>
    public static IReadOnlyList<ClusterWriteSet> ServiceIntervalMode(int distanceKm, int days)
        => One("cluster.serviceinterval.apply_label", "Service interval mode",
            Block(363, (byte)(distanceKm / 1000), (byte)(days & 0xFF), (byte)((days >> 8) & 0xFF)));

    /// <summary>
    /// Returns two separate sets under the same key: the minimum at 361 and the maximum plus days
    /// at 363.
    /// </summary>
    public static IReadOnlyList<ClusterWriteSet> ServiceIntervalIndividual(int minKm, int maxKm, int days) =>
    [
        new("cluster.serviceinterval.apply_label", "Service interval mode", Block(361, (byte)(minKm / 1000))),
        new("cluster.serviceinterval.apply_label", "Service interval mode",
            Block(363, (byte)(maxKm / 1000), (byte)(days & 0xFF), (byte)((days >> 8) & 0xFF))),
    ];

    // trip byte is exactly round(w*2/3), NOT a separate UI input
    public static IReadOnlyList<ClusterWriteSet> ServiceWarning(int warningKm)
    {
        // Example: 1000 km gives w = 10, and the second byte is round(6.67) = 7.
        byte w = (byte)(warningKm / 100);
        return One("cluster.serviceinterval.warning_label", "Service warning threshold",
            Block(366, w, (byte)Math.Round(w * 2.0 / 3.0)));
    }

    // rpm[4] rounded, steps[4] 16-bit — one 16B block at 0x240
    public static IReadOnlyList<ClusterWriteSet> RpmCurve(double[] rpm, int[] steps)
    {
        // Bytes 0–7 hold four little-endian rpm values and bytes 8–15 hold four step values. Each
        // array needs at least four entries. Example: 1000.4 rpm rounds to 1000, written as E8 03.
        var raw = new byte[16];
        for (int i = 0; i < 4; i++)
        {
            int r = (int)Math.Round(rpm[i]);
            raw[i * 2] = (byte)(r & 0xFF);
            raw[i * 2 + 1] = (byte)((r >> 8) & 0xFF);
            raw[8 + i * 2] = (byte)(steps[i] & 0xFF);
            raw[8 + i * 2 + 1] = (byte)((steps[i] >> 8) & 0xFF);
        }
        return One("cluster.rpmcurve.chart_title", "Rotational Speed Characteristic curve",
            new ClusterWriteBlock(576, raw));
    }

    public static IReadOnlyList<ClusterWriteSet> CoolantSettings(int fromC, int toC, bool isLinear)
    {
        // Temperatures are stored in eighths of a degree: 90 °C becomes 720, written as D0 02.
        // Linear mode writes 0x1D2 followed by 0x41C; original mode writes 0x300 twice.
        int from = fromC * 8, to = toC * 8;
        int modeValue = isLinear ? 0x1D2 : 0x300;
        int modeDefault = isLinear ? 0x41C : 0x300;
        return
        [
            new("cluster.coolantcurve.range_label", "Coolant 90°C display range", Block(728,
                (byte)(from & 0xFF), (byte)((from >> 8) & 0xFF), (byte)(to & 0xFF), (byte)((to >> 8) & 0xFF))),
            new("cluster.coolantcurve.mode_label", "Coolant Original/Linear mode", Block(740,
                (byte)(modeValue & 0xFF), (byte)((modeValue >> 8) & 0xFF), (byte)(modeDefault & 0xFF), (byte)((modeDefault >> 8) & 0xFF))),
        ];
    }

    public static IReadOnlyList<ClusterWriteSet> FuelShift(double shiftLiters)
        => One("cluster.fuelcurve.shift_label", "Fuel gauge curve parallel shift",
            Block(326, ClusterDumpValues.EncodeFuelShiftLiters(shiftLiters)));

    // l = clamp(round(warningLiters*8), 0, 239); writes [l, l+0x10, l, l+0x10]
    public static IReadOnlyList<ClusterWriteSet> FuelWarning(double warningLiters)
    {
        // Clamping to 29 litres first caps l at 232. Example: 10 litres gives l = 80 and high =
        // 96, written as [80, 96, 80, 96].
        warningLiters = Math.Clamp(warningLiters, 0, 29);
        int l = Math.Clamp((int)Math.Round(warningLiters * 8), 0, 239);
        int high = l + 0x10;
        return One("cluster.fuelcurve.warning_label", "Fuel refuel warning threshold",
            Block(508, (byte)l, (byte)high, (byte)l, (byte)high));
    }

    public static IReadOnlyList<ClusterWriteSet> SpeedCurve(ClusterDumpReader? dump, double[] speed, int[] steps)
    {
        if (dump is not { } d) return None;
        var curve = ClusterDumpValues.EncodeSpeedCurve(speed, steps);
        // The checksum for the new curve is worked out against the dump. Without it nothing is
        // written; with it the curve and checksum go out as two sets.
        if (ClusterDumpValues.SpeedCurveChecksum(d, curve) is not { } ck) return None;
        return
        [
            new("cluster.speedcurve.apply_label", "Speed characteristic curve", new ClusterWriteBlock(544, curve)),
            new("cluster.speedcurve.checksum_label", "Speed curve checksum", Block(334, ck)),
        ];
    }

    public static IReadOnlyList<ClusterWriteSet> VehicleIcon(string? detectedRomId, byte newByte)
    {
        // The icon address comes from the ROM id table; an unknown id yields nothing.
        if (ClusterVersionTable.VehicleIconOffset(detectedRomId) is not { } a) return None;
        return One("cluster.patches.modifications.vehicle_icon", "Vehicle body icon (FIS)", Block(a, newByte));
    }

    public static IReadOnlyList<ClusterWriteSet> VehicleIconForLayout(ClusterDumpReader? dump, byte newByte, string? romId = null)
    {
        if (dump is not { } d) return None;
        // Byte 503 is written only when the layout is known and not Immo2, the cluster has full
        // FIS, and the table offset for this ROM id equals the layout's address for 503.
        if (d.Layout?.IsImmo2 == false && ClusterCapabilities.HasFullFis(d)
            && ClusterVersionTable.VehicleIconOffset(romId) is { } icon && icon == d.Layout.Address(503, 1))
            return One("cluster.patches.modifications.vehicle_icon", "Vehicle body icon (FIS)", Block(503, newByte));
        return None;
    }

    /// <summary>
    /// Writes nine bytes from 352: eight zeros followed by 0xFF.
    /// </summary>
    public static IReadOnlyList<ClusterWriteSet> ServiceReset()
        => One("cluster.patches.service.reset_label", "Service reset",
            Block(352, 0, 0, 0, 0, 0, 0, 0, 0, 0xFF));

    public static IReadOnlyList<ClusterWriteSet> GlowPlug(ClusterDumpReader? dump, bool active)
    {
        if (dump is not { } d) return None;
        return WithBit(d, 490, 0x80, active) is { } b ? One("cluster.patches.modifications.glow_plug", "glow plug light", Block(490, b)) : None;
    }

    public static IReadOnlyList<ClusterWriteSet> SpeedSignal(ClusterDumpReader? dump, bool active)
    {
        if (dump is not { } d) return None;
        // An unknown layout is allowed. A known layout must be the Vwk501 instance on the A4
        // platform.
        if (d.Layout is not null && (!ReferenceEquals(d.Layout, ClusterEepromLayout.Vwk501)
                                     || ClusterCodingProfile.Platform(d) != "A4")) return None;
        return WithBit(d, 101, 0x01, active) is { } b ? One("cluster.patches.modifications.speed_signal", "Speed signal", Block(101, b)) : None;
    }

    public static IReadOnlyList<ClusterWriteSet> AutoTransmission(ClusterDumpReader? dump, bool gearDisplay, bool brakePedal)
    {
        if (dump is not { } d) return None;
        var blocks = new List<ClusterWriteBlock>();
        if (d.Layout is null || ClusterCapabilities.HasMfa(d))
        {
            if (WithBit(d, 372, 0x02, gearDisplay) is not { } b1) return None;
            blocks.Add(Block(372, b1));
        }
        if (d.Layout is null || ClusterCapabilities.HasFullFis(d))
        {
            if (WithBit(d, 1070, 0x40, brakePedal) is not { } b2) return None;
            blocks.Add(Block(1070, b2));
        }
        // If neither capability applies, no set is returned rather than an empty one.
        return blocks.Count > 0 ? One("cluster.patches.modifications.auto_transmission", "Automatic transmission", [.. blocks]) : None;
    }

    public static IReadOnlyList<ClusterWriteSet> SignalInputs(ClusterDumpReader? dump,
        bool outsideTemp, bool navi, bool doorStatus)
    {
        if (dump is not { } d) return None;
        // W8 outside-temp polarity is backwards
        var w495 = WithBit(d, 495, 0x08, ClusterCodingProfile.Platform(d) == "W8" ? !outsideTemp : outsideTemp);
        // The door-status byte 375 is replaced whole (0x3E or 0x00), while the outside-temperature
        // and navigation inputs change only their bits.
        var w379 = WithBit(d, 379, 0x04, navi);
        if (w495 is not { } b495 || w379 is not { } b379) return None;
        return One("cluster.patches.modifications.signal_inputs", "Signal inputs",
            Block(495, b495), Block(379, b379), Block(375, doorStatus ? (byte)0x3E : (byte)0x00));
    }

    public static IReadOnlyList<ClusterWriteSet> ExtraOptions(byte newByte)
        => One("cluster.coding.extra_options", "Extra options", Block(324, newByte));

    // write ONLY the bits of this profile's mask
    public static IReadOnlyList<ClusterWriteSet> ExtraOptionsForProfile(ClusterDumpReader? dump, byte newByte)
    {
        if (dump is not { } d || d.Byte(324) is not { } b) return None;
        byte mask = ClusterCodingProfile.ExtraOptionsMask(d);
        // Bits outside the mask keep their current values. Example: current 0xF0, mask 0x0F and
        // new 0x35 give 0xF5.
        return ExtraOptions((byte)((b & ~mask) | ((newByte & mask) & 0xFF)));
    }

    public static IReadOnlyList<ClusterWriteSet> CountryVariant(byte newByte)
        => One("cluster.coding.country_variant", "Country variant", Block(323, newByte));

    public static IReadOnlyList<ClusterWriteSet> ServiceIntervalByte(byte newByte)
        => One("cluster.coding.service_interval", "Service interval", Block(322, newByte));

    public static IReadOnlyList<ClusterWriteSet> ImpulsePreset(ClusterDumpReader? dump, byte selector)
    {
        if (dump is not { } d) return None;

        // The A4 path applies to an unknown layout or to Vwk501 on A4, and then byte 101 must be
        // readable.
        bool a4Kdf = d.Layout is null || (ReferenceEquals(d.Layout, ClusterEepromLayout.Vwk501) && ClusterCodingProfile.Platform(d) == "A4");
        if (a4Kdf && d.Byte(101) is null) return None;

        // The selector must match one of the profile's impulse presets, or nothing is written.
        if (ClusterCodingProfile.Impulses(d).FirstOrDefault(p => p.Selector == selector) is not { } hit) return None;
        // The selector is placed in both nibbles: 3 becomes 0x33.
        byte doubledSelector = (byte)((selector << 4) | selector);

        // With an ABS speed signal, only 318 and 319 are written and the calibration block is left
        // alone.
        if (a4Kdf && ClusterDumpValues.IsAbsSpeedSignal(d))
            return One("cluster.coding.impulse", "Distance Impulse Number",
                Block(318, doubledSelector),
                Block(319, hit.Selector));
        // A preset without an impulse count writes only the selector at 321.
        if (hit.Impulses is not { } impulses)
            return One("cluster.coding.impulse", "Distance Impulse Number",
                Block(321, selector));

        // The calibration block keeps byte 1 and puts the impulse count, little-endian, in bytes
        // 2–3. Byte 0 is recomputed from the old byte 0 and the old and new bytes 2–3.
        byte[]? b334 = d.Slice(334, 4);
        if (b334 == null) return None;
        byte[] cal =
        [
            b334[0], b334[1],
            (byte)(impulses & 0xFF), (byte)((impulses >> 8) & 0xFF),
        ];
        cal[1] = b334[1];
        cal[0] = ClusterDumpValues.AdjustCalibrationChecksum(b334[0], b334[2..4], cal.AsSpan(2));

        // Clusters outside the A4 path write 321 plus the calibration. The A4 path writes the
        // doubled selector at 320, then 321 and the calibration.
        if (!a4Kdf)
            return One("cluster.coding.impulse", "Distance Impulse Number",
                Block(321, selector),
                new ClusterWriteBlock(334, cal));
        return One("cluster.coding.impulse", "Distance Impulse Number",
            Block(320, doubledSelector),
            Block(321, hit.Selector),
            new ClusterWriteBlock(334, cal));
    }
}

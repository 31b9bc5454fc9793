using Comfort.Core.Cluster;
using System;
using System.Linq;

namespace Comfort.Core.Patches;

/// <summary>
/// Состояние патчей из каталога по дампу EEPROM, подписи для оператора и подготовка байтов записи.
/// </summary>
public static class ClusterPatchStatusReader
{
    /// <summary>
    /// Состояние патча по дампу: Unknown без проверенного определения или нужных данных; с маской
    /// сравниваются только биты маски; иначе Active при совпадении с байтами патча, Incompatible
    /// при расхождении с ожидаемыми старыми байтами, в остальных случаях NotActive.
    /// </summary>
    public static PatchActiveStatus Get(ClusterPatchDefinition def, ClusterDumpReader? dump)
    {
        if (!def.IsVerified || dump is not ClusterDumpReader memory)
        {
            return PatchActiveStatus.Unknown;
        }
        // The length comes from the patch bytes, so the slice covers exactly the region the patch
        // writes.
        byte[]? current = memory.Slice(def.DefaultOffset, def.Bytes.Length);
        if (current is null)
        {
            return PatchActiveStatus.Unknown;
        }
        // A mask only applies to a one-byte slice; for longer slices the full comparison below is
        // used.
        if (def.BitMask is byte m && current.Length == 1)
        {
            // Only the bits in the mask are compared, so other settings sharing the byte do not
            // affect the status.
            if ((current[0] & m) != (def.Bytes[0] & m))
            {
                return PatchActiveStatus.NotActive;
            }
            return PatchActiveStatus.Active;
        }
        if (current.SequenceEqual(def.Bytes))
        {
            return PatchActiveStatus.Active;
        }
        // Without expected old bytes, any non-matching content counts as NotActive, never
        // Incompatible.
        if (def.ExpectedOldBytes is not null && !current.SequenceEqual(def.ExpectedOldBytes))
        {
            return PatchActiveStatus.Incompatible;
        }
        return PatchActiveStatus.NotActive;
    }

    /// <summary>True для видов патча с тестовым прохождением стрелок.</summary>
    public static bool IsSweepKind(ClusterPatchKind kind)
    {
        return kind == ClusterPatchKind.NeedleSweep
            || kind == ClusterPatchKind.LedStaging
            || kind == ClusterPatchKind.LedFullSweep
            || kind == ClusterPatchKind.NeedleSweepOff;
    }

    /// <summary>
    /// Labels are keyed by kind; unlisted kinds show their enum name untranslated.
    /// </summary>
    public static string KindLabel(ClusterPatchKind kind, Func<string, string, string> l)
    {
        switch (kind)
        {
            case ClusterPatchKind.NeedleSweep:
                return l("cluster.patches.kind.needlesweep", "Needle sweep test (startup animation)");
            case ClusterPatchKind.LedStaging:
                return l("cluster.patches.kind.ledstaging", "LED Staging (needles + LEDs, no fuel/temperature)");
            case ClusterPatchKind.LedFullSweep:
                return l("cluster.patches.kind.fullsweep", "LED FullSweep (needles + fuel + temperature)");
            case ClusterPatchKind.NeedleSweepOff:
                return l("cluster.patches.kind.sweepoff", "Needle sweep test off");
            case ClusterPatchKind.CruiseControlLed:
                return l("cluster.patches.kind.cruisecontrolled", "Cruise control LED (lights only when SET)");
            case ClusterPatchKind.WelcomeMessage:
                return l("cluster.patches.kind.welcomemsg", "Welcome message on startup");
            default:
                return kind.ToString();
        }
    }

    /// <summary>
    /// Every status not listed, including Unknown, gets the prompt to connect or open a dump.
    /// </summary>
    public static string StatusTag(PatchActiveStatus status, Func<string, string, string> l)
    {
        switch (status)
        {
            case PatchActiveStatus.Active:
                return l("cluster.patches.status_active", "ACTIVE");
            case PatchActiveStatus.NotActive:
                return l("cluster.patches.status_inactive", "not active");
            case PatchActiveStatus.Incompatible:
                return l("cluster.patches.status_incompatible", "UNEXPECTED VALUE - may not fit this cluster");
            default:
                return l("cluster.patches.status_unknown_tag", "unknown - connect or open a dump");
        }
    }

    /// <summary>
    /// Расхождение текущего содержимого по адресу с ожидаемыми старыми байтами из каталога. null,
    /// если сравнивать не с чем, настройка побитовая или найдены новые байты, ожидаемые старые
    /// либо байты самого патча.
    /// </summary>
    public static ClusterPatchMismatch? FindMismatch(ClusterPatchDefinition? def, ClusterDumpReader? dump, int offset, byte[] newBytes)
    {
        // Without expected old bytes there is nothing to compare against, so no mismatch is
        // reported.
        if (def?.ExpectedOldBytes is null || dump is not ClusterDumpReader memory)
        {
            return null;
        }
        byte[]? found = memory.Slice(offset, newBytes.Length);
        if (found is null)
        {
            return null;
        }
        // Bit-level settings are skipped because other bits in the same byte may legitimately
        // differ.
        if (def.BitMask is not null && found.Length == 1)
        {
            return null;
        }
        // Already-written or already-patched content is not reported as a mismatch.
        if (found.SequenceEqual(newBytes)
            || found.SequenceEqual(def.ExpectedOldBytes)
            || (def.Bytes is { } bytes && found.SequenceEqual(bytes)))
        {
            return null;
        }
        return new ClusterPatchMismatch(def.ExpectedOldBytes, found);
    }

    /// <summary>
    /// Байты записи настройки: для побитовой биты маски берутся из запрошенного значения, остальные
    /// - из текущего дампа, так что другие настройки в том же байте не затрагиваются. Без маски
    /// запрошенные байты возвращаются как есть.
    /// </summary>
    public static byte[] PrepareBytes(ClusterPatchDefinition? def, ClusterDumpReader? dump, int offset, byte[] requested)
    {
        if (def?.BitMask is not byte mask)
        {
            return requested;
        }
        // The current byte is read at this offset, so merging bits at any other address would mix
        // up settings.
        if (offset != def.DefaultOffset || requested.Length != 1)
        {
            throw new ArgumentException("Побитовая настройка должна содержать один байт по адресу из каталога.");
        }
        // Without the current byte, the bits outside the mask cannot be kept, so writing is
        // refused.
        if (dump?.Byte(offset) is not byte cur)
        {
            throw new InvalidOperationException("Сначала прочитайте блок EEPROM с этой настройкой.");
        }
        // With current 0b1010_0000, mask 0b0000_0011 and requested 0b0000_0001, the result is
        // 0b1010_0001.
        return new[] { (byte)((cur & ~mask) | (requested[0] & mask)) };
    }
}

namespace Comfort.Core.Cluster;

/// <summary>Encode/decode pairs of the cluster EEPROM values.</summary>
public static class ClusterEepromMap
{
    public static double RawToPercent(byte raw) => throw new NotImplementedException();
    public static byte PercentToRaw(double percent) => throw new NotImplementedException();
    public static int? DecodeFrostWarningTemp(byte low, byte high) => throw new NotImplementedException();
    public static byte[] EncodeFrostWarningTemp(int tempC) => throw new NotImplementedException();
    public static int DecodeMdaBrightnessPercent(byte raw) => throw new NotImplementedException();
    public static byte EncodeMdaBrightnessPercent(int percent) => throw new NotImplementedException();
    public static int DecodeBrightness(byte raw) => throw new NotImplementedException();
    public static byte EncodeBrightness(int target, byte currentRaw) => throw new NotImplementedException();
    public static bool LooksLikePartNumber(string text) => throw new NotImplementedException();
    public static string? FindPartNumberFallback(byte[] bytes) => throw new NotImplementedException();
}

public static class ClusterCapabilities
{
    public static bool HasMfa(ClusterDumpReader dump) => throw new NotImplementedException();
    public static bool HasFullFis(ClusterDumpReader dump) => throw new NotImplementedException();
}

public static class ClusterVersionTable
{
    public static int? VehicleIconOffset(string? romId) => throw new NotImplementedException();
}

public static class ClusterEepromWriter
{
    public static void ApplyToCachedBuffer(byte[]? buffer, int bufferStart, int writeStart, byte[] newBytes)
        => throw new NotImplementedException();
}

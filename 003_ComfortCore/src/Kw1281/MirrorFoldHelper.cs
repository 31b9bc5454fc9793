namespace Comfort.Core.Kw1281;

/// <summary>One door's mirror-fold bytes and the value that switches folding on.</summary>
public sealed record MirrorFoldProfile(string SideKey, IReadOnlyList<int> Addresses, byte TargetValue);

/// <summary>What a read of a profile's bytes found.</summary>
public sealed record MirrorFoldStatus(bool IsActive, bool IsPartial, string ValuesSummary,
    IReadOnlyList<KeyValuePair<int, byte>> Values);

/// <summary>Mirror-fold detection and activation constants, in the manner of WindowCloserHelper.</summary>
public static class MirrorFoldHelper
{
    public static bool IsSupportedFamily(string family) => throw new NotImplementedException();

    public static IReadOnlyList<MirrorFoldProfile> GetProfiles(string family, bool ignoreCompatibility = false)
        => throw new NotImplementedException();

    public static IReadOnlyList<int> GetKnownAddresses(string family) => throw new NotImplementedException();

    public static (int Start, int Length) GetReadSpan(MirrorFoldProfile profile) => throw new NotImplementedException();

    public static MirrorFoldStatus Evaluate(MirrorFoldProfile profile, int start, byte[] bytes)
        => throw new NotImplementedException();
}

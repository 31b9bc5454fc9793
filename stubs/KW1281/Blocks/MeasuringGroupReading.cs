// Stand-in for the outside KW1281 library (BitFab.KW1281Test): only the members the project calls.
namespace BitFab.KW1281Test.Blocks;

/// <summary>One measuring group: up to four values, or one whole-row text.</summary>
public sealed class MeasuringGroupReading
{
    public bool IsWholeRow { get; init; }
    public IReadOnlyList<MeasuringValue> Values { get; init; } = [];
    public string Text { get; init; } = "";

    /// <summary>The simulated module answers in one language, so <paramref name="lang"/> changes nothing.</summary>
    public string Format(string lang)
        => IsWholeRow ? Text : string.Join(" | ", Values.Select(v => v.Format(lang)));
}

public sealed class MeasuringValue(string text)
{
    public string Format(string lang) => text;
}

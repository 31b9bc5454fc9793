// Stand-in for the outside KW1281 library (BitFab.KW1281Test): only the members the project calls.
namespace BitFab.KW1281Test.Blocks;

public sealed class MeasuringGroupReading
{
    public bool IsWholeRow { get; init; }
    public IReadOnlyList<MeasuringValue> Values { get; init; } = [];
    public string Format(string lang) => throw new NotImplementedException();
}

public sealed class MeasuringValue
{
    public string Format(string lang) => throw new NotImplementedException();
}

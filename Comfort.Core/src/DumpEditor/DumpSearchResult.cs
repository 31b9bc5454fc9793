namespace Comfort.Core.DumpEditor;

/// <summary>
/// Dump-editor search outcome: <c>-1</c> = no match in either direction,
/// <c>Wrapped</c> = no match after the caret, but at/before it (UI beep signal).
/// </summary>
public readonly record struct DumpSearchResult(int Index, bool Wrapped)
{
    /// <summary>
    /// Any negative index means not found, not only -1.
    /// </summary>
    public bool Found => Index >= 0;
}

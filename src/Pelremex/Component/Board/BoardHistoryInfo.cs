namespace Pelremex.Entities.Basic.UI.Board;

/// <summary>
/// The state of a board's undo history.
/// </summary>
public sealed class BoardHistoryInfo
{
    public bool CanUndo { get; init; }
    public bool CanRedo { get; init; }
    public int CurrentIndex { get; init; }
    public int TotalStates { get; init; }
}

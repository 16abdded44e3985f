namespace Pelremex.Entities.Basic.UI.Board;

/// <summary>
/// Which ends of a relation carry an arrow head.
/// </summary>
public enum RelationArrow
{
    None,
    End,
    Start,
    Both
}

namespace Pelremex.Entities.Basic.UI.Board;

/// <summary>
/// Where a free relation end sits: Axis at the box centre, Side where the line meets the border.
/// </summary>
public enum RelationAnchor
{
    Axis,
    Side
}

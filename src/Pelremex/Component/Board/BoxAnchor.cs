namespace Pelremex.Entities.Basic.UI.Board;

/// <summary>
/// A relation end fixed on its box, at fractions 0–1 of the box's width and height.
/// </summary>
public sealed record BoxAnchor(float X, float Y);

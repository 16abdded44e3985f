namespace Pelremex.Entities.Basic.UI.Board;

/// <summary>
/// A straight line between two points in board units.
/// </summary>
public class Line
{
    public string? Id { get; set; }
    public float X1 { get; set; }
    public float Y1 { get; set; }
    public float X2 { get; set; }
    public float Y2 { get; set; }
}

/*
 * Shares X and Y coordinates with boxes and vertices; both start at zero.
 */
namespace Pelremex.Entities.Basic.UI.Board;

public class Position
{
    public float X { get; set; }
    public float Y { get; set; }
}

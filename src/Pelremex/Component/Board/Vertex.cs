/*
 * A positioned point with its own GUID-based id and an integer order that is zero by default.
 */
namespace Pelremex.Entities.Basic.UI.Board;

public class Vertex : Position
{
    public string Id { get; set; } = $"a-vertex-{Guid.NewGuid()}";
    public int Order { get; set; }
}

using System.ComponentModel.DataAnnotations.Schema;

namespace Pelremex.Component.Board;

public class RelationSettings
{
    public string? BoxIdA { get; set; }
    public string? BoxIdB { get; set; }
    /// <summary>
    /// NotMapped keeps the bend points out of entity mapping; they are joined by Order, not list
    /// position.
    /// </summary>
    [NotMapped] public List<Vertex> Vertices { get; set; } = new();
}

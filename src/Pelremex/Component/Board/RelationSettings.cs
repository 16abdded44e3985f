/*
 * Describes a relation between two boxes named by id, with optional anchors, arrow, label and bend
 * vertices.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelremex.Entities.Basic.UI.Board;

public class RelationSettings
{
    public string? BoxIdA { get; set; }
    public string? BoxIdB { get; set; }
    /// <summary>
    /// NotMapped excludes the vertex list from database mapping by tools that read these
    /// attributes.
    /// </summary>
    [NotMapped] public List<Vertex> Vertices { get; set; } = new();
    public BoxAnchor? AnchorA { get; set; }
    public BoxAnchor? AnchorB { get; set; }
    /// <summary>
    /// Null takes the board's RelationArrow.
    /// </summary>
    public RelationArrow? Arrow { get; set; }
    public string? Label { get; set; }
}

/*
 * Draws two SVG circles, one at each end of a relation line, inside a group tagged with the
 * relation key. RelationGeometry supplies the positions: Points builds the route from the relation
 * and its two boxes, and Handles picks where each end's handle sits. These positions are in board
 * units, which Handle multiplies by Scale. ShouldRender hashes the box frames, anchors, vertices,
 * mode, arrow, Scale, Hidden and Version, and allows a render only when that hash differs from the
 * last one.
 */
using Pelremex.Entities.Basic.UI.Board;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelremex.Component.Board;

// The draggable ends of a relation between two different boxes: one handle per end,
// marked as fixed when that end carries an anchor.
public class AnchorHandlesComponent : ComponentBase
{
    [Parameter, EditorRequired] public RelationSettings Relation { get; set; } = null!;
    [Parameter, EditorRequired] public BoxSettings BoxA { get; set; } = null!;
    [Parameter, EditorRequired] public BoxSettings BoxB { get; set; } = null!;
    [Parameter] public float Scale { get; set; } = 1;
    [Parameter] public string? Key { get; set; }
    [Parameter] public RelationAnchor Mode { get; set; }
    [Parameter] public RelationArrow Arrow { get; set; }
    [Parameter] public bool Hidden { get; set; }
    [Parameter] public int Version { get; set; }

    /// <summary>
    /// Hash from the last ShouldRender call that allowed a render; a matching hash means none of
    /// the hashed inputs changed.
    /// </summary>
    private int _renderedKey;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A relation from a box to itself gets no handles: the method returns before opening the
        // group, so nothing is emitted.
        if (BoxA.Id == BoxB.Id) return;

        var points = RelationGeometry.Points(Relation, BoxA, BoxB, Mode, Arrow);
        // Handles are derived from the same points the line is drawn through, so they stay on the
        // drawn route.
        var (handleA, handleB) = RelationGeometry.Handles(Relation, BoxA, BoxB, Mode, points);
        __builder.OpenElement(0, "g");
        __builder.AddAttribute(1, "class", "p-anchors " + (Hidden ? "p-item-board-opacity" : null));
        __builder.AddAttribute(2, "data-relation", Key);
        __builder.AddContent(3, Handle("a", BoxA.Id, handleA, Relation.AnchorA != null));
        __builder.AddMarkupContent(4, "\n        ");
        __builder.AddContent(5, Handle("b", BoxB.Id, handleB, Relation.AnchorB != null));
        __builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers 6 to 12 repeat in both fragments, which works because each fragment builds
    /// its own frames; the radius scales with the board, e.g. Scale 2 gives r 12.
    /// </summary>
    private RenderFragment Handle(string end, string boxId, (float X, float Y) point, bool isFixed) => __builder =>
    {
        var x = (point.X * Scale).N();
        var y = (point.Y * Scale).N();
        __builder.OpenElement(6, "circle");
        __builder.AddAttribute(7, "class", "p-anchor " + (isFixed ? "p-anchor-fixed" : null));
        __builder.AddAttribute(8, "data-anchor", end);
        __builder.AddAttribute(9, "data-box", boxId);
        __builder.AddAttribute(10, "cx", x);
        __builder.AddAttribute(11, "cy", y);
        __builder.AddAttribute(12, "r", (6 * Scale).N());
        __builder.CloseElement();
    };

    // Re-render only when the geometry these handles depend on has changed.
    protected override bool ShouldRender()
    {
        var hash = new HashCode();
        hash.Add(BoxA.X);
        hash.Add(BoxA.Y);
        hash.Add(BoxA.Width);
        hash.Add(BoxA.Height);
        hash.Add(BoxB.X);
        hash.Add(BoxB.Y);
        hash.Add(BoxB.Width);
        hash.Add(BoxB.Height);
        hash.Add(Scale);
        hash.Add(Hidden);
        hash.Add(Version);
        hash.Add(Mode);
        hash.Add(Arrow);
        hash.Add(Relation.AnchorA?.X);
        hash.Add(Relation.AnchorA?.Y);
        hash.Add(Relation.AnchorB?.X);
        hash.Add(Relation.AnchorB?.Y);
        if (Relation.Vertices != null)
            foreach (var vertex in Relation.Vertices)
            {
                hash.Add(vertex.X);
                hash.Add(vertex.Y);
                hash.Add(vertex.Order);
            }
        var key = hash.ToHashCode();
        if (key == _renderedKey) return false;
        _renderedKey = key;
        return true;
    }
}

/*
 * Places a relation's label at a point along its line and lets the Render template draw its
 * content. Position takes a self-loop path when both boxes have the same id. Otherwise it gets the
 * line's points and, for the Curved style only, the curve, then asks LabelPoint for the spot.
 * ShouldRender uses the same hash-and-compare as the line component and also hashes the label.
 */
namespace Pelremex.Component.Board;

using Pelremex.Entities.Basic.UI.Board;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

/// <summary>A relation's label, drawn mid-line as a DOM element so HTML content works too.</summary>
public partial class RelationLabelComponent<TRelation>
{
    /// <summary>
    /// Hash of the inputs at the last render that went ahead.
    /// </summary>
    private int _renderedKey;

    [Parameter, EditorRequired]
    public Relation<TRelation> Relation { get; set; }

    [Parameter, EditorRequired]
    public BoxSettings BoxA { get; set; }

    [Parameter, EditorRequired]
    public BoxSettings BoxB { get; set; }

    [Parameter]
    public string Key { get; set; }

    [Parameter]
    public float Scale { get; set; } = 1;

    [Parameter]
    public RelationAnchor Mode { get; set; }

    [Parameter]
    public RelationLineStyle LineStyle { get; set; }

    [Parameter]
    public RelationArrow Arrow { get; set; }

    [Parameter]
    public bool Hidden { get; set; }

    /// <summary>Bumped whenever a geometry input changes, since the vertices are mutable.</summary>
    [Parameter]
    public int Version { get; set; }

    [Parameter]
    public RenderFragment<Relation<TRelation>> Render { get; set; }

    [Parameter]
    public EventCallback<(string BoxA, string BoxB, Position Point)> OnShowRelationContextMenu { get; set; }

    #region Render

    private (float X, float Y) Position()
    {
        // Equal ids mean a self-loop, so only BoxA's geometry is used.
        if (BoxA.Id == BoxB.Id)
        {
            var loop = RelationGeometry.SelfLoop(BoxA);
            // The loop's two end points and the loop itself serve as the curve.
            return RelationGeometry.LabelPoint([loop.P0, loop.P1], [loop]);
        }

        var points = RelationGeometry.Points(Relation, BoxA, BoxB, Mode, Arrow);
        // Styles other than Curved pass null, so the label point comes from the points alone.
        return RelationGeometry.LabelPoint(points,
            LineStyle == RelationLineStyle.Curved ? RelationGeometry.Curve(points, BoxA, BoxB) : null);
    }

    // Skips rendering when nothing relevant changed.
    protected override bool ShouldRender()
    {
        var hash = new HashCode();
        hash.Add(BoxA.X); hash.Add(BoxA.Y); hash.Add(BoxA.Width); hash.Add(BoxA.Height);
        hash.Add(BoxB.X); hash.Add(BoxB.Y); hash.Add(BoxB.Width); hash.Add(BoxB.Height);
        // There is no marker id or dash flag to hash here, but Label is added so a text change
        // alone redraws.
        hash.Add(Scale); hash.Add(Hidden); hash.Add(Version);
        hash.Add(Mode); hash.Add(LineStyle); hash.Add(Arrow);
        hash.Add(Relation.Label);
        // An unset anchor adds nothing to the hash, so clearing an anchor changes the hash only
        // through the values it no longer adds.
        if (Relation.AnchorA != null)
        {
            hash.Add(Relation.AnchorA.X); hash.Add(Relation.AnchorA.Y);
        }

        if (Relation.AnchorB != null)
        {
            hash.Add(Relation.AnchorB.X); hash.Add(Relation.AnchorB.Y);
        }

        if (Relation.Vertices != null)
        {
            foreach (var v in Relation.Vertices)
            {
                hash.Add(v.X); hash.Add(v.Y); hash.Add(v.Order);
            }
        }

        var key = hash.ToHashCode();
        if (key == _renderedKey)
        {
            return false;
        }

        _renderedKey = key;
        return true;
    }

    #endregion

    /// <summary>
    /// Reports the viewport ClientX/ClientY position with both box ids, just as the line's hit area
    /// does.
    /// </summary>
    private Task ShowRelationMenu(MouseEventArgs e) =>
        OnShowRelationContextMenu.InvokeAsync((BoxA.Id, BoxB.Id, new Position { X = (float)e.ClientX, Y = (float)e.ClientY }));
}

/*
 * Draws one relation between BoxA and BoxB as SVG lines, where each straight segment from Segment
 * becomes a visible styled line with a wider invisible line on top. Right-clicking that invisible
 * line raises OnShowRelationContextMenu with both box ids and the pointer position. ShouldRender
 * hashes the box geometry, scale, style flags, anchors and vertices, and skips the render when the
 * hash matches the last one drawn. Version is part of that hash because vertices can change in
 * place.
 */
namespace Pelremex.Component.Board;

using Pelremex.Entities.Basic.UI.Board;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

/// <summary>One relation line between two boxes with its bends.</summary>
public partial class RelationComponent
{
    /// <summary>
    /// Hash of the inputs at the last render that went ahead; ShouldRender compares against it and
    /// then replaces it.
    /// </summary>
    private int _renderedKey;

    [Parameter, EditorRequired]
    public RelationSettings Relation { get; set; }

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

    /// <summary>Id of the board's shared arrow marker.</summary>
    [Parameter]
    public string MarkerId { get; set; }

    [Parameter]
    public bool Hidden { get; set; }

    [Parameter]
    public bool DiscontinueLine { get; set; }

    /// <summary>Bumped whenever a geometry input changes, since the vertices are mutable.</summary>
    [Parameter]
    public int Version { get; set; }

    [Parameter]
    public EventCallback<(string Id, Position Point)> OnShowVertexContextMenu { get; set; }

    [Parameter]
    public EventCallback<(string BoxA, string BoxB, Position Point)> OnShowRelationContextMenu { get; set; }

    #region Render

    /// <summary>Skips rendering when no geometry or style input changed.</summary>
    protected override bool ShouldRender()
    {
        // Any input that changes the markup must be added here, or a change to that input alone
        // will not redraw.
        var hash = new HashCode();
        hash.Add(BoxA.X); hash.Add(BoxA.Y); hash.Add(BoxA.Width); hash.Add(BoxA.Height);
        hash.Add(BoxB.X); hash.Add(BoxB.Y); hash.Add(BoxB.Width); hash.Add(BoxB.Height);
        hash.Add(Scale); hash.Add(Hidden); hash.Add(DiscontinueLine); hash.Add(Version);
        hash.Add(Mode); hash.Add(LineStyle); hash.Add(Arrow); hash.Add(MarkerId);
        // The null-conditional adds null for an unset anchor, so setting or clearing an anchor
        // still changes the hash.
        hash.Add(Relation.AnchorA?.X); hash.Add(Relation.AnchorA?.Y);
        hash.Add(Relation.AnchorB?.X); hash.Add(Relation.AnchorB?.Y);

        // Vertices are hashed in list order together with their Order, so the same vertices listed
        // in another order give a different hash.
        if (Relation.Vertices != null)
        {
            foreach (var v in Relation.Vertices)
            {
                hash.Add(v.X); hash.Add(v.Y); hash.Add(v.Order);
            }
        }

        var key = hash.ToHashCode();
        // Equal hashes mean nothing drawn has changed, so the render is skipped and the stored key
        // stays as it is.
        if (key == _renderedKey)
        {
            return false;
        }

        _renderedKey = key;
        return true;
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Dash pattern of 3 units drawn and 2 left blank; null leaves the attribute off, so the line
    /// is solid.
    /// </summary>
    private string Dash => DiscontinueLine ? "3,2" : null;

    /// <summary>
    /// Both markers point at the same marker element by its id; Arrow alone decides whether each
    /// end gets one.
    /// </summary>
    private string MarkerStart => RelationGeometry.HasStartArrow(Arrow) ? $"url(#{MarkerId})" : null;

    private string MarkerEnd => RelationGeometry.HasEndArrow(Arrow) ? $"url(#{MarkerId})" : null;

    /// <summary>
    /// Any Arrow value other than End, Start or Both gives "none".
    /// </summary>
    private string ArrowText => Arrow switch
    {
        RelationArrow.End => "end",
        RelationArrow.Start => "start",
        RelationArrow.Both => "both",
        _ => "none"
    };

    /// <summary>
    /// Gives "x,y" in N() format, or null when no anchor is set.
    /// </summary>
    private static string AnchorText(BoxAnchor anchor) =>
        anchor is not null ? $"{anchor.X.N()},{anchor.Y.N()}" : null;

    #endregion

    // One straight segment of the line, followed by its wider hit area.
    private RenderFragment Segment(int index, int count, (float X, float Y) a, (float X, float Y) b) => __builder =>
    {
        // Points arrive in unscaled board units and are scaled here; for example, x 100 with Scale
        // 1.5 becomes 150.
        var x1 = (a.X * Scale).N();
        var y1 = (a.Y * Scale).N();
        var x2 = (b.X * Scale).N();
        var y2 = (b.Y * Scale).N();

        __builder.OpenElement(0, "line");
        __builder.AddAttribute(1, "class", "p-line");
        __builder.AddAttribute(2, "data-seg", index);
        __builder.AddAttribute(3, "x1", x1);
        __builder.AddAttribute(4, "y1", y1);
        __builder.AddAttribute(5, "x2", x2);
        __builder.AddAttribute(6, "y2", y2);
        __builder.AddAttribute(7, "stroke-dasharray", Dash);
        // The start marker goes only on segment 0 and the end marker only on the last one; with a
        // single segment (count 1) both land on it.
        __builder.AddAttribute(8, "marker-start", index == 0 ? MarkerStart : null);
        __builder.AddAttribute(9, "marker-end", index == count - 1 ? MarkerEnd : null);
        __builder.CloseElement();

        // A fat invisible line on top catches the right-click.
        __builder.OpenElement(10, "line");
        // The same coordinates and data-seg index are used so the hit area lies exactly over its
        // visible segment.
        __builder.AddAttribute(11, "class", "p-line-hit");
        __builder.AddAttribute(12, "data-seg", index);
        __builder.AddAttribute(13, "x1", x1);
        __builder.AddAttribute(14, "y1", y1);
        __builder.AddAttribute(15, "x2", x2);
        __builder.AddAttribute(16, "y2", y2);
        __builder.AddAttribute(17, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ShowRelationMenu));
        // Stopping propagation keeps ancestor elements from handling the same right-click, and
        // preventing the default hides the browser menu.
        __builder.AddEventStopPropagationAttribute(18, "oncontextmenu", true);
        __builder.AddEventPreventDefaultAttribute(19, "oncontextmenu", true);
        __builder.CloseElement();
    };

    /// <summary>
    /// Sends the viewport ClientX/ClientY position, not scaled board units.
    /// </summary>
    private Task ShowRelationMenu(MouseEventArgs e) =>
        OnShowRelationContextMenu.InvokeAsync((BoxA.Id, BoxB.Id, new Position { X = (float)e.ClientX, Y = (float)e.ClientY }));

    /// <summary>
    /// Same as above, but it reports the vertex id instead of the two box ids.
    /// </summary>
    private Task ShowVertexMenu(string vertexId, MouseEventArgs e) =>
        OnShowVertexContextMenu.InvokeAsync((vertexId, new Position { X = (float)e.ClientX, Y = (float)e.ClientY }));
}

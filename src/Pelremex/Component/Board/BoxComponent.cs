/*
 * Renders one board box as an absolutely positioned div, with its top, left, width, height and
 * font size multiplied by Scale, while the raw unscaled coordinates go into data- attributes.
 * Inside are eight handle divs and a body holding ChildContent. Double-click, left mouse down and
 * right click are turned into the parent's callbacks, carrying the box's Id or the Box itself.
 * OnParametersSet sizes the handles before each render, and ShouldRender skips a render unless a
 * tracked value has changed.
 */
using System.Threading.Tasks;
using Pelremex.Entities.Basic.UI.Board;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelremex.Component.Board;

public class BoxComponent<TBox> : ComponentBase
{
    /// <summary>
    /// The handle width and height are recomputed from Scale in OnParametersSet, so this starting
    /// value only applies until parameters are first set.
    /// </summary>
    private string _handleSize = "8px";

    [Parameter]
    public float Scale { get; set; } = 1f;

    [Parameter, EditorRequired]
    public Box<TBox> Box { get; set; } = null!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public bool Hidden { get; set; }

    [Parameter]
    public bool IsSelected { get; set; }

    [Parameter]
    public bool? ShowGuides { get; set; }

    /// <summary>
    /// This is only read by ShouldRender. Bumping it forces a re-render when something that is not
    /// tracked there changes, such as ChildContent.
    /// </summary>
    [Parameter]
    public int Version { get; set; }

    [Parameter]
    public EventCallback<(string Id, bool Stacked)> OnSelect { get; set; }

    [Parameter]
    public EventCallback<Box<TBox>> OnDobleClickBox { get; set; }

    [Parameter]
    public EventCallback<(string Id, Position Position)> OnShowContextMenu { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var hiddenClass = Hidden ? "p-item-board-opacity" : null;
        var selectedClass = IsSelected ? "p-box-selected" : null;
        var guidesClass = ShowGuides switch
        {
            true => "p-box-guides",
            false => "p-box-no-guides",
            null => null
        };

        builder.OpenElement(0, "div");
        // A null class part leaves an extra space in the string but adds no class.
        builder.AddAttribute(1, "class", $"p-box {hiddenClass} {selectedClass} {guidesClass}");
        builder.AddAttribute(2, "id", Box.Id);
        builder.AddAttribute(3, "data-box", Box.Id);
        builder.AddAttribute(4, "data-x", Box.X.N());
        builder.AddAttribute(5, "data-y", Box.Y.N());
        builder.AddAttribute(6, "data-w", Box.Width.N());
        builder.AddAttribute(7, "data-h", Box.Height.N());
        // Each size is scaled here. With X = 100 and Scale = 1.5, left comes from 150, and the
        // font size comes from 15 × 1.5 = 22.5.
        builder.AddAttribute(8, "style",
            $"top:{(Box.Y * Scale).Px()}; left:{(Box.X * Scale).Px()}; width:{(Box.Width * Scale).Px()}; height:{(Box.Height * Scale).Px()}; font-size:{(15f * Scale).Px()}; --aui-board-scale:{Scale.N()};");
        // Clicks stop here so they do not reach any enclosing element's click handler.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        builder.AddAttribute(10, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDobleClickBox.InvokeAsync(Box)));
        builder.AddAttribute(11, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, SelectBox));
        builder.AddAttribute(12, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ShowContextMenu));
        builder.AddEventStopPropagationAttribute(13, "oncontextmenu", true);
        // Besides stopping propagation, this suppresses the browser's own context menu, so only
        // OnShowContextMenu reacts.
        builder.AddEventPreventDefaultAttribute(14, "oncontextmenu", true);

        // Each of the eight handles gets its number both in the class pbse-{handle} and in
        // data-handle. The same sequence numbers are reused on every pass of the loop.
        for (var handle = 1; handle <= 8; handle++)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", $"p-b-s-ex pbse-{handle} {(IsSelected ? "p-b-selected" : null)}");
            builder.AddAttribute(17, "data-handle", handle);
            builder.AddAttribute(18, "style", $"width:{_handleSize}; height:{_handleSize};");
            builder.CloseElement();
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "p-box-body");
        builder.AddContent(21, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Handles scale with the board. Scale 0.5 gives 8 × 0.5 = 4 before formatting.
        _handleSize = (8f * Scale).Px();
    }

    /// <summary>
    /// This is the snapshot of the tracked values, kept for comparison with the next check.
    /// </summary>
    private (float X, float Y, float W, float H, float S, bool Sel, bool Hid, bool? SG, int V) _rendered;

    /// <summary>
    /// Returns false when none of the tracked values has changed since the last check that allowed
    /// a render. A change to Box.Id, ChildContent or a callback alone therefore needs a new Version
    /// before it shows.
    /// </summary>
    protected override bool ShouldRender()
    {
        var current = (Box.X, Box.Y, Box.Width, Box.Height, Scale, IsSelected, Hidden, ShowGuides, Version);
        if (current == _rendered)
            return false;
        _rendered = current;
        return true;
    }

    private Task ShowContextMenu(MouseEventArgs e)
    {
        // These are the pointer's viewport coordinates (ClientX and ClientY), not coordinates
        // relative to the box.
        return OnShowContextMenu.InvokeAsync((Box.Id, new Position()
        {
            X = (float)e.ClientX,
            Y = (float)e.ClientY
        }));
    }

    private async Task SelectBox(MouseEventArgs args)
    {
        // Only button 0, the primary button, selects. Other buttons are ignored here.
        if (args.Button != 0) return;

        // With Ctrl or Meta held, the call is always sent with Stacked = true. A plain press is
        // sent only when the box is not already selected, so pressing on a selected box keeps the
        // current selection.
        if (args.CtrlKey || args.MetaKey)
            await OnSelect.InvokeAsync((Box.Id, true));
        else if (!IsSelected)
            await OnSelect.InvokeAsync((Box.Id, false));
    }
}

/*
 * Renders the board's zoom panel in one of two states, chosen by Status. When closed, it shows the
 * scale as a percentage and an open button. When open, it shows a mini representation of the
 * boxes, optional zoom buttons and a close button. The component never changes its own status or
 * scale: the buttons raise OnChangeZoom or ChangeZoom, and the parent must pass the new Status or
 * Scale back in. After each render the JS Controller's setMinimap receives the captured area
 * element while open, and null once after closing.
 */
using Pelremex.Entities.Basic.UI.Board;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;


namespace Pelremex.Component.Board;


/// <summary>
/// Controls the scale and navigation of the <see cref="PelremexBoard{TBox, TRelation}"/>.
/// </summary>
public class ZoomComponent : ComponentBase
{
    /// <summary>
    /// The actual board version.
    /// </summary>
    [Parameter]
    public int Version { get; set; }

    /// <summary>
    /// The board interop.
    /// </summary>
    [Parameter]
    public IJSObjectReference? Controller { get; set; }

    /// <summary>
    /// The collection of <see cref="BoxSettings"/> to render.
    /// </summary>
    /// <value>
    /// <see cref="Array.Empty{T}"/>
    /// </value>
    [Parameter]
    public IEnumerable<BoxSettings> Boxes { get; set; } = [];

    /// <summary>
    /// The actual zoom scale.
    /// </summary>
    /// <value>
    /// 1
    /// </value>
    [Parameter]
    public float Scale { get; set; } = 1f;
    
    /// <summary>
    /// The zoom scale of the minimap.
    /// </summary>
    /// <value>
    /// 0.1
    /// </value>
    [Parameter]
    public float ReferenceScale { get; set; } = 0.1f;

    /// <summary>
    /// Set only while the open branch renders; passed to setMinimap in OnAfterRenderAsync.
    /// </summary>
    private ElementReference _area;
    /// <summary>
    /// Records that JS holds the area element, so the null unregister call goes out once after
    /// closing rather than after every closed render.
    /// </summary>
    private bool _areaRegistered;
    /// <summary>
    /// The values of the last render that ShouldRender accepted, compared element-wise with the
    /// current ones.
    /// </summary>
    private (bool, float, float, int, bool) _rendered;

    /// <summary>
    /// Open/close status.
    /// </summary>
    /// <value>
    /// false
    /// </value>
    [Parameter]
    public bool Status { get; set; }

    /// <summary>
    /// Changes the zoom.
    /// If true, increments the scale; if false, decrements it.
    /// </summary>
    [Parameter]
    public EventCallback<bool> ChangeZoom { get; set; }

    /// <summary>
    /// Changes the status.
    /// </summary>
    [Parameter]
    public EventCallback<bool> OnChangeZoom { get; set; }

    /// <summary>
    /// IDs of the elements to hides on <see cref="MiniRepresentationComponente"/>.
    /// </summary>
    [Parameter]
    public HashSet<string> HiddenIds { get; set; } = [];

    /// <summary>
    /// Show/hide the zoom controllers.
    /// </summary>
    /// <value>true</value>
    [Parameter]
    public bool AllowChangeScale { get; set; } = true;


    /// <summary>
    /// Rounds to a whole percent, e.g. Scale 1.256 gives 125.6 and shows "126%"; Math.Round sends
    /// midpoints to even, so 0.125 shows "12%".
    /// </summary>
    private string Percent => $"{Math.Round(Scale * 100)}%";


    /// <summary>
    /// Sequence numbers are constants, and the two branches use separate ranges (4–14 and 15–55),
    /// so Blazor's diff never pairs nodes across states.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "p-board-zoom");
        // Stops click and mousedown here, so handlers on enclosing elements do not see panel
        // interactions.
        builder.AddEventStopPropagationAttribute(2, "onclick", true);
        builder.AddEventStopPropagationAttribute(3, "onmousedown", true);

        if (!Status)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "p-bz-percent-base");
            builder.AddContent(6, Percent);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\n        ");

            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "p-bz-arrow-open-content");
            builder.AddAttribute(11, "aria-label", Texts.OpenMap);
            builder.AddAttribute(12, "title", Texts.OpenMap);
            // Asks the parent to open the panel; nothing changes until Status comes back true.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeStatus));
            builder.AddMarkupContent(14, "<span class=\"p-bz-arrow-open\"><i class=\"pelremex-left\" aria-hidden=\"true\"></i></span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "p-bz-content");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "p-bz-body");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "p-bz-area-show");
            // The reference is assigned during this render, before OnAfterRenderAsync hands it to
            // JS.
            builder.AddElementReferenceCapture(21, value => _area = value);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n                ");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "p-bz-mini-board");
            // The minimap is drawn at ReferenceScale, not at the current Scale.
            builder.OpenComponent<MiniRepresentationComponente>(25);
            builder.AddComponentParameter(26, nameof(MiniRepresentationComponente.Boxes), Boxes);
            builder.AddComponentParameter(27, nameof(MiniRepresentationComponente.Scale), ReferenceScale);
            builder.AddComponentParameter(28, nameof(MiniRepresentationComponente.HiddenIds), HiddenIds);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(29, "\n            ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "p-bz-footer");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "p-bz-bar");
            // Without AllowChangeScale the bar still shows the percentage, just no buttons.
            if (AllowChangeScale)
            {
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "pelremex-minus fl");
                builder.AddAttribute(37, "aria-label", Texts.ZoomOut);
                builder.AddAttribute(38, "title", Texts.ZoomOut);
                // false requests a smaller scale; the zoom-in button below sends true.
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeZoom.InvokeAsync(false)));
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n                        ");

                builder.OpenElement(41, "button");
                builder.AddAttribute(42, "type", "button");
                builder.AddAttribute(43, "class", "pelremex-plus fl");
                builder.AddAttribute(44, "aria-label", Texts.ZoomIn);
                builder.AddAttribute(45, "title", Texts.ZoomIn);
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeZoom.InvokeAsync(true)));
                builder.CloseElement();
            }
            builder.AddContent(47, Percent);
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                ");

            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "p-bz-arrow-open-content-open");
            builder.AddAttribute(52, "aria-label", Texts.CloseMap);
            builder.AddAttribute(53, "title", Texts.CloseMap);
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeStatus));
            builder.AddMarkupContent(55, "<span class=\"p-bz-arrow-open\"><i class=\"pelremex-right\" aria-hidden=\"true\"></i></span>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Tuple equality compares each element, and Controller is reduced to null-ness, so swapping
    /// one controller for another does not rerender. Changes to Boxes or HiddenIds alone are not
    /// detected either; Version must change for them to show.
    /// </summary>
    protected override bool ShouldRender()
    {
        // Only renders if one of these values has changed.
        var value = (Status, Scale, ReferenceScale, Version, Controller is not null);

        if (value == _rendered)
            return false;

        _rendered = value;
        return true;
    }

    /// <summary>
    /// Runs only after renders ShouldRender allowed; without a Controller the JS side is left
    /// untouched.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Controller is null)
            return;

        if (Status)
        {
            // Re-sent after every open render, so JS gets the current element and ReferenceScale.
            await Controller.InvokeVoidAsync("setMinimap", _area, ReferenceScale);
            _areaRegistered = true;
        }
        else if (_areaRegistered)
        {
            // Sent once after the panel closes, releasing the element reference that no longer
            // exists in the DOM.
            await Controller.InvokeVoidAsync("setMinimap", null, ReferenceScale);
            _areaRegistered = false;
        }
    }

    /// <summary>
    /// Requests the opposite of the current Status; the local value stays until the parent passes
    /// it back.
    /// </summary>
    private Task ChangeStatus() => OnChangeZoom.InvokeAsync(!Status);

}

/*
 * Draws a small non-interactive copy of a board. Each BoxSettings becomes a colored div placed and
 * sized by its coordinates times Scale, and boxes whose Id is in HiddenIds get the faded class.
 */
using System.Collections.Generic;
using Pelremex.Entities.Basic.UI.Board;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Pelremex.Component.Board;

public class MiniRepresentationComponente : ComponentBase
{
    /// <summary>
    /// This has no default, so if it is left unset it stays 0 and every box collapses to zero size.
    /// </summary>
    [Parameter]
    public float Scale { get; set; }

    [Parameter]
    public IEnumerable<BoxSettings> Boxes { get; set; } = [];

    [Parameter]
    public HashSet<string> HiddenIds { get; set; } = [];

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "p-board");
        // The preview is decorative, so it is hidden from assistive technologies.
        __builder.AddAttribute(2, "aria-hidden", "true");
        foreach (var b in Boxes)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "p-box-mini " + (HiddenIds.Contains(b.Id) ? "p-item-board-opacity" : null));
            __builder.AddAttribute(5, "style",
                $"top:{(b.Y * Scale).Px()}; left:{(b.X * Scale).Px()}; width:{(b.Width * Scale).Px()}; height:{(b.Height * Scale).Px()}; background:{b.Color};");
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}

/*
 * Draws a rounded SVG square anchored near the bottom-right corner of a box described by
 * BoxSettings, dashed when DiscontinueLine is set and faded when Opacity is set. Its size is a
 * fixed 100 units times Scale, independent of the box's own Width and Height, which serve only to
 * place it. It redraws only when ShouldRender finds that the box, the scale or one of the flags
 * differs from a snapshot taken at the last render. It has no event handlers.
 */
using Pelremex.Entities.Basic.UI.Board;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelremex.Component.Board
{
    public class RectComponent : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (this.Rect is not null)
            {
                // Computed once and shared by width and height, with the same comma-to-dot rewrite
                // as the coordinates.
                var widthHeight = $"{100 * this.Scale}".Replace(",",".");

                if (DiscontinueLine)
                {
                    __builder.OpenElement(0, "rect");
                    __builder.AddAttribute(1, "class", "p-line-mm " + ((this.Opacity) ? "p-item-board-opacity" : null));
                    __builder.AddAttribute(2, "fill", "none");
                    // The corner radii are fixed strings and do not follow Scale.
                    __builder.AddAttribute(3, "rx", "10");
                    __builder.AddAttribute(4, "ry", "10");
                    __builder.AddAttribute(5, "stroke-dasharray", "3,2");
                    // The square starts 60 units inside the box's far corner. With X = 200, Width
                    // = 100 and Scale = 1, x is 240, so with width 100 it spans 240 to 340 while
                    // the box ends at 300. At Scale = 0.5 every value halves: x = 120, width = 50.
                    __builder.AddAttribute(6, "x", $"{(this.Rect.X + this.Rect.Width - 60) * this.Scale}".Replace(",", "."));
                    __builder.AddAttribute(7, "y", $"{(this.Rect.Y + this.Rect.Height - 60) * this.Scale}".Replace(",", "."));
                    __builder.AddAttribute(8, "width", widthHeight);
                    __builder.AddAttribute(9, "height", widthHeight);
                    __builder.CloseElement();
                }
                else
                {
                    // Sequence numbers separate from the dashed branch keep Blazor's frame
                    // matching correct when DiscontinueLine flips.
                    __builder.OpenElement(10, "rect");
                    __builder.AddAttribute(11, "class", "p-line-mm " + ((this.Opacity) ? "p-item-board-opacity" : null));
                    __builder.AddAttribute(12, "fill", "none");
                    __builder.AddAttribute(13, "rx", "10");
                    __builder.AddAttribute(14, "ry", "10");
                    __builder.AddAttribute(15, "x", $"{(this.Rect.X + this.Rect.Width - 60) * this.Scale}".Replace(",", "."));
                    __builder.AddAttribute(16, "y", $"{(this.Rect.Y + this.Rect.Height - 60) * this.Scale}".Replace(",", "."));
                    __builder.AddAttribute(17, "width", widthHeight);
                    __builder.AddAttribute(18, "height", widthHeight);
                    __builder.CloseElement();
                }
            }
        }

        [Parameter] public BoxSettings Rect { get; set; }

        [Parameter] public float Scale { get; set; }
        [Parameter] public bool Opacity { get; set; }

        [Parameter] public bool DiscontinueLine { get; set; }
        [Inject] private BoardJsInterop JsInterop { get; set; }

        [Inject] private IJSRuntime JSRuntime { get; set; }

        /// <summary>
        /// These initial values matter only at the first ShouldRender call, which comes after the
        /// first render; the null previousRect then forces a render and a snapshot.
        /// </summary>
        private float previousScale = 1;
        private BoxSettings previousRect;
        private bool previousOpacity;
        private bool previousDiscontinueLine;

        protected override bool ShouldRender()
        {
            bool shouldRender = false;

            // A null Rect always reports a render even though nothing is drawn. Scale, Opacity and
            // DiscontinueLine changes are tracked separately below.
            if (Rect is null || previousRect is null || !this.AreRectEqual(Rect, previousRect))
                shouldRender = true;

            if (this.Scale != previousScale)
                shouldRender = true;

            if (this.Opacity != previousOpacity || this.DiscontinueLine != previousDiscontinueLine)
                shouldRender = true;

            if (shouldRender)
            {
                // Storing a copy means in-place edits to the same BoxSettings instance are still
                // caught at the next comparison.
                previousRect = this.RectClone();
                previousScale = this.Scale;
                previousOpacity = this.Opacity;
                previousDiscontinueLine = this.DiscontinueLine;
            }

            return shouldRender;
        }
        /// <summary>
        /// The snapshot holds just the five fields that AreRectEqual compares.
        /// </summary>
        private BoxSettings RectClone()
        {
#pragma warning disable BL0005
            if (this.Rect is null)
                return null;

            return new()
            {
                Id = this.Rect.Id,
                X = this.Rect.X,
                Y = this.Rect.Y,
                Width = this.Rect.Width,
                Height = this.Rect.Height,
            };
#pragma warning restore BL0005
        }
        /// <summary>
        /// Exact comparisons in a fixed order, returning false at the first difference.
        /// </summary>
        private bool AreRectEqual(BoxSettings item1, BoxSettings item2)
        {
            if (item1 is null || item2 is null)
                return false;
            if (item1.Id != item2.Id)
                return false;
            if (item1.X != item2.X)
                return false;
            if (item1.Y != item2.Y)
                return false;
            if (item1.Width != item2.Width)
                return false;
            if (item1.Height != item2.Height)
                return false;

            return true;
        }
    }
}

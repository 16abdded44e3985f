/*
 * Draws one board Line as an SVG line element, multiplying its stored coordinates by Scale, and
 * offers a right-click context menu. ShouldRender compares the current parameters against a
 * private snapshot taken at the last render, so the parent can re-render freely without redrawing
 * unchanged lines. DiscontinueLine switches to a dashed stroke and Opacity adds a faded style
 * class. Right-clicks are kept from propagating and are reported to the parent as viewport
 * coordinates.
 */
using Pelremex.Entities.Basic.UI.Board;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelremex.Component.Board
{
    public class LineCompnent : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (this.Line is not null)
            {
                // The two branches use distinct sequence numbers because Blazor matches frames
                // between renders by them, and each source position needs its own.
                if (DiscontinueLine)
                {
                    __builder.OpenElement(0, "line");
                    // When Opacity is false, null concatenates as an empty string, leaving "p-line
                    // " with a trailing space.
                    __builder.AddAttribute(1, "class", "p-line " + ((this.Opacity) ? "p-item-board-opacity" : null));
                    // Interpolation follows the current culture, which may write a decimal comma,
                    // while SVG needs a dot. X1 = 5.25 with Scale = 1 becomes "5,25" in such a
                    // culture and is sent as "5.25"; X1 = 10.5 with Scale = 2 gives "21".
                    __builder.AddAttribute(2, "x1", $"{this.Line.X1 * this.Scale}".Replace(",", "."));
                    __builder.AddAttribute(3, "y1", $"{this.Line.Y1 * this.Scale}".Replace(",", "."));
                    __builder.AddAttribute(4, "x2", $"{this.Line.X2 * this.Scale}".Replace(",", "."));
                    __builder.AddAttribute(5, "y2", $"{this.Line.Y2 * this.Scale}".Replace(",", "."));
                    // A dash of 3 units, then a gap of 2, repeated along the line.
                    __builder.AddAttribute(6, "stroke-dasharray", "3,2");
                    // Stopping propagation keeps the right-click from also reaching handlers on
                    // enclosing board elements.
                    __builder.AddEventStopPropagationAttribute(7, "oncontextmenu", true);
                    __builder.AddAttribute(8, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, this.ShowContextMenu));
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(9, "line");
                    __builder.AddAttribute(10, "class", "p-line " + ((this.Opacity) ? "p-item-board-opacity" : null));
                    __builder.AddAttribute(11, "x1", $"{this.Line.X1 * this.Scale}".Replace(",", "."));
                    __builder.AddAttribute(12, "y1", $"{this.Line.Y1 * this.Scale}".Replace(",", "."));
                    __builder.AddAttribute(13, "x2", $"{this.Line.X2 * this.Scale}".Replace(",", "."));
                    __builder.AddAttribute(14, "y2", $"{this.Line.Y2 * this.Scale}".Replace(",", "."));
                    __builder.AddEventStopPropagationAttribute(15, "oncontextmenu", true);
                    __builder.AddAttribute(16, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, this.ShowContextMenu));
                    __builder.CloseElement();
                }
            }
        }

        [Parameter] public Line Line { get; set; }
        [Parameter] public bool DiscontinueLine { get; set; }

        [Parameter] public float Scale { get; set; }

        [Parameter] public bool Opacity { get; set; }

        [Parameter] public EventCallback<Position> OnShowContextMenu { get; set; }

        [Inject] private BoardJsInterop JsInterop { get; set; }

        [Inject] private IJSRuntime JSRuntime { get; set; }

        /// <summary>
        /// ShouldRender is not consulted for a component's first render, so these defaults matter
        /// only at the first later check, where the null previousLine forces a render and the
        /// snapshot is taken.
        /// </summary>
        private float previousScale = 1;
        private Line previousLine;
        private bool previousOpacity;
        private bool previousDiscontinueLine;

        protected override bool ShouldRender()
        {
            bool shouldRender = false;

            // A null Line always reports true, even though nothing is drawn.
            if (Line is null || previousLine is null || !this.AreLineEqual(Line, previousLine))
                shouldRender = true;

            if (this.Scale != previousScale)
                shouldRender = true;

            if(Opacity != previousOpacity || DiscontinueLine != previousDiscontinueLine)
                shouldRender = true;

            if (shouldRender)
            {
                // A copy is stored rather than the reference, so coordinates changed in place on
                // the same Line object still differ from the snapshot.
                previousLine = this.LineClone();
                previousScale = this.Scale;
                previousOpacity = Opacity;
                previousDiscontinueLine = DiscontinueLine;
            }

            return shouldRender;
        }

        /// <summary>
        /// Only Id and the four coordinates are copied, so a change to any other member Line may
        /// have does not trigger a redraw.
        /// </summary>
        private Line LineClone()
        {
#pragma warning disable BL0005
            if (this.Line is null)
                return null;

            return new()
            {
                Id = this.Line.Id,
                X1 = this.Line.X1,
                Y1 = this.Line.Y1,
                X2 = this.Line.X2,
                Y2 = this.Line.Y2,
            };
#pragma warning restore BL0005
        }

        /// <summary>
        /// The floats are compared exactly, so even a tiny fractional move counts as a change.
        /// </summary>
        private bool AreLineEqual(Line item1, Line item2)
        {
            if (item1 is null || item2 is null)
                return false;
            if (item1.Id != item2.Id)
                return false;
            if (item1.X1 != item2.X1)
                return false;
            if (item1.X2 != item2.X2)
                return false;
            if (item1.Y1 != item2.Y1)
                return false;
            if (item1.Y2 != item2.Y2)
                return false;

            return true;
        }

        /// <summary>
        /// ClientX and ClientY are viewport pixels, unscaled and not relative to the board,
        /// narrowed here from double to float.
        /// </summary>
        private async Task ShowContextMenu(MouseEventArgs e)
        {
            Position position = new()
            {
                X = (float)e.ClientX,
                Y = (float)e.ClientY
            };
            await this.OnShowContextMenu.InvokeAsync(position);
        }
    }
}

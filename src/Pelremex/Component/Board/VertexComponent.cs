/*
 * Draws a board vertex as an SVG circle whose id attribute lets browser script find it, and wires
 * the circle into script-side dragging. After the first render it asks BoardJsInterop to make "#"
 * plus the vertex id draggable, and on disposal it asks for that behaviour to be removed with the
 * same selector. ShouldRender limits redraws by comparing against a copy of the last rendered
 * vertex, scale and opacity. A right-click reports the vertex id and the viewport position to the
 * parent.
 */
using Pelremex.Entities.Basic.UI.Board;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Pelremex.Component.Board
{
    public class VertexComponent : ComponentBase, IAsyncDisposable
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (this.Vertex is not null)
            {
                __builder.OpenElement(0, "circle");
                // The vertex's Order becomes its own class name, between p-vertex and the optional
                // opacity class.
                __builder.AddAttribute(1, "class", "p-vertex " + this.Vertex.Order.ToString() + " " + ((this.Opacity) ? "p-item-board-opacity" : null));
                // A null Id becomes an empty id attribute, and the drag selector is then just "#".
                __builder.AddAttribute(2, "id", this.Vertex.Id ?? "");
                __builder.AddAttribute(3, "cx", $"{this.Vertex.X * this.Scale}".Replace(",", "."));
                __builder.AddAttribute(4, "cy", $"{this.Vertex.Y * this.Scale}".Replace(",", "."));
                // The radius is 5 units times Scale, e.g. 7.5 at Scale 1.5.
                __builder.AddAttribute(5, "r", $"{5 * this.Scale}".Replace(",", "."));
                __builder.AddEventStopPropagationAttribute(6, "oncontextmenu", true);
                __builder.AddAttribute(7, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, this.ShowContextMenu));

                __builder.CloseElement();
            }
        }

        [Parameter] public Vertex Vertex { get; set; }

        [Parameter] public float Scale { get; set; }

        [Parameter] public bool Opacity { get; set; }

        [Parameter] public EventCallback<(string, Position)> OnShowContextMenu { get; set; }

        [Inject] private BoardJsInterop JsInterop { get; set; }

        [Inject] private IJSRuntime JSRuntime { get; set; }

        private float previousScale = 1;
        private Vertex previousVertex;
        private bool previousOpacity;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Dragging is wired only if a vertex exists at the first render; a Vertex assigned
            // later is drawn but never registered.
            if (firstRender &&
                this.Vertex is not null)
                await this.JsInterop.DragAndDropVertex("#" + this.Vertex.Id);
        }

        protected override bool ShouldRender()
        {
            bool shouldRender = false;

            // Unlike the line and rect components, there is no DiscontinueLine flag to track here.
            if (this.Vertex is null || this.previousVertex is null || !this.AreVertexEqual(this.Vertex, this.previousVertex))
                shouldRender = true;

            if (this.Scale != this.previousScale)
                shouldRender = true;

            if (this.Opacity != this.previousOpacity)
                shouldRender = true;

            if (shouldRender)
            {
                this.previousVertex = this.VertexClone();
                this.previousScale = this.Scale;
                this.previousOpacity = this.Opacity;
            }

            return shouldRender;
        }

        private Vertex VertexClone()
        {
#pragma warning disable BL0005
            if (this.Vertex is null)
                return null;

            return new()
            {
                Id = this.Vertex.Id,
                X = this.Vertex.X,
                Y = this.Vertex.Y,
                Order = this.Vertex.Order,
            };
#pragma warning restore BL0005
        }

        private bool AreVertexEqual(Vertex item1, Vertex item2)
        {
            if (item1 is null || item2 is null)
                return false;
            if (item1.Id != item2.Id)
                return false;
            if (item1.X != item2.X)
                return false;
            if (item1.Y != item2.Y)
                return false;
            if (item1.Order != item2.Order)
                return false;

            return true;
        }

        private async Task ShowContextMenu(MouseEventArgs e)
        {
            Position position = new()
            {
                X = (float)e.ClientX,
                Y = (float)e.ClientY
            };
            // Vertex is read without a null check; this handler exists only on a rendered circle,
            // which requires a non-null Vertex.
            await this.OnShowContextMenu.InvokeAsync((this.Vertex.Id, position));
        }

        /// <summary>
        /// The selector is rebuilt from the current Id, so it matches the one registered after the
        /// first render only while Id has not changed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (this.Vertex is not null)
                await this.JsInterop.RemoveDragAndDropVertex("#" + this.Vertex.Id);
        }
    }
}

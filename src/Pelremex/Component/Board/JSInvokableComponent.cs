/*
 * Lets browser script report board interactions back into .NET through static [JSInvokable]
 * methods, which script can call without holding an object reference. Each static entry point
 * forwards to whichever instance most recently finished its first render, kept in a shared static
 * field, and that instance raises the matching EventCallback to its parent. The component renders
 * no markup and exists only for its parameters and this routing. Calls that arrive before any
 * instance has rendered, or after the current one is disposed, are dropped without error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Pelremex.Component.Board
{
    public class JSInvokableComponent : ComponentBase, IDisposable
    {
        /// <summary>
        /// Empty render tree: placing this component adds nothing to the DOM.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
        }

        [Parameter] public bool EnableZoom { get; set; }
        [Parameter] public EventCallback<float> UpdateScale { get; set; }
        [Parameter] public EventCallback<(string boxId, float x, float y)> UpdateBoxPosition { get; set; }
        [Parameter] public EventCallback<(string vertexId, float x, float y)> UpdateVertexPosition { get; set; }
        [Parameter] public EventCallback<(string boxId, float width, float height)> UpdateResizableBox { get; set; }
        [Parameter] public EventCallback EndMoveBoxPosition { get; set; }
        [Parameter] public EventCallback EndMoveVertexPosition { get; set; }

        [Inject] private BoardJsInterop JsInterop { get; set; }

        [Inject] private IJSRuntime JSRuntime { get; set; }

        /// <summary>
        /// Only one instance is reachable at a time. A second board that renders later replaces the
        /// first, and the reference is cleared when that instance is disposed.
        /// </summary>
        private static JSInvokableComponent _component;

        /// <summary>
        /// Registration waits for the first completed render, so script calls made while the
        /// component is still initializing are ignored.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
                _component = this;
        }

        /// <summary>
        /// The identity check stops an older instance that is being disposed from clearing a newer
        /// instance that has already taken over.
        /// </summary>
        public void Dispose()
        {
            if (_component == this)
                _component = null;
        }

        /// <summary>
        /// Being static, it is reached from script by assembly and method name, with no
        /// DotNetObjectReference needed.
        /// </summary>
        [JSInvokable]
        public static async Task InvokableUpdateScale(float newScale)
        {
            if (_component is not null)
                await _component.UpdateScaleComponent(newScale);
        }

        [JSInvokable]
        public static async Task InvokableUpdateBoxPosition(string boxId, float x, float y)
        {
            if (_component is not null)
            {
                // Script sends CSS selectors; removing "#" hands the parent the bare id, so
                // "#box7" arrives as "box7".
                await _component.UpdateBoxPositionComponent(boxId.Replace("#", ""), x, y);
            }
        }

        [JSInvokable]
        public static async Task InvokableUpdateVertexPosition(string vertexId, float x, float y)
        {
            if (_component is not null)
            {
                await _component.UpdateVertexPositionComponent(vertexId.Replace("#", ""), x, y);
            }
        }

        [JSInvokable]
        public static async Task InvokableResizableBox(string boxId, float width, float height)
        {
            if (_component is not null)
            {
                // Every '#' is removed, not just a leading one.
                await _component.UpdateResizableBoxComponent(boxId.Replace("#", ""), width, height);
            }
        }

        [JSInvokable]
        public static async Task InvokableEndMoveBoxPosition()
        {
            if (_component is not null)
                await _component.EndMoveBoxPositionComponent();
        }

        [JSInvokable]
        public static async Task InvokableEndMoveVertexPosition()
        {
            if (_component is not null)
                await _component.EndMoveVertexPositionComponent();
        }

        /// <summary>
        /// With EnableZoom false, scale changes from the browser are swallowed and the parent never
        /// hears of them.
        /// </summary>
        private async Task UpdateScaleComponent(float newScale)
        {
            if (_component is not null && this.EnableZoom)
                await this.UpdateScale.InvokeAsync(newScale);
        }

        /// <summary>
        /// Invoking an EventCallback the parent did not bind completes without doing anything, so
        /// unbound callbacks are harmless.
        /// </summary>
        private async Task UpdateBoxPositionComponent(string boxId, float x, float y)
            => await this.UpdateBoxPosition.InvokeAsync((boxId, x, y));

        private async Task UpdateVertexPositionComponent(string vertexId, float x, float y)
            => await this.UpdateVertexPosition.InvokeAsync((vertexId, x, y));

        private async Task UpdateResizableBoxComponent(string boxId, float width, float height)
            => await this.UpdateResizableBox.InvokeAsync((boxId, width, height));

        /// <summary>
        /// End events carry no data and only mark that a drag has finished.
        /// </summary>
        private async Task EndMoveBoxPositionComponent()
            => await this.EndMoveBoxPosition.InvokeAsync();

        private async Task EndMoveVertexPositionComponent()
            => await this.EndMoveVertexPosition.InvokeAsync();
    }
}

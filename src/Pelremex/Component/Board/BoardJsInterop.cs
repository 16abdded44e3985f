/*
 * Wraps browser-side board functions so Blazor components can call them by name with CSS selectors
 * and get measured positions back. Each wrapper method forwards straight to the injected
 * IJSRuntime and invokes a global function by its string name, so every name must match a function
 * the page has already loaded. A module import is also prepared lazily, and it is disposed with
 * this object only if its value was ever created. VertexComponent, for example, calls
 * DragAndDropVertex after its first render and RemoveDragAndDropVertex with the same selector when
 * it is disposed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace Pelremex.Component.Board
{
    public class BoardJsInterop : IAsyncDisposable
    {
        /// <summary>
        /// Lazy runs the import at most once, on the first read of Value, and every later reader
        /// shares that same task; building it in the constructor invokes no script.
        /// </summary>
        private readonly Lazy<Task<IJSObjectReference>> moduleTask;
        private readonly IJSRuntime jsRuntime;

        public BoardJsInterop(IJSRuntime jsRuntime)
        {
            this.jsRuntime = jsRuntime;
            // The path points at the static web assets of the Pelremex.Component.Board library.
            // Renaming the assembly or moving board.js breaks this import.
            this.moduleTask = new(() => jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Pelremex.Component.Board/board.js").AsTask());
        }

        #region Pages/Home

        /// <summary>
        /// The selector is handed to the browser function unchanged; callers such as
        /// VertexComponent pass "#" followed by an element id.
        /// </summary>
        public async ValueTask AddEventListeners(string selector)
            => await this.jsRuntime.InvokeVoidAsync("AddEventListeners", selector);
        public async ValueTask RemoveEventListeners(string selector)
            => await this.jsRuntime.InvokeVoidAsync("RemoveEventListeners", selector);
        #endregion

        #region Component/JsInvokableComponent
        public async ValueTask RemoveDragAndDropBox(string selector)
            => await this.jsRuntime.InvokeVoidAsync("RemoveDragAndDropBox", selector);
        public async ValueTask RemoveResizableBox(string selector)
            => await this.jsRuntime.InvokeVoidAsync("RemoveResizableBox", selector);
        public async ValueTask RemoveDragAndDropVertex(string selector)
            => await this.jsRuntime.InvokeVoidAsync("RemoveDragAndDropVertex", selector);
        public async ValueTask RemoveDragAndDropAreaShowZoom(string selector)
            => await this.jsRuntime.InvokeVoidAsync("RemoveDragAndDropAreaShowZoom", selector);
        public async ValueTask RemoveScrollDetected(string selector)
            => await this.jsRuntime.InvokeVoidAsync("RemoveScrollDetected", selector);
        /// <summary>
        /// The script result is deserialized into Position, so the browser function must return an
        /// object whose property names map onto Position's members; a missing property leaves that
        /// member at its default.
        /// </summary>
        public async ValueTask<Position> GetBoardScrollMove(string selector)
            => await this.jsRuntime.InvokeAsync<Position>("GetBoardScrollMove", selector);
        public async ValueTask<Position> GetElementCoordinates(string selector)
            => await this.jsRuntime.InvokeAsync<Position>("GetElementCoordinates", selector);
        /// <summary>
        /// maxHeight travels as text, so the caller chooses the CSS unit, e.g. "300px"; nothing
        /// here checks it.
        /// </summary>
        public async ValueTask SetMaxHeight(string selector, string maxHeight)
            => await this.jsRuntime.InvokeVoidAsync("SetMaxHeight", selector, maxHeight);
        public async ValueTask SetMaxWidth(string selector, string maxWidth)
            => await this.jsRuntime.InvokeVoidAsync("SetMaxWidth", selector, maxWidth);
        public async ValueTask<Position> GetBoardScrollSize(string selector)
            => await this.jsRuntime.InvokeAsync<Position>("GetBoardScrollSize", selector);
        public async ValueTask<Position> GetBoardSize(string selector)
            => await this.jsRuntime.InvokeAsync<Position>("GetBoardSize", selector);
        /// <summary>
        /// The deltas are sent as doubles, so fractional scroll offsets reach the browser intact.
        /// </summary>
        public async ValueTask UpdateBoardScroll(string selector, double deltaX, double deltaY)
            => await this.jsRuntime.InvokeVoidAsync("UpdateBoardScroll", selector, deltaX, deltaY);
        public async ValueTask DragAndDropBox(string selector) 
            => await this.jsRuntime.InvokeVoidAsync("DragAndDropBox", selector);
        /// <summary>
        /// These take no selector, so their effect is not tied to any one element.
        /// </summary>
        public async ValueTask PreventDefaultControlF() 
            => await this.jsRuntime.InvokeVoidAsync("PreventDefaultControlF");
        public async ValueTask PreventDefaultControlA()
            => await this.jsRuntime.InvokeVoidAsync("PreventDefaultControlA");
        public async ValueTask PreventDefaultControlZ()
            => await this.jsRuntime.InvokeVoidAsync("PreventDefaultControlZ");
        public async ValueTask PreventDefaultSpaceAndArrows()
            => await this.jsRuntime.InvokeVoidAsync("PreventDefaultSpaceAndArrows");
        public async ValueTask ScrollDetected(string selector) 
            => await this.jsRuntime.InvokeVoidAsync("ScrollDetected", selector);
        public async ValueTask DragAndDropAreaShowZoom(string selector)
            => await this.jsRuntime.InvokeVoidAsync("DragAndDropAreaShowZoom", selector);
        public async ValueTask DragAndDropBoard(string selector)
            => await this.jsRuntime.InvokeVoidAsync("DragAndDropBoard", selector);
        public async ValueTask DragAndDropVertex(string selector)
            => await this.jsRuntime.InvokeVoidAsync("DragAndDropVertex", selector);
        public async ValueTask ResizableBox(string selector)
            => await this.jsRuntime.InvokeVoidAsync("ResizableBox", selector);
        #endregion

        #region Component/Vertex
        /// <summary>
        /// Unlike the other members this takes a bare id rather than a selector, so callers must
        /// not prefix it with "#".
        /// </summary>
        public async ValueTask FocusElementById(string itemId)
            => await this.jsRuntime.InvokeVoidAsync("FocusElementById", itemId);
        #endregion

        #region Component/Scale
        /// <summary>
        /// Both selectors are forwarded in order, parent first.
        /// </summary>
        public async ValueTask UpdateScalePosition(string parentSelector, string childSelector)
            => await jsRuntime.InvokeVoidAsync("UpdateScalePosition", parentSelector, childSelector);
        #endregion

        /// <summary>
        /// Checking IsValueCreated avoids importing the module only to dispose it; the inner await
        /// yields the module reference and the outer await waits for its disposal.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (this.moduleTask.IsValueCreated)
                await (await this.moduleTask.Value).DisposeAsync();
        }
    }
}

namespace Pelremex.Component.Board;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

/// <summary>
/// The board-owned search control: an icon button that switches to an inline search input.
/// </summary>
public partial class SearchComponent
{
    [Parameter]
    public bool Status { get; set; }

    [Parameter]
    public string Placeholder { get; set; }

    /// <summary>The filter text as the user types; null when the search is closed.</summary>
    [Parameter]
    public EventCallback<string> OnSearch { get; set; }

    [Parameter]
    public EventCallback OnChangeStatusInput { get; set; }

    private string filterText;

    // Asks for the input to be focused after the next render.
    public Task FocusAsync()
    {
        // Focus has to wait until after render because the input exists only while Status is true
        // and the reference is set during rendering.
        _focusPending = true;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private async Task OnInput(ChangeEventArgs e)
    {
        filterText = $"{e.Value}";
        await OnSearch.InvokeAsync(filterText);
    }

    private async Task StatusSearch()
    {
        // Closing clears the filter first so the board stops filtering before the status is
        // toggled.
        if (Status)
        {
            filterText = null;
            await OnSearch.InvokeAsync(filterText);
        }

        await OnChangeStatusInput.InvokeAsync();
    }

    private async Task HandleKeyDown(KeyboardEventArgs args)
    {
        // Escape clears and toggles even if the search was already closed by the parent, so it
        // relies on the key only arriving while the input is shown.
        if (args.Key == "Escape")
        {
            filterText = null;
            await OnSearch.InvokeAsync(filterText);
            await OnChangeStatusInput.InvokeAsync();
        }
    }

    private ElementReference _input;
    private bool _focusPending;

    // Focuses the input after a render that asked for it; a failed focus is ignored.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Status is checked again because the input is gone once the search closes, and the
        // pending flag stays set until a render shows it.
        if (_focusPending && Status)
        {
            _focusPending = false;
            try
            {
                await _input.FocusAsync();
            }
            catch (JSException)
            {
                // Element already gone: nothing left to focus.
            }
        }
    }

    // While the search is open, focus the input after each render.
    protected override void OnParametersSet()
    {
        // Each parameter update while open requests focus again, so the input regains focus after
        // the parent re-renders.
        if (Status)
        {
            _focusPending = true;
        }
    }
}

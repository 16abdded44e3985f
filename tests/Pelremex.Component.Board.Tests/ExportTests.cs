/*
 * Checks ExportAsync: the arguments it sends to the module's exportImage, how a script error
 * becomes an exception, and that exporting before the module import completes throws.
 */
using Bunit;
using Microsoft.JSInterop;
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board.Tests;

public class ExportTests : BoardTestBase
{
    [Fact]
    public async Task Export_names_the_file_and_keeps_the_first_line_of_a_script_error()
    {
        var cut = RenderBoard(NewBoard(1));
        var export = Controller.Setup<string>("exportImage", _ => true);
        export.SetResult("data:image/svg+xml,<svg/>");
        Assert.Equal("data:image/svg+xml,<svg/>",
            await cut.InvokeAsync(() => cut.Instance.ExportAsync(BoardExportFormat.Svg, new BoardExportOptions { FileName = " plan " })));
        Assert.Equal(new object[] { "svg", "plan.svg", 1f, 2f, true }, export.Invocations["exportImage"][0].Arguments);

        Controller.Setup<string>("exportImage", _ => true).SetException(new JSException("Drawing failed\n  at draw (board.js:3)"));
        // Only the first line of the script error's message is kept, and the stack text after the
        // newline is dropped.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => cut.InvokeAsync(() => cut.Instance.ExportAsync(BoardExportFormat.Png)));
        Assert.Equal("Drawing failed", error.Message);
    }

    [Fact]
    public async Task Export_before_the_board_is_ready_throws()
    {
        using var context = new BunitContext();
        // The import never gets a result, so the board never obtains its controller.
        context.JSInterop.AddInvocationHandler(new PendingImport());
        var cut = context.Render<PelremexBoard<string, string>>(p => p.Add(c => c.Board, NewBoard(1)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => cut.Instance.ExportAsync(BoardExportFormat.Png));
    }

    // The module import that has not answered yet.
    private sealed class PendingImport() : JSRuntimeInvocationHandlerBase<IJSObjectReference>(i => i.Identifier == "import", false);
}

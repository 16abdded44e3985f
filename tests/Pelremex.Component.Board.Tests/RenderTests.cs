using Bunit;
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board.Tests;

public class RenderTests : BoardTestBase
{
    [Fact]
    public void Board_shows_its_boxes_at_scaled_positions_and_a_line_per_segment()
    {
        var board = NewBoard();
        board.Scale = 0.5f;
        board.Relations.Add(Link("b0", "b1"));
        board.Relations.Add(Link("b1", "b2", (300, 200), (400, 200)));

        var cut = RenderBoard(board);

        var box = cut.Find("#b1");
        Assert.Contains("top:10px; left:110px; width:50px; height:30px;", box.GetAttribute("style"));
        Assert.Equal("Box 1", box.QuerySelector(".p-box-body")!.TextContent);
        Assert.Equal(3, cut.FindAll(".p-box").Count);
        Assert.Equal(4, cut.FindAll("line.p-line").Count);
        Assert.DoesNotContain("@on", cut.Markup);
    }
}

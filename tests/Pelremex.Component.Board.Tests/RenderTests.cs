/*
 * Renders boards and checks the markup: scaled box positions, one line per segment, arrow markers
 * and labels, curves and self-loops, search dimming, and boxes the host adds to the model
 * directly.
 */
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
        // At scale 0.5, b1 at (220, 20) and sized 100 by 60 is drawn at left 110 and top 10, 50 by
        // 30.
        Assert.Contains("top:10px; left:110px; width:50px; height:30px;", box.GetAttribute("style"));
        Assert.Equal("Box 1", box.QuerySelector(".p-box-body")!.TextContent);
        Assert.Equal(3, cut.FindAll(".p-box").Count);
        // The plain relation gives one segment and the one with two bends gives three.
        Assert.Equal(4, cut.FindAll("line.p-line").Count);
        // Event handlers are attached to the elements rather than written into the markup as text.
        Assert.DoesNotContain("@on", cut.Markup);
    }

    [Fact]
    public void Relations_draw_curves_self_loops_arrows_on_their_ends_and_labels_mid_line()
    {
        var board = NewBoard(); // centres (70, 50), (270, 50), (470, 50); the first line runs from 120, its arrow end
        board.Relations.Add(Link("b0", "b1"));
        board.Relations[0].Label = "uses";
        board.Relations.Add(Link("b1", "b2", (370, 150)));
        board.Relations[1].Arrow = RelationArrow.End;
        board.Relations.Add(Link("b2", "b2"));
        // The board-wide arrow is Start, and the second relation's own End setting replaces it for
        // that relation.
        var cut = RenderBoard(board, p => p.Add(c => c.RelationArrow, RelationArrow.Start));

        var first = cut.Find("g.p-relation[data-b=b1] line.p-line");
        Assert.NotNull(first.GetAttribute("marker-start"));
        Assert.Null(first.GetAttribute("marker-end"));
        var bent = cut.FindAll("g.p-relation[data-a=b1] line.p-line");
        Assert.Equal([null, "url(#" + board.Id + "-arrow)"], bent.Select(l => l.GetAttribute("marker-end")));
        Assert.All(bent, l => Assert.Null(l.GetAttribute("marker-start")));
        // The last segment runs from the bend (370, 150) toward b2's centre (470, 50), and b2's
        // bottom edge y = 80 is reached at x = 440.
        Assert.Equal(("440", "80"), (bent[1].GetAttribute("x2"), bent[1].GetAttribute("y2"))); // stops at the border
        Assert.StartsWith("M 520 56 C", cut.Find("path.p-line-self").GetAttribute("d"));
        // The label sits mid-line at (120 + 270) / 2 = 195, at y 50.
        Assert.Contains("left:195px; top:50px;", cut.Find(".p-relation-label").GetAttribute("style"));
        Assert.Equal("uses", cut.Find(".p-relation-label").TextContent.Trim());

        cut.Render(p => p.Add(c => c.LineStyle, RelationLineStyle.Curved));
        Assert.Equal(2, cut.FindAll("path.p-line[data-curve]").Count);
        // For a flat line both control points sit on the midpoint, 195.
        Assert.Equal("M 120 50 C 195 50 195 50 270 50", cut.Find("g.p-relation[data-b=b1] path.p-line").GetAttribute("d"));
    }

    [Fact]
    public async Task Search_dims_other_names_ignoring_accents_and_case_and_hides_them_from_area_selection()
    {
        var board = NewBoard();
        board.Boxes[0].BOX_NAME = "Álgebra";
        board.Boxes[1].BOX_NAME = "Física";
        board.Boxes[2].BOX_NAME = "Química";
        var cut = RenderBoard(board);
        string[] Dimmed() => cut.FindAll(".p-box.p-item-board-opacity").Select(b => b.Id!).ToArray();

        cut.Find(".p-board-search-cont button").Click();
        // FISI matches Física regardless of case and accent, so the other two boxes are dimmed.
        cut.Find(".p-board-search-cont input").Input("FISI");
        Assert.Equal(["b0", "b2"], Dimmed());
        cut.Find(".p-board-search-cont input").Input("físi");
        Assert.Equal(["b0", "b2"], Dimmed());

        await cut.InvokeAsync(() => cut.Instance.OnSelectArea(["b0", "b1"], false));
        // Dimmed boxes are left out of area selection: b0 from the first call and b2 from the
        // second, additive call, which leaves only b1.
        await cut.InvokeAsync(() => cut.Instance.OnSelectArea(["b2"], true));
        Assert.Equal(["b1"], Selected(cut));

        // Closing the search removes the input and the dimming.
        cut.Find(".p-board-search-cont button").Click();
        Assert.Empty(Dimmed());
        Assert.Empty(cut.FindAll(".p-board-search-cont input"));
    }

    [Fact]
    public async Task A_box_the_host_adds_is_drawn_and_undoable()
    {
        var board = NewBoard(1);
        var cut = RenderBoard(board);
        board.Boxes.Add(new Box<string> { Id = "added", BOX_NAME = "New", X = 300, Y = 300 });
        // Re-rendering picks up the box added to the model and records it as a history state,
        // which undo then removes.
        cut.Render();
        Assert.Contains("top:300px; left:300px;", cut.Find("#added").GetAttribute("style"));

        await cut.InvokeAsync(cut.Instance.UndoAsync);
        Assert.Equal(["b0"], board.Boxes.Select(b => b.Id));
        Assert.Empty(cut.FindAll("#added"));
    }
}

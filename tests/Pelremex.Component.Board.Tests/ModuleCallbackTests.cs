/*
 * Each test checks the model change, the host callbacks it raises and the re-rendered markup.
 * Relation keys are read from the rendered data-relation attribute, as the module would send them.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Pelremex.Entities.Basic.UI.Board;
using static Pelremex.Component.Board.PelremexBoard<string, string>;

namespace Pelremex.Component.Board.Tests;

// The [JSInvokable] methods called the way the script module calls them.
public class ModuleCallbackTests : BoardTestBase
{
    [Fact]
    public async Task OnDragEnd_moves_boxes_and_bends_then_reports_the_bends_before_the_board()
    {
        var board = NewBoard(2);
        board.Relations.Add(Link("b0", "b1", (150, 200)));
        var events = new List<string>();
        var cut = RenderBoard(board, p => p
            .Add(c => c.OnChangeVertices, r => events.Add("vertices " + r.BoxIdA))
            .Add(c => c.OnChangeBoard, b => events.Add("board")));

        await cut.InvokeAsync(() => cut.Instance.OnDragEnd(
            [new BoxGeometry { Id = "b1", X = 300, Y = 90, Width = 120, Height = 70 }],
            [new VertexGeometry { Id = "v-b0-b1-0", X = 160, Y = 210 }]));

        // Drag end carries the whole geometry, so width and height change along with the position.
        Assert.Equal((300f, 90f, 120f, 70f), (board.Boxes[1].X, board.Boxes[1].Y, board.Boxes[1].Width, board.Boxes[1].Height));
        Assert.Equal((160f, 210f), (board.Relations[0].Vertices[0].X, board.Relations[0].Vertices[0].Y));
        // OnChangeVertices fires for the relation before OnChangeBoard does.
        Assert.Equal(["vertices b0", "board"], events);
        Assert.Contains("top:90px; left:300px; width:120px; height:70px;", cut.Find("#b1").GetAttribute("style"));
    }

    [Fact]
    public async Task OnConnectEnd_adds_the_relation_unless_the_host_cancels()
    {
        var board = NewBoard(2);
        var cancel = false;
        var cut = RenderBoard(board, p => p.Add(c => c.OnConnect, e => e.Cancel = cancel));
        await cut.InvokeAsync(() => cut.Instance.OnConnectEnd("b0", "b1"));
        Assert.Equal(("b0", "b1"), (board.Relations[0].BoxIdA, board.Relations[0].BoxIdB));
        // A relation without bends draws a single segment.
        Assert.Single(cut.FindAll("line.p-line"));

        cancel = true;
        // Once the host sets Cancel, the relation is not added.
        await cut.InvokeAsync(() => cut.Instance.OnConnectEnd("b1", "b0"));
        Assert.Single(board.Relations);
    }

    [Fact]
    public async Task Bends_are_added_to_the_nearest_segment_and_removed_only_while_editing()
    {
        var board = NewBoard(2); // centres (70, 50) and (270, 50)
        board.Relations.Add(Link("b0", "b1", (170, 150)));
        var relation = board.Relations[0];
        var cut = RenderBoard(board);
        var key = cut.Find("g.p-relation").GetAttribute("data-relation")!;

        // With EditVertices off, adding a bend does nothing.
        await cut.InvokeAsync(() => cut.Instance.OnVertexAdd(key, 220, 100));
        Assert.Empty(relation.Vertices.Skip(1));

        cut.Render(p => p.Add(c => c.EditVertices, true));
        // The bend path runs (70, 50) → (170, 150) → (270, 50). (220, 100) lies on the second
        // segment, so it goes after the existing bend, and (110, 100) is nearest the first
        // segment, so it goes before it, with Order renumbered 0, 1, 2.
        await cut.InvokeAsync(() => cut.Instance.OnVertexAdd(key, 220, 100));
        await cut.InvokeAsync(() => cut.Instance.OnVertexAdd(key, 110, 100));
        Assert.Equal([(110f, 100f, 0), (170f, 150f, 1), (220f, 100f, 2)], relation.Vertices.Select(v => (v.X, v.Y, v.Order)));
        // Three bends give four segments.
        Assert.Equal(4, cut.FindAll("line.p-line").Count);

        // Removing the middle bend renumbers the remaining ones to 0 and 1.
        await cut.InvokeAsync(() => cut.Instance.OnVertexRemove("v-b0-b1-0"));
        Assert.Equal([(110f, 0), (220f, 1)], relation.Vertices.Select(v => (v.X, v.Order)));
        cut.Render(p => p.Add(c => c.EditVertices, false));
        // With editing off again, the removal is ignored.
        await cut.InvokeAsync(() => cut.Instance.OnVertexRemove(relation.Vertices[0].Id));
        Assert.Equal(2, relation.Vertices.Count);
    }

    [Fact]
    public async Task OnAnchorEnd_fixes_the_named_end_clamped_and_null_frees_it()
    {
        var board = NewBoard(2);
        board.Relations.Add(Link("b0", "b1"));
        var changes = new List<RelationAnchorChange<string>>();
        var cut = RenderBoard(board, p => p.Add(c => c.OnChangeAnchor, changes.Add));
        var key = cut.Find("g.p-relation").GetAttribute("data-relation")!;

        // X 1.4 is clamped to 1. On b1, at (220, 20) and sized 100 by 60, the end sits at 220 +
        // 100 × 1 = 320 and 20 + 60 × 0.25 = 35.
        await cut.InvokeAsync(() => cut.Instance.OnAnchorEnd(key, "b", 1.4f, 0.25f));
        Assert.Equal(new BoxAnchor(1, 0.25f), board.Relations[0].AnchorB);
        Assert.Null(board.Relations[0].AnchorA);
        Assert.Equal(("b", new BoxAnchor(1, 0.25f)), (changes[0].End, changes[0].Anchor));
        Assert.Equal(("320", "35"), (cut.Find("line.p-line").GetAttribute("x2"), cut.Find("line.p-line").GetAttribute("y2")));

        // Null fractions free the end and report a null anchor.
        await cut.InvokeAsync(() => cut.Instance.OnAnchorEnd(key, "b", null, null));
        Assert.Null(board.Relations[0].AnchorB);
        Assert.Null(changes[1].Anchor);
    }

    [Fact]
    public async Task Zoom_steps_by_a_tenth_inside_its_limits_and_not_at_all_when_not_allowed()
    {
        var board = NewBoard(1);
        var scales = new List<float>();
        var cut = RenderBoard(board, p => p.Add(c => c.OnChangeScale, scales.Add));
        // Wheel in goes from 1 to 1.1, then the opened panel's minus button goes to 1 and 0.9, and
        // the box width follows as 100 × 0.9 = 90 px.
        await cut.InvokeAsync(() => cut.Instance.OnWheelZoom(true));
        cut.Find(".p-bz-arrow-open-content").Click();
        cut.Find(".pelremex-minus").Click();
        cut.Find(".pelremex-minus").Click();
        Assert.Equal([1.1f, 1f, 0.9f], scales);
        Assert.Equal("0.9", cut.Find("[role=application]").GetAttribute("data-scale"));
        Assert.Contains("width:90px;", cut.Find("#b0").GetAttribute("style"));

        board.Scale = 2.9f;
        // From 2.9 the wheel's step is not taken, so the scale stays where it is.
        await cut.InvokeAsync(() => cut.Instance.OnWheelZoom(true));
        Assert.Equal(2.9f, board.Scale);

        cut.Render(p => p.Add(c => c.AllowChangeScale, false));
        // With AllowChangeScale false, the wheel does nothing and the minus control is not
        // rendered.
        await cut.InvokeAsync(() => cut.Instance.OnWheelZoom(false));
        Assert.Equal(2.9f, board.Scale);
        Assert.Empty(cut.FindAll(".pelremex-minus"));
    }

    [Fact]
    public void A_right_click_opens_the_host_menu_outside_the_margin_only()
    {
        var opened = new List<Position>();
        var cut = RenderBoard(NewBoard(1), p => p
            .Add(c => c.ShowBoardContextMenu, true)
            .Add(c => c.BoardContextMenu, b => b.AddMarkupContent(0, "<span class=\"host-menu\">Arrange</span>"))
            .Add(c => c.OnOpenBoardContextMenu, opened.Add));

        // Each call registers a new answer for pointToBoard. At x 5 the point is inside the left
        // margin, so no menu opens.
        AnswerPointToBoard(5, 40);
        cut.Find("[role=application]").ContextMenu(new MouseEventArgs { ClientX = 5, ClientY = 40 });
        Assert.Empty(cut.FindAll(".p-board-context-menu"));

        AnswerPointToBoard(50, 40);
        cut.Find("[role=application]").ContextMenu(new MouseEventArgs { ClientX = 50, ClientY = 40 });
        Assert.Equal("Arrange", cut.Find(".p-board-context-menu .host-menu").TextContent);
        // The menu is placed at the board point, the host receives that point, and the module is
        // asked once to fit the menu.
        Assert.Contains("left:50px; top:40px;", cut.Find(".p-board-context-menu").GetAttribute("style"));
        Assert.Equal((50f, 40f), (Assert.Single(opened).X, opened[0].Y));
        Assert.Single(Controller.Invocations["fitMenu"]);
    }
}

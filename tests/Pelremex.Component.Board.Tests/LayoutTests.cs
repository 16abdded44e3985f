/*
 * Checks ArrangeAsync on two separate groups, one of them containing a cycle, and that the result
 * starts from the margins and leaves no two boxes overlapping.
 */
using Bunit;
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board.Tests;

public class LayoutTests : BoardTestBase
{
    [Fact]
    public async Task Arrange_layers_linked_boxes_without_overlap_through_a_cycle_wrapping_groups_from_the_margins()
    {
        var board = NewBoard(6);
        board.Relations.Add(Link("b0", "b1"));
        board.Relations.Add(Link("b0", "b2"));
        board.Relations.Add(Link("b1", "b3"));
        board.Relations.Add(Link("b3", "b0"));
        board.Relations.Add(Link("b4", "b5"));
        // Group one is b0 → b1, b0 → b2, b1 → b3 and b3 → b0, and group two is b4 → b5. The
        // margins are raised to 50 and 30 so the test can see that the layout starts from them.
        var cut = RenderBoard(board, p => p.Add(c => c.MinLeft, 50f).Add(c => c.MinTop, 30f));

        await cut.InvokeAsync(() => cut.Instance.ArrangeAsync(new BoardLayoutOptions { MaxWidth = 300, Animate = false }));

        var box = board.Boxes.ToDictionary(b => b.Id);
        Assert.Equal((50f, 30f), (board.Boxes.Min(b => b.X), board.Boxes.Min(b => b.Y)));
        Assert.True(box["b0"].Y < box["b1"].Y && box["b1"].Y < box["b3"].Y);
        Assert.Equal(box["b1"].Y, box["b2"].Y);
        Assert.Equal(50f, box["b4"].X);
        Assert.True(box["b4"].Y > box["b3"].Y + box["b3"].Height, "the second group wraps to a new row");
        foreach (var a in board.Boxes)
        {
            foreach (var b in board.Boxes.Where(b => b != a))
            {
                // The comparisons are strict, so boxes that only touch at an edge don't count as
                // overlapping.
                Assert.False(a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height,
                    $"{a.Id} overlaps {b.Id}");
            }
        }
        Assert.Contains($"top:{box["b3"].Y}px;", cut.Find("#b3").GetAttribute("style"));
    }
}

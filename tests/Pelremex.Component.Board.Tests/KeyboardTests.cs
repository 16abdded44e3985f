/*
 * Drives the board through OnBoardKey and OnSelectArea and then checks the board model. Arrow keys
 * move the selected boxes by 5, or by 20 with Shift, held at the margins. Arrow moves add history
 * states that undo and redo walk, and copy, paste and duplicate add offset copies that are
 * reported through OnBoxesAdded.
 */
using Bunit;
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board.Tests;

// Keys as the module reports them, the undo history and the clipboard.
public class KeyboardTests : BoardTestBase
{
    [Fact]
    public async Task Keys_select_move_the_selection_with_its_bends_and_clear()
    {
        var board = NewBoard();
        board.Relations.Add(Link("b0", "b1", (150, 200)));
        board.Relations.Add(Link("b1", "b2", (350, 200)));
        var cut = RenderBoard(board);

        await Key(cut, "a", ctrl: true);
        Assert.Equal(["b0", "b1", "b2"], Selected(cut));

        // The selection is replaced by b0 and b1 before the moves, so b2 and the bend between b1
        // and b2 stay put.
        await cut.InvokeAsync(() => cut.Instance.OnSelectArea(["b0", "b1"], false));
        await Key(cut, "ArrowRight");
        await Key(cut, "ArrowUp", shift: true);
        Assert.Equal((25f, 10f), (board.Boxes[0].X, board.Boxes[0].Y)); // 20 up from 20 stops at MinTop
        Assert.Equal((225f, 10f), (board.Boxes[1].X, board.Boxes[1].Y));
        Assert.Equal((420f, 20f), (board.Boxes[2].X, board.Boxes[2].Y));
        // The bend between b0 and b1 moves with both of its boxes by (+5, −20) to (155, 180), and
        // it is not held at the margin as the boxes are.
        Assert.Equal((155f, 180f), (board.Relations[0].Vertices[0].X, board.Relations[0].Vertices[0].Y));
        Assert.Equal((350f, 200f), (board.Relations[1].Vertices[0].X, board.Relations[1].Vertices[0].Y));
        // Shift+Left would take b0 from 25 to 5, which is below the left margin of 10.
        await Key(cut, "ArrowLeft", shift: true);
        Assert.Equal(10f, board.Boxes[0].X); // MinLeft

        await Key(cut, "Escape");
        Assert.Empty(Selected(cut));
    }

    [Fact]
    public async Task Delete_removes_the_selection_with_its_relations_unless_the_host_handles_it()
    {
        var board = NewBoard();
        board.Relations.Add(Link("b0", "b1"));
        board.Relations.Add(Link("b1", "b2"));
        BoardRemovedEventArgs<string, string>? removed = null;
        var cut = RenderBoard(board, p => p.Add(c => c.OnBoxesRemoved, e => removed = e));
        await cut.InvokeAsync(() => cut.Instance.OnSelectArea(["b0"], false));
        // Deleting b0 also drops the b0–b1 relation, and both removals are reported to
        // OnBoxesRemoved.
        await Key(cut, "Delete");
        Assert.Equal(["b1", "b2"], board.Boxes.Select(b => b.Id));
        Assert.Equal("b1", Assert.Single(board.Relations).BoxIdA);
        Assert.Equal("b0", Assert.Single(removed!.Boxes).Id);
        Assert.Equal("b1", Assert.Single(removed.Relations).BoxIdB);
        Assert.Equal(2, cut.FindAll(".p-box").Count);

        var hostDeletes = 0;
        cut.Render(p => p.Add(c => c.OnKeyDownDelete, () => hostDeletes++));
        await cut.InvokeAsync(() => cut.Instance.OnSelectArea(["b1"], false));
        // Once OnKeyDownDelete is set, Delete calls it instead and the board keeps its boxes.
        await Key(cut, "Delete");
        Assert.Equal(1, hostDeletes);
        Assert.Equal(2, board.Boxes.Count);
    }

    [Fact]
    public async Task Undo_and_redo_restore_positions_within_the_history()
    {
        var board = NewBoard(2);
        var cut = RenderBoard(board);
        await cut.InvokeAsync(() => cut.Instance.OnSelectArea(["b0"], false));
        await Key(cut, "ArrowDown");
        await Key(cut, "ArrowDown");
        Assert.Equal(30f, board.Boxes[0].Y);
        var info = cut.Instance.GetHistoryInfo();
        // The first state plus two moves makes three states (Y 20, 25 and 30), with the current
        // one at index 2.
        Assert.Equal((true, false, 2, 3), (info.CanUndo, info.CanRedo, info.CurrentIndex, info.TotalStates));

        await Key(cut, "z", ctrl: true);
        Assert.Equal(25f, board.Boxes[0].Y);
        // Undo also re-renders the box at its restored position.
        Assert.Contains("top:25px;", cut.Find("#b0").GetAttribute("style"));
        await cut.InvokeAsync(cut.Instance.UndoAsync);
        await cut.InvokeAsync(cut.Instance.UndoAsync); // stops at the first state
        Assert.Equal(20f, board.Boxes[0].Y);
        Assert.False(cut.Instance.GetHistoryInfo().CanUndo);
        await Key(cut, "y", ctrl: true);
        await cut.InvokeAsync(cut.Instance.RedoAsync);
        Assert.Equal(30f, board.Boxes[0].Y);
        Assert.False(cut.Instance.GetHistoryInfo().CanRedo);
    }

    [Fact]
    public async Task LongMemory_caps_the_history()
    {
        var board = NewBoard(1);
        var cut = RenderBoard(board, p => p.Add(c => c.LongMemory, 3));
        await Key(cut, "a", ctrl: true);
        // Five moves take X from 20 to 45 in steps of 5, but the cap of 3 keeps only the states at
        // 35, 40 and 45, so undo stops at 35.
        for (var i = 0; i < 5; i++) await Key(cut, "ArrowRight");
        Assert.Equal(3, cut.Instance.GetHistoryInfo().TotalStates);
        for (var i = 0; i < 5; i++) await cut.InvokeAsync(cut.Instance.UndoAsync);
        Assert.Equal(35f, board.Boxes[0].X);
    }

    [Fact]
    public async Task Copy_and_paste_cascade_the_copies_with_their_relations_and_duplicate_copies_again()
    {
        var board = NewBoard();
        board.Relations.Add(Link("b0", "b1", (150, 200)));
        board.Relations.Add(Link("b1", "b2"));
        var added = new List<IReadOnlyList<Box<string>>>();
        var cut = RenderBoard(board, p => p.Add(c => c.OnBoxesAdded, boxes => added.Add(boxes)));
        await cut.InvokeAsync(() => cut.Instance.OnSelectArea(["b0", "b1"], false));
        await Key(cut, "c", ctrl: true);
        // Each paste is offset by a further 20: the first at (40, 40) and (240, 40), the second at
        // (60, 60) and (260, 60).
        await Key(cut, "v", ctrl: true);
        await Key(cut, "v", ctrl: true);

        Assert.Equal(7, board.Boxes.Count);
        Assert.Equal([(40f, 40f, "Box 0"), (240f, 40f, "Box 1"), (60f, 60f, "Box 0"), (260f, 60f, "Box 1")],
            board.Boxes.Skip(3).Select(b => (b.X, b.Y, b.BOX_NAME)));
        // Only the b0–b1 relation has both ends copied, so each paste adds one relation whose bend
        // is shifted by 20 to (170, 220), and b1–b2 is not copied.
        var copied = board.Relations[2];
        Assert.Equal((board.Boxes[3].Id, board.Boxes[4].Id), (copied.BoxIdA, copied.BoxIdB));
        Assert.Equal((170f, 220f), (copied.Vertices[0].X, copied.Vertices[0].Y));
        Assert.Equal(4, board.Relations.Count);
        Assert.Equal(board.Boxes.Skip(5), added[1]);
        // The boxes of the latest paste become the selection.
        Assert.Equal(added[1].Select(b => b.Id), Selected(cut));

        // Ctrl+D duplicates the current selection, which is the second paste at 60 and 260,
        // another 20 along to 80 and 280, and reports it as a third addition.
        await Key(cut, "d", ctrl: true);
        Assert.Equal(9, board.Boxes.Count);
        Assert.Equal([80f, 280f], board.Boxes.Skip(7).Select(b => b.X));
        Assert.Equal(3, added.Count);
    }
}

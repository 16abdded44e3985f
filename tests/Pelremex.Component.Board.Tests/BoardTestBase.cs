/*
 * Base for the board tests: each test renders PelremexBoard against bUnit's JS interop, where the
 * module import and its create call are answered, so the board gets a controller to call. Helpers
 * build a row of boxes and relations with bends, send keys, read the selection from the markup and
 * register an answer for the module's pointToBoard call.
 */
using System.Reflection;
using Bunit;
using Pelremex.Component.Board;
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board.Tests;

/// <summary>
/// Renders PelremexBoard the way a host page does, with the script module answered by bUnit.
/// </summary>
public abstract class BoardTestBase : BunitContext
{
    protected readonly BunitJSModuleInterop Controller;

    protected BoardTestBase()
    {
        // The import is matched by path prefix only, so any version query string after ?v= is
        // accepted.
        var module = JSInterop.SetupModule(i => i.Identifier == "import"
            && ((string)i.Arguments[0]!).StartsWith("./_content/Pelremex.Component.Board/PelremexBoard.razor.js?v="));
        Controller = module.SetupModule("create", _ => true);
        // Loose mode lets calls without a setup return default values, so tests only set up the
        // calls they check.
        Controller.Mode = JSRuntimeMode.Loose;
    }

    protected static Board<string, string> NewBoard(int boxes = 3)
    {
        var board = new Board<string, string>();
        for (var i = 0; i < boxes; i++)
        {
            // Boxes sit 200 apart in a row, each 100 by 60: b0 at (20, 20), b1 at (220, 20), b2 at
            // (420, 20), so their centres are (70, 50), (270, 50) and (470, 50).
            board.Boxes.Add(new Box<string> { Id = "b" + i, BOX_NAME = "Box " + i, X = 20 + 200 * i, Y = 20, Width = 100, Height = 60 });
        }
        return board;
    }

    /// <summary>
    /// Bend ids follow v-{a}-{b}-{index} and Order is the bend's position in the argument list,
    /// which tests use to find or remove a bend.
    /// </summary>
    protected static Relation<string> Link(string a, string b, params (float X, float Y)[] bends) => new()
    {
        BoxIdA = a,
        BoxIdB = b,
        Vertices = bends.Select((p, i) => new Vertex { Id = $"v-{a}-{b}-{i}", X = p.X, Y = p.Y, Order = i }).ToList()
    };

    protected static Task Key(IRenderedComponent<PelremexBoard<string, string>> cut, string key, bool ctrl = false, bool shift = false) =>
        cut.InvokeAsync(() => cut.Instance.OnBoardKey(key, ctrl, shift));

    protected static string[] Selected(IRenderedComponent<PelremexBoard<string, string>> cut) =>
        cut.FindAll(".p-box.p-box-selected").Select(b => b.Id!).ToArray();

    /// <summary>
    /// Answers the module's pointToBoard with a point at (x, y) of the board's view.
    /// </summary>
    protected void AnswerPointToBoard(double x, double y)
    {
        // BoardPoint is a non-public nested type of the generic board, so it is reached through
        // reflection and closed over the same two type arguments.
        var type = typeof(PelremexBoard<string, string>).GetNestedType("BoardPoint", BindingFlags.NonPublic)!
            .MakeGenericType(typeof(string), typeof(string));
        var point = Activator.CreateInstance(type)!;
        foreach (var (name, value) in new[] { ("X", x), ("Y", y), ("ViewX", x), ("ViewY", y) })
        {
            type.GetProperty(name)!.SetValue(point, value);
        }
        // The generic Setup overload that takes a matcher has to be picked by its parameter types
        // and closed over BoardPoint at run time, because that type can't be named in code.
        var setup = typeof(BunitJSInteropSetupExtensions).GetMethods().Single(m => m.Name == "Setup"
            && m.GetParameters().Select(p => p.ParameterType).SequenceEqual([typeof(BunitJSInterop), typeof(string), typeof(InvocationMatcher)]));
        var handler = setup.MakeGenericMethod(type).Invoke(null, [Controller, "pointToBoard", (InvocationMatcher)(_ => true)])!;
        handler.GetType().GetMethod("SetResult")!.Invoke(handler, [point]);
    }

    protected IRenderedComponent<PelremexBoard<string, string>> RenderBoard(Board<string, string> board,
        Action<ComponentParameterCollectionBuilder<PelremexBoard<string, string>>>? parameters = null) =>
        Render<PelremexBoard<string, string>>(p =>
        {
            p.Add(c => c.Board, board);
            p.Add(c => c.BoxRender, box => b => b.AddContent(0, box.BOX_NAME));
            parameters?.Invoke(p);
        });
}

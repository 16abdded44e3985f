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
        var module = JSInterop.SetupModule(i => i.Identifier == "import"
            && ((string)i.Arguments[0]!).StartsWith("./_content/Pelremex.Component.Board/PelremexBoard.razor.js?v="));
        Controller = module.SetupModule("create", _ => true);
        Controller.Mode = JSRuntimeMode.Loose;
    }

    protected static Board<string, string> NewBoard(int boxes = 3)
    {
        var board = new Board<string, string>();
        for (var i = 0; i < boxes; i++)
        {
            board.Boxes.Add(new Box<string> { Id = "b" + i, BOX_NAME = "Box " + i, X = 20 + 200 * i, Y = 20, Width = 100, Height = 60 });
        }
        return board;
    }

    protected static Relation<string> Link(string a, string b, params (float X, float Y)[] bends) => new()
    {
        BoxIdA = a,
        BoxIdB = b,
        Vertices = bends.Select((p, i) => new Vertex { Id = $"v-{a}-{b}-{i}", X = p.X, Y = p.Y, Order = i }).ToList()
    };

    protected IRenderedComponent<PelremexBoard<string, string>> RenderBoard(Board<string, string> board,
        Action<ComponentParameterCollectionBuilder<PelremexBoard<string, string>>>? parameters = null) =>
        Render<PelremexBoard<string, string>>(p =>
        {
            p.Add(c => c.Board, board);
            p.Add(c => c.BoxRender, box => b => b.AddContent(0, box.BOX_NAME));
            parameters?.Invoke(p);
        });
}

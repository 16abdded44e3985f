/*
 * The tests here need no module setup, so the class derives from BunitContext directly, and each
 * test adds the authorization or services it uses itself.
 */
using Bunit;
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board.Tests;

// MenuOpion, the controls from other versions and the board extensions.
public class ControlTests : BunitContext
{
    [Fact]
    public void MenuOpion_is_enabled_for_its_roles_disabled_for_others_and_open_without_authorization()
    {
        // The signed-in user holds only the role Viewer, which decides which of the options below
        // are enabled.
        var auth = AddAuthorization();
        auth.SetAuthorized("ana");
        auth.SetRoles("Viewer");
        var clicks = 0;
        IRenderedComponent<MenuOpion> Option(string roles, bool needAuthorize = true) => Render<MenuOpion>(p => p
            .Add(c => c.Text, "Delete").Add(c => c.Roles, roles).Add(c => c.NeedAuthorize, needAuthorize)
            .Add(c => c.OnClick, () => clicks++));

        Option("Viewer").Find(".p-board-menu-option").Click();
        Assert.Equal(1, clicks);
        // Editor isn't among the user's roles, so the option gets the disabled class and no click
        // handler, and bUnit throws when the element is clicked.
        var denied = Option("Editor").Find(".p-board-menu-option");
        Assert.Contains("pbm-disable-option", denied.ClassName);
        Assert.Throws<MissingEventHandlerException>(() => denied.Click());

        auth.SetNotAuthorized();
        // With NeedAuthorize false the role list is not checked, so the click counts even with no
        // signed-in user.
        Option("Editor", needAuthorize: false).Find(".p-board-menu-option").Click();
        Assert.Equal(2, clicks);
    }

    [Fact]
    public async Task Controls_from_other_versions_render_with_the_board_services()
    {
        await using var context = new BunitContext(); // BoardJsInterop is disposed asynchronously
        context.Services.AddPelremexBoard();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        var line = context.Render<LineCompnent>(p => p.Add(c => c.Line, new Line { X1 = 1.5f, Y1 = 2, X2 = 30, Y2 = 40 }).Add(c => c.Scale, 2f));
        // Coordinates are multiplied by Scale: x1 is 1.5 × 2 = 3 and y2 is 40 × 2 = 80.
        Assert.Equal(("3", "80"), (line.Find("line.p-line").GetAttribute("x1"), line.Find("line.p-line").GetAttribute("y2")));
        line.Render(); // the first re-render takes the snapshot that later ones compare against
        // Turning DiscontinueLine on after the snapshot switches the stroke to the dash pattern
        // 3,2.
        line.Render(p => p.Add(c => c.DiscontinueLine, true));
        Assert.Equal("3,2", line.Find("line.p-line").GetAttribute("stroke-dasharray"));
        var rect = context.Render<RectComponent>(p => p.Add(c => c.Rect, new BoxSettings { X = 10, Y = 20, Width = 200, Height = 100 }).Add(c => c.Scale, 0.5f));
        Assert.Equal(("75", "30", "50"), (rect.Find("rect").GetAttribute("x"), rect.Find("rect").GetAttribute("y"), rect.Find("rect").GetAttribute("width")));
        rect.Render();
        rect.Render(p => p.Add(c => c.DiscontinueLine, true));
        Assert.Equal("3,2", rect.Find("rect").GetAttribute("stroke-dasharray"));

        (string, float, float) moved = default;
        context.Render<JSInvokableComponent>(p => p.Add(c => c.UpdateBoxPosition, e => moved = e));
        // The static entry strips the leading # from the element id, so #a reaches the callback as
        // a.
        await JSInvokableComponent.InvokableUpdateBoxPosition("#a", 1, 2);
        Assert.Equal(("a", 1f, 2f), moved);
        await context.DisposeComponentsAsync(); // a disposed control no longer receives the script's events
        // After disposal this call must leave the earlier value in place.
        await JSInvokableComponent.InvokableUpdateBoxPosition("#b", 3, 4);
        Assert.Equal(("a", 1f, 2f), moved);
    }

    [Fact]
    public void Extensions_fold_accents_and_draw_a_relation_only_in_its_direction()
    {
        // ReplaceAcent lowercases and strips accents, and returns an empty string for null.
        Assert.Equal("aeiounu x", "ÁÉÍÓÚÑÜ X".ReplaceAcent());
        Assert.Equal("", ((string)null!).ReplaceAcent());
        var a = new BoxSettings { Id = "a", X = 10, Y = 0, Width = 40, Height = 20 };
        var b = new BoxSettings { Id = "b", X = 100, Y = 50, Width = 20, Height = 20 };
        var relation = new RelationSettings { BoxIdA = "a", BoxIdB = "b" };
        // The line joins the box centres, a at (10 + 40 / 2, 0 + 20 / 2) = (30, 10) and b at (100
        // + 10, 50 + 10) = (110, 60), and is named a_b.
        var line = relation.CalculateLine(a, b);
        Assert.Equal(("a_b", 30f, 10f, 110f, 60f), (line.Id, line.X1, line.Y1, line.X2, line.Y2));
        // Passing the boxes in the opposite order to BoxIdA and BoxIdB gives no line.
        Assert.Null(relation.CalculateLine(b, a));
    }
}

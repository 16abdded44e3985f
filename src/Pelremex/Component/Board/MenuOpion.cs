/*
 * Renders one clickable menu option made of an icon, a text label and an optional
 * keyboard-shortcut hint, optionally followed by a separator. When NeedAuthorize is true, the
 * option sits inside an AuthorizeView limited by Roles. Authorized users then see it enabled or
 * disabled according to Status, while everyone else always sees it disabled. With NeedAuthorize
 * false, Status alone decides.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelremex.Component.Board;

public class MenuOpion : ComponentBase
{
    [Parameter]
    public bool HasSeparator { get; set; }

    [Parameter]
    public string? Roles { get; set; }

    [Parameter]
    public string? Icon { get; set; }

    [Parameter]
    public string? IconBackground { get; set; }

    [Parameter]
    public string? IconColor { get; set; }

    /// <summary>
    /// Builds an inline style for the icon. IconBackground "red" with no IconColor gives
    /// "background:red;color:#ffffff;", IconColor "blue" alone gives "color:blue;", and neither
    /// gives null.
    /// </summary>
    private string? IconStyle
    {
        get
        {
            var hasBackground = !string.IsNullOrWhiteSpace(IconBackground);
            // A background without an explicit color falls back to white text.
            var color = string.IsNullOrWhiteSpace(IconColor) ? (hasBackground ? "#ffffff" : null) : IconColor;
            var style = (hasBackground ? $"background:{IconBackground};" : null) +
                        (color == null ? null : $"color:{color};");
            return string.IsNullOrEmpty(style) ? null : style;
        }
    }

    [Parameter]
    public string Text { get; set; } = null!;

    [Parameter]
    public string? KeyboardShortcut { get; set; }

    [Parameter]
    public EventCallback OnClick { get; set; }

    [Parameter]
    public bool NeedAuthorize { get; set; } = true;

    [Parameter]
    public bool Status { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (NeedAuthorize)
        {
            __builder.OpenComponent<AuthorizeView>(0);
            __builder.AddComponentParameter(1, "Roles", Roles);
            // The authorization context is not used. Authorized users get the option enabled only
            // when Status is true.
            __builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(context => builder => RenderOption(builder, Status)));
            // Users who are not authorized always get a disabled option.
            __builder.AddAttribute(3, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => builder => RenderOption(builder, false)));
            __builder.CloseComponent();
        }
        else
        {
            RenderOption(__builder, Status);
        }

        if (HasSeparator)
        {
            // The separator is emitted regardless of authorization.
            __builder.AddMarkupContent(4, "<div class=\"pbm-separator\"></div>");
        }
    }

    /// <summary>
    /// The sequence numbers start at 10 so they do not clash with the 0 to 4 used by the caller,
    /// since the option can be written straight into the same builder.
    /// </summary>
    private void RenderOption(RenderTreeBuilder builder, bool enabled)
    {
        builder.OpenElement(10, "div");
        if (enabled)
        {
            builder.AddAttribute(11, "class", "p-board-menu-option");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        }
        else
        {
            // A disabled option gets no onclick, so clicking it does nothing.
            builder.AddAttribute(13, "class", "p-board-menu-option pbm-disable-option");
        }

        builder.OpenElement(14, "i");
        builder.AddAttribute(15, "class", Icon);
        builder.AddAttribute(16, "style", IconStyle);
        builder.CloseElement();
        builder.AddContent(17, " ");
        builder.AddContent(18, Text);
        if (!string.IsNullOrEmpty(KeyboardShortcut))
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "a-key-boards-shortcut");
            builder.AddContent(21, KeyboardShortcut);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

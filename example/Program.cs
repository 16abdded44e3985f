using Example.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Pelremex.Component.Board;

var builder = WebApplication.CreateBuilder(args);
// An exported image comes back from the board's script as a data URL, larger than the default
// 32 KB message.
builder.Services.AddRazorComponents().AddInteractiveServerComponents()
    .AddHubOptions(options => options.MaximumReceiveMessageSize = 16 * 1024 * 1024);
builder.Services.AddPelremexBoard();
builder.Services.AddAuthorizationCore();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddScoped<AuthenticationStateProvider, SignedInUser>();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();

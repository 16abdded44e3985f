// Stand-in for the host's sign-in service: one signed-in user, "editor", with the role Editor.
// It checks nothing; a real host puts its own AuthenticationStateProvider here.
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;

public class SignedInUser : AuthenticationStateProvider
{
    public override Task<AuthenticationState> GetAuthenticationStateAsync() =>
        Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.Name, "editor"), new Claim(ClaimTypes.Role, "Editor")], "stand-in"))));
}

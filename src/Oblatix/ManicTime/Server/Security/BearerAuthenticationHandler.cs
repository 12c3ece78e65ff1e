/*
 * Authenticates requests whose Authorization header carries a Bearer token by comparing it with
 * each user's stored token after TripleDesCipher decryption. A match stores the user in
 * HttpContext.Items, where UserAccessor reads it, and signs in a principal holding the user id.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Signs in the user whose decrypted token is the bearer token that the token endpoint handed out.
/// </summary>
public class BearerAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IUserDatabase userDatabase)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Bearer";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        // The prefix is compared case-insensitively; a header without it gives NoResult, so the
        // request goes on unauthenticated instead of failing.
        if (!header.StartsWith(SchemeName + " ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();

        // Drops the 7 characters of "Bearer " and trims surrounding spaces.
        var token = header[(SchemeName.Length + 1)..].Trim();
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All, Context.RequestAborted);
        var user = users.FirstOrDefault(a => a.Token != null && TripleDesCipher.Decrypt(a.Token) == token);
        if (user == null)
            return AuthenticateResult.Fail("Unknown token.");

        Context.Items[typeof(ServerUser)] = user;
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString())], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    /// <summary>
    /// Challenges get 401 with a WWW-Authenticate: Bearer header and no body.
    /// </summary>
    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = 401;
        Response.Headers.WWWAuthenticate = SchemeName;
        return Task.CompletedTask;
    }
}

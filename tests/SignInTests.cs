/*
 * Covers the token endpoint and bearer authentication from end to end over HTTP. A valid password
 * yields a token, and malformed or failed requests get a 400 with an OAuth 2.0 error code. A call
 * without a token gets a Bearer challenge that links to the token endpoint, and a token acts with
 * its own user's permissions. Each test creates and disposes its own server factory, so no state
 * is shared between tests.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SignInTests
{
    [Fact]
    public async Task TokenEndpointGivesTheTokenOfTheRightPassword()
    {
        // The using declaration disposes the factory, and with it the test host, when the method
        // returns.
        using var server = new ServerFactory();
        await server.AddAdministratorAsync();

        // The username differs in case from the administrator that was added, so the token lookup
        // must ignore case.
        var response = await server.RequestTokenAsync("Admin@Example.com", "Secret-1");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.False(string.IsNullOrEmpty(JObject.Parse(await response.Content.ReadAsStringAsync())["token"]?.ToString()));
    }

    [Fact]
    public async Task TokenEndpointRefusesBadRequests()
    {
        using var server = new ServerFactory();
        await server.AddAdministratorAsync();
        var client = server.CreateClient();

        // Every refusal is checked for status 400 first, then reduced to its error field so each
        // case below fits on one line.
        async Task<string?> ErrorOf(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync())["error"]?.ToString();
        }

        // A plain GET carries no form body, so it is rejected as a malformed request before any
        // grant type is looked at.
        Assert.Equal("invalid_request", await ErrorOf(await client.GetAsync("/api/token")));
        Assert.Equal("unsupported_grant_type", await ErrorOf(await client.PostAsync("/api/token",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials" }))));
        // An empty password counts as a missing parameter, which gives invalid_request rather than
        // invalid_grant.
        Assert.Equal("invalid_request", await ErrorOf(await server.RequestTokenAsync("admin@example.com", "")));
        // A wrong password and an unknown user give the same invalid_grant, so the response does
        // not show whether the account exists.
        Assert.Equal("invalid_grant", await ErrorOf(await server.RequestTokenAsync("admin@example.com", "wrong")));
        Assert.Equal("invalid_grant", await ErrorOf(await server.RequestTokenAsync("nobody@example.com", "Secret-1")));

        var userService = server.Resolve<UserService>();
        // Once the account is locked, even the correct password is refused with invalid_grant.
        await userService.LockUserAsync(userService.CreateUserSource("admin@example.com", lockSecret: "locked"), CancellationToken.None);
        Assert.Equal("invalid_grant", await ErrorOf(await server.RequestTokenAsync("admin@example.com", "Secret-1")));
    }

    [Fact]
    public async Task CallWithoutTokenIsChallengedWithTheTokenLink()
    {
        using var server = new ServerFactory();

        // No Authorization header is sent to a protected UI endpoint.
        var response = await server.CreateClient().GetAsync("/ui-api/license");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("Bearer", response.Headers.WwwAuthenticate.Single().Scheme);
        // Besides the Bearer challenge header, the body gives a link whose href is the absolute
        // token address built on the test host.
        var link = JObject.Parse(await response.Content.ReadAsStringAsync())["links"]![0]!;
        Assert.Equal("manictime/token", link["rel"]!.ToString());
        Assert.Equal("http://localhost/api/token", link["href"]!.ToString());
    }

    [Fact]
    public async Task BearerTokenReachesActionsAsItsUser()
    {
        using var server = new ServerFactory();
        await server.AddAdministratorAsync();
        await server.AddUserAsync("user@example.com");

        var asAdministrator = await server.SignInAsync();
        var asUser = await server.SignInAsync("user@example.com");

        Assert.Equal(HttpStatusCode.OK, (await asAdministrator.GetAsync("/ui-api/setup")).StatusCode);
        // The ordinary user's token is authenticated, so the refusal is 403 Forbidden rather than
        // 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await asUser.GetAsync("/ui-api/setup")).StatusCode);
    }

    [Fact]
    public async Task AddAdministratorLeavesAnExistingUserAlone()
    {
        using var server = new ServerFactory();
        await server.AddAdministratorAsync();

        // A second call with another password for the same administrator must neither add a user
        // nor change the stored password.
        await server.AddAdministratorAsync(password: "Other-2");

        Assert.Single(await server.Resolve<IUserDatabase>().GetAllUsersAsync(CancellationToken.None));
        Assert.Equal(HttpStatusCode.OK, (await server.RequestTokenAsync("admin@example.com", "Secret-1")).StatusCode);
    }
}

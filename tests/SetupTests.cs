/*
 * Checks the setup endpoint, which turns posted form values into a tracker settings file, returns
 * that file as a download, stores it and serves it back. The tests also cover how a stored client
 * password is handled, how the user-check endpoint classifies names, and that each of the three
 * setup routes refuses a user without administrator rights. Every test builds its data through the
 * shared server factory and then signs in before calling the endpoints.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Users;

namespace Server.Tests;

public class SetupTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own server, and
    /// Dispose releases that server when the test ends.
    /// </summary>
    private readonly ServerFactory _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task SetupFileIsMadeStoredAndShown()
    {
        await _server.AddAdministratorAsync();
        var client = await _server.SignInAsync();

        // The server URL is padded with spaces and ends in a slash, and the custom folder option
        // is paired with an explicit folder. This lets the asserts below show which parts are
        // trimmed and which are kept.
        var response = await client.PostAsJsonAsync("/ui-api/setup", new
        {
            dataFolderOption = "custom", dataFolder = "D:\\Data", serverUrl = " http://server:8080/ ",
            sendAsFollowingUser = true, clientUsername = "admin@example.com"
        });

        // The POST answers with the settings file itself as an attachment, so its body is parsed
        // as the file and is not a status object.
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition?.ToString());
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("D:\\Data", file["paths"]!["dataDir"]!.ToString());
        Assert.Equal("http://server:8080/", file["server"]!["url"]!.ToString());
        Assert.Equal("admin@example.com", file["server"]!["username"]!.ToString());
        // When the file sends as a named user under the default authentication, it carries an
        // access token and leaves the password key out altogether.
        Assert.NotNull(file["server"]!["accessToken"]);
        Assert.Null(file["server"]!["password"]);
        // The GET returns the stored copy, which carries an override marker that the downloaded
        // file is not checked for.
        var stored = JObject.Parse(await client.GetStringAsync("/ui-api/setup"));
        Assert.Equal("forbid", stored["_override"]!.ToString());
        Assert.Equal("http://server:8080/", stored["server"]!["url"]!.ToString());
    }

    [Fact]
    public async Task StoredPasswordIsNotShown()
    {
        await _server.AddAdministratorAsync();
        await _server.SetSettingAsync("authentication.type", "Windows");
        var client = await _server.SignInAsync();

        await client.PostAsJsonAsync("/ui-api/setup", new
        {
            serverUrl = "http://server", sendAsFollowingUser = true, clientUsername = "DOMAIN\\user", clientPassword = "pw", updateClientPassword = true
        });

        // The password sent with the update flag ends up in the global app settings under the
        // deployment key.
        Assert.Equal("pw", _server.Resolve<Oblatix.ManicTime.Shared.AppSettings.GlobalAppSettings>().GetSnapshot().Get<string>("deployment.Server.Password"));
        // The password key must exist but hold a JSON null. A missing key would make the
        // null-forgiving index fail, not pass.
        Assert.Equal(JTokenType.Null, JObject.Parse(await client.GetStringAsync("/ui-api/setup"))["server"]!["password"]!.Type);
    }

    [Fact]
    public async Task CheckUserTellsValidLockedAndInvalid()
    {
        await _server.AddAdministratorAsync();
        await _server.AddUserAsync("locked@example.com");
        var userService = _server.Resolve<UserService>();
        await userService.LockUserAsync(userService.CreateUserSource("locked@example.com", lockSecret: "lock"), CancellationToken.None);
        var client = await _server.SignInAsync();

        // The name is escaped so that characters such as the backslash and the at sign survive the
        // query string. The endpoint answers with a JSON string, which is why the expected values
        // below keep their quotes.
        Task<string> CheckAsync(string name) => client.GetStringAsync("/ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(name));

        // Differs in case from the stored administrator name, so the lookup must ignore case.
        Assert.Equal("\"Valid\"", await CheckAsync("Admin@example.com"));
        Assert.Equal("\"Locked\"", await CheckAsync("locked@example.com"));
        Assert.Equal("\"Invalid\"", await CheckAsync("nobody@example.com"));
        Assert.Equal("\"Invalid\"", await CheckAsync(""));

        // After the switch to Windows authentication, both a bare name and a domain-qualified name
        // are classed as invalid in this test setup.
        await _server.SetSettingAsync("authentication.type", "Windows");
        Assert.Equal("\"Invalid\"", await CheckAsync("user"));
        Assert.Equal("\"Invalid\"", await CheckAsync("DOMAIN\\user")); // the directory needs Windows
    }

    [Fact]
    public async Task SetupNeedsCreateSetup()
    {
        await _server.AddUserAsync("user@example.com");
        var client = await _server.SignInAsync("user@example.com");

        // All three routes, including the read-only GET and the user check, answer 403 to a
        // signed-in user who lacks the permission.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/ui-api/setup", new { serverUrl = "http://server" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/setup/checkUser?clientUsername=user@example.com")).StatusCode);
    }
}

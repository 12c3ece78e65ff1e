/*
 * Starts the program in-process for tests, on either a new temporary data folder or a given one,
 * which lets a test simulate a restart. Resolve takes services from the Autofac root scope,
 * WriteData writes raw JSON rows into the folder, and SetSettingAsync commits one global setting.
 * Users are added through the program's administrator set-up or through UserService. They then
 * sign in by posting a password grant to /api/token and attaching the returned bearer token to a
 * new client. All tests in the assembly run one at a time.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Autofac;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

// The ciphers' keys are process-wide, so two servers must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The program, started in-process through its own Main on a new data folder.
/// </summary>
public class ServerFactory : WebApplicationFactory<Program>
{
    public string DataFolder { get; }

    public ServerFactory(string? dataFolder = null)
    {
        // A folder passed in is reused as it is, so a second factory reads what the first one
        // wrote.
        DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("server-tests").FullName;
    }

    /// <summary>
    /// Sets the program's data setting to this folder.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("data", DataFolder);

    public T Resolve<T>() where T : notnull => Services.GetRequiredService<ILifetimeScope>().Resolve<T>();

    /// <summary>
    /// Serialized with the default Newtonsoft.Json settings, so property names keep their C#
    /// casing.
    /// </summary>
    public void WriteData(string fileName, object rows) =>
        File.WriteAllText(Path.Combine(DataFolder, fileName), JsonConvert.SerializeObject(rows));

    public async Task SetSettingAsync(string path, object? value)
    {
        using var updater = await Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.Set(path, value);
        await updater.CommitAsync();
    }

    public Task AddAdministratorAsync(string email = "admin@example.com", string password = "Secret-1") =>
        Program.AddAdministratorAsync(Services.GetRequiredService<ILifetimeScope>(), email, password);

    /// <summary>Invites and activates a user through UserService, as the program does for its administrator.</summary>
    public async Task<ServerUser> AddUserAsync(string email, string password = "Secret-1")
    {
        var userService = Resolve<UserService>();
        // The user is first created locked with the invite secret. It is then unlocked with that
        // same lock secret together with a password, token and cookie secret.
        await userService.CreateUserAsync(userService.CreateUserSource(email, email, lockSecret: "invite"), CancellationToken.None);
        return (await userService.UnlockUserAsync(userService.CreateUserSource(email, email, password, "token-" + email, "cookie", "invite"), CancellationToken.None))!;
    }

    public Task<HttpResponseMessage> RequestTokenAsync(string username, string password) =>
        CreateClient().PostAsync("/api/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = username, ["password"] = password
        }));

    public async Task<HttpClient> SignInAsync(string username = "admin@example.com", string password = "Secret-1")
    {
        var response = await RequestTokenAsync(username, password);
        var token = (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["token"];
        // Each call creates its own client, so several users can be signed in at the same time.
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}

/*
 * Tests the licence endpoints and key providers on a server whose licence checker refuses every
 * key, so no licence is active. SignInAsync adds an administrator and a plain user and signs both
 * in, and the tests compare what each one gets. The last two tests resolve the automatic category
 * key provider. It is the cloud provider when multitenancy is enabled and the hashed provider
 * without it.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class LicenseTests : IDisposable
{
    private readonly ServerFactory _server = new();
    private HttpClient _administrator = null!, _user = null!;

    public void Dispose() => _server.Dispose();

    private async Task SignInAsync()
    {
        await _server.AddAdministratorAsync();
        await _server.AddUserAsync("user@example.com");
        (_administrator, _user) = (await _server.SignInAsync(), await _server.SignInAsync("user@example.com"));
    }

    [Fact]
    public async Task LicensePageShowsNothingWithoutLicenceOrRight()
    {
        await SignInAsync();

        foreach (var client in new[] { _administrator, _user })
        {
            var response = await client.GetAsync("/ui-api/license");
            // No licence is resolved, so even the administrator gets 204 No Content.
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }
    }

    [Fact]
    public async Task CheckRefusesEveryKeyAndAnswersEmptyWithoutRight()
    {
        await SignInAsync();
        const string url = "/ui-api/license/check?licenseName=%20Name%20&licenseKey=KEY";

        // The refusing checker turns any key into an Invalid error for the administrator. The
        // plain user gets an object whose properties are all null.
        Assert.Equal("Invalid", JObject.Parse(await _administrator.GetStringAsync(url))["errorMessage"]!.ToString());
        Assert.All(JObject.Parse(await _user.GetStringAsync(url)).Properties(), a => Assert.Equal(JTokenType.Null, a.Value.Type));
    }

    [Fact]
    public async Task PostNeedsEditSettingsAndSavesNoUnknownType()
    {
        await SignInAsync();
        // The settings file is read before the posts so the test can show afterwards that it is
        // unchanged.
        var settings = File.ReadAllText(Path.Combine(_server.DataFolder, "settings.json"));

        var forbidden = await _user.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" });
        var unknown = await _administrator.PostAsJsonAsync("/ui-api/license", new { licenseType = "other", licenseName = "n", licenseKey = "k" });

        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        // An unknown licence type is answered with 200 but writes nothing.
        Assert.Equal(HttpStatusCode.OK, unknown.StatusCode);
        Assert.Equal(settings, File.ReadAllText(Path.Combine(_server.DataFolder, "settings.json")));
    }

    [Fact]
    public async Task ResolverNeedsTheLicensingSection()
    {
        var resolver = _server.Resolve<LicenseResolver>();
        // With the default licensing section and no valid key, the resolver returns null.
        Assert.Null(resolver.ResolveLicense());

        using (var updater = await _server.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            // Deleting the whole licensing section makes ResolveLicense throw instead of returning
            // null.
            updater.Delete("licensing", default);
            await updater.CommitAsync();
        }

        Assert.Throws<ArgumentNullException>(() => resolver.ResolveLicense());
    }

    [Fact]
    public async Task CloudKeyIsReadAgainAfterASettingsCommit()
    {
        await _server.SetSettingAsync("multitenancy.enabled", true);
        await _server.SetSettingAsync("automaticCategoryAssignment.apiKey", "first");
        // The same provider instance returns the new key after the second commit, without being
        // resolved again.
        var provider = _server.Resolve<IWebCatApiKeyProvider>();

        Assert.IsType<CloudWebCatApiKeyProvider>(provider);
        Assert.Equal("first", await provider.GetApiKeyAsync());
        await _server.SetSettingAsync("automaticCategoryAssignment.apiKey", "second");
        Assert.Equal("second", await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task HashedKeyIsNullWithoutLicence()
    {
        // Without multitenancy the hashed provider is chosen, and with no licence it returns a
        // null key.
        var provider = _server.Resolve<IWebCatApiKeyProvider>();

        Assert.IsType<HashedWebCatApiKeyProvider>(provider);
        Assert.Null(await provider.GetApiKeyAsync());
    }
}

/*
 * Supplies the WebCat API key from the resolved license. No license record gives a null key, a
 * Standalone edition license fetches its code through the key client, and any other edition hashes
 * the license key locally. Both collaborators are taken from the service provider at construction,
 * so a missing registration fails there and not on first use.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class HashedWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseResolver _licenseResolver;
    private readonly WebCatKeyClient _webCatKeyClient;

    public HashedWebCatApiKeyProvider(IServiceProvider services)
    {
        _licenseResolver = services.GetRequiredService<LicenseResolver>();
        _webCatKeyClient = services.GetRequiredService<WebCatKeyClient>();
    }

    public async Task<string> GetApiKeyAsync()
    {
        ApiKeyRecord apiKeyRecord = _licenseResolver.ResolveLicense();

        if (apiKeyRecord == null)
            return null;

        // Only this branch makes an asynchronous call; the other paths return without awaiting
        // anything.
        if (apiKeyRecord.Value.Edition == ManicTimeLicenseEdition.Standalone)
            return await _webCatKeyClient.GetLicenseCodeAsync();

        // Derived key is the Base64 MD5 of the UTF-8 license key, so it always has 24 characters.
        return LicenseKeyHashGenerator.GenerateHash(apiKeyRecord.Value.Key);
    }
}

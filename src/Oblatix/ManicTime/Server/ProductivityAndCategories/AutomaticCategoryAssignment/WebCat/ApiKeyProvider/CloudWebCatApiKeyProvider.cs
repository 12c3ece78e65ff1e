/*
 * Serves the WebCat API key from global app settings and caches it between calls. A settings
 * change only raises a refresh flag. The next GetApiKeyAsync call then rereads the key from a
 * fresh snapshot, logs if it differs from the cached one, and clears the flag. One lock guards
 * both the flag and the cached key.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;

    private readonly IDisposable _appSettingsSubscription;

    private readonly object _syncRoot = new();

    /// <summary>
    /// Starts true so the first call reads the settings.
    /// </summary>
    private bool _refreshApiKey = true;
    private string _apiKey;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        _appSettingsSubscription = appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string> GetApiKeyAsync()
    {
        lock (_syncRoot)
        {
            if (_refreshApiKey)
            {
                var previousApiKey = _apiKey;

                _apiKey = _appSettings
                    .GetSnapshot()
                    .Get<string>("automaticCategoryAssignment.apiKey");

                // Logs only on a change. A first read of null stays silent, while a change from
                // empty to null logs "not set" again.
                if (_apiKey != previousApiKey)
                {
                    // A null or empty key counts as "not set".
                    _logger.LogInformation(string.IsNullOrEmpty(_apiKey)
                        ? "WebCat API key is not set"
                        : "WebCat API key has been set");
                }

                _refreshApiKey = false;
            }

            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
    {
        lock (_syncRoot)
        {
            _refreshApiKey = true;
        }
    }
}

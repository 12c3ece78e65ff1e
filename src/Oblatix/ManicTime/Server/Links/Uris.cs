/*
 * Builds the absolute token endpoint URL from the current request's scheme, host and path base,
 * followed by the configured token path; it needs a current HTTP request.
 */
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

namespace Oblatix.ManicTime.Server.Links;

public interface IUris
{
    /// <summary>The absolute URL of the token endpoint.</summary>
    string Token();
}

public class Uris(IHttpContextAccessor httpContextAccessor, IOptions<RopcgOptions> ropcgOptions) : IUris
{
    public string Token()
    {
        var request = httpContextAccessor.HttpContext!.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}{ropcgOptions.Value.TokenPath}";
    }
}

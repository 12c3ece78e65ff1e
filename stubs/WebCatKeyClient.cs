// Stand-in for the maker's licence-code service of the automatic category service, which cannot
// be reached from here. It always refuses: no code is given out.

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class WebCatKeyClient
{
    public Task<string> GetLicenseCodeAsync() => Task.FromResult<string>(null!);
}

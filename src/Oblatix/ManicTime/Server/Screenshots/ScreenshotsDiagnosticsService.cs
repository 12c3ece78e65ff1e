using Oblatix.ManicTime.Infrastructure.Paths;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Screenshots are kept in the data folder, in screenshots/USERID.
/// </summary>
public class ScreenshotsDiagnosticsService(DataFolder dataFolder)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(dataFolder.GetFile("screenshots"), userId);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        return Task.CompletedTask;
    }
}

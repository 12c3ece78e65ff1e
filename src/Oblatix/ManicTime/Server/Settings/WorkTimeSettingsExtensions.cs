using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// A user's custom work time row; fields this server does not read are kept as they are.
/// </summary>
public class CustomWorkTime
{
    public int UserId { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> Rest { get; set; } = new Dictionary<string, JToken>();
}

public static class WorkTimeSettingsExtensions
{
    private const string Path = "workTime.customWorkTime";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater) =>
        updater.Get<List<CustomWorkTime>>(Path) ?? [];

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTime) =>
        updater.Set(Path, customWorkTime);
}

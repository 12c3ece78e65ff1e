/*
 * Reads the workplace settings from a global settings snapshot: an enabled flag and a list of rule
 * tokens.
 */
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Workplaces.Settings;

public static class WorkplaceSettingsExtensions
{
    public static bool GetWorkplaceEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("workplace.enabled");

    /// <summary>
    /// When Get returns null, an empty array is returned instead.
    /// </summary>
    public static JToken[] GetWorkplaceRules(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<JArray>("workplace.rules")?.ToArray() ?? [];
}

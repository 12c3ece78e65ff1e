/*
 * Holds one shared System.Text.Json options instance built from the web defaults, with indentation
 * left off.
 */
using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web);
}

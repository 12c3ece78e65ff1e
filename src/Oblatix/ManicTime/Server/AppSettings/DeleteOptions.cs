/*
 * Deletion options for the app settings; only Default is declared.
 */
namespace Oblatix.ManicTime.Server.AppSettings;

public enum DeleteOptions
{
    Default
}

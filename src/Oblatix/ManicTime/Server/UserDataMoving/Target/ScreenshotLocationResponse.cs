/*
 * Wraps one required Location string as a settable response object.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
	public class ScreenshotLocationResponse
	{
		public required string Location { get; set; }
	}
}

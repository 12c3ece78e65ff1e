/*
 * Carries the identifying fields of a screenshot (OpenID Connect user id, environment id, capture
 * time and sequence) as a settable object whose members are all required.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
	public class ScreenshotDocumentsResource
	{
		public required string OpenIdConnectUserId { get; set; }
		public required string EnvironmentId { get; set; }
		public required DateTimeOffset ScreenshotTime { get; set; }
		public required long Sequence { get; set; }

		/// <summary>
		/// Create fills all four required members from its arguments, in the same order.
		/// </summary>
		public static ScreenshotDocumentsResource Create(string openIdConnectUserId,
			string environmentId,
			DateTimeOffset screenshotTime,
			long sequence) =>
			new()
			{
				OpenIdConnectUserId = openIdConnectUserId,
				EnvironmentId = environmentId,
				ScreenshotTime = screenshotTime,
				Sequence = sequence
			};
	}
}

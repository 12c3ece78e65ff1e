/*
 * Registers UiRequestAuthenticationMiddleware in the ASP.NET Core request pipeline through an
 * application builder extension.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui
{
	public static class UiConfigurationExtensions
	{
		public static IApplicationBuilder UseUi(this IApplicationBuilder app)
		{
			return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
		}
	}
}

/*
 * Serves UI requests under /ui-requests: a middleware rejects unauthenticated callers with 401,
 * and one POST route dispatches the JSON body by request type name to the matching IRequestHandler
 * from dependency injection. The middleware protects the route only if it runs before the
 * endpoint.
 */
using System.Text.Json;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui
{
	/// <summary>
	/// Answers 401 to a UI request without a signed-in user.
	/// </summary>
	public class UiRequestAuthenticationMiddleware(RequestDelegate next)
	{
		public const string Path = "/ui-requests";

		public Task Invoke(HttpContext context)
		{
			// StartsWithSegments matches "/ui-requests" and "/ui-requests/x" but not
			// "/ui-requestsx"; a rejected request never reaches next.
			if (context.Request.Path.StartsWithSegments(Path) && context.User.Identity?.IsAuthenticated != true)
			{
				context.Response.StatusCode = 401;
				return Task.CompletedTask;
			}

			return next(context);
		}
	}

	public static class UiRequestEndpoint
	{
		/// <summary>
		/// POST /ui-requests/REQUESTTYPE with the request's JSON is handed to the handler registered for that type.
		/// </summary>
		public static void MapUiRequests(this IEndpointRouteBuilder endpoints)
		{
			// Keyed by the request type's simple name; DistinctBy keeps the first handler per
			// name, so ToDictionary cannot throw on a duplicate.
			var handlerTypes = typeof(UiRequestEndpoint).Assembly.GetTypes()
				.SelectMany(a => a.GetInterfaces())
				.Where(a => a.IsGenericType && a.GetGenericTypeDefinition() == typeof(IRequestHandler<,>))
				.DistinctBy(a => a.GenericTypeArguments[0].Name)
				.ToDictionary(a => a.GenericTypeArguments[0].Name);

			endpoints.MapPost(UiRequestAuthenticationMiddleware.Path + "/{requestType}", async (string requestType, HttpContext context) =>
			{
				if (!handlerTypes.TryGetValue(requestType, out var handlerType))
					return Results.NotFound();

				var request = await JsonSerializer.DeserializeAsync(context.Request.Body, handlerType.GenericTypeArguments[0], UiRequestJsonOptions.DefaultNotIndented);
				var handler = context.RequestServices.GetRequiredService(handlerType);
				// Handle is found by name and awaited through the base Task, then Result is read
				// by reflection from the Task of the response type.
				var task = (Task)handlerType.GetMethod("Handle")!.Invoke(handler, [request, context.RequestAborted])!;
				await task;
				var response = task.GetType().GetProperty("Result")!.GetValue(task);
				return Results.Json(response, UiRequestJsonOptions.DefaultNotIndented);
			});
		}
	}
}

/*
 * Serves an OAuth-style password grant at the configured token path and passes every other request
 * down the pipeline. Invoke checks the method, the form content, grant_type and the credentials in
 * turn, and answers each failure with 400 and a standard error code. TryAuthenticateAsync looks up
 * the user, rejects locked, mismatched or tokenless accounts, and returns the stored token after
 * TripleDesCipher.Decrypt. WriteResponseAsync serializes a RopcgResponse as JSON for both
 * outcomes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg {
    public class RopcgMiddleware {
        private readonly RequestDelegate _next;
        private readonly RopcgOptions _options;

        public RopcgMiddleware(RequestDelegate next, IOptions<RopcgOptions> options) {
            _next = next;
            _options = options.Value;
        }

        public async Task Invoke(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher) {
            // The ordinal comparison makes the path match case-sensitive, so /Token does not match
            // /token.
            if (!context.Request.Path.Equals(_options.TokenPath, StringComparison.Ordinal)) {
                await _next(context);
                return;
            }

            if (!context.Request.Method.Equals("POST") || !context.Request.HasFormContentType) {
                await WriteResponseAsync(context, 400, new RopcgResponse {Error = "invalid_request"}, CancellationToken.None);
                return;
            }

            // Example: grant_type=client_credentials, or no grant_type at all, yields 400 with
            // {"error": "unsupported_grant_type"}.
            if (context.Request.Form["grant_type"] != "password") {
                await WriteResponseAsync(context, 400, new RopcgResponse {Error = "unsupported_grant_type"}, CancellationToken.None);
                return;
            }

            var username = (string) context.Request.Form["username"];
            var password = (string) context.Request.Form["password"];

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)) {
                await WriteResponseAsync(context, 400, new RopcgResponse {Error = "invalid_request"}, CancellationToken.None);
                return;
            }

            var (authenticated, accessToken) = await TryAuthenticateAsync(username, password, userDatabase, passwordHasher, CancellationToken.None);

            // Every rejection inside TryAuthenticateAsync gives this same invalid_grant reply, so
            // the client cannot tell which check failed.
            if (!authenticated) {
                await WriteResponseAsync(context, 400, new RopcgResponse {Error = "invalid_grant"}, CancellationToken.None);
                return;
            }

            await WriteResponseAsync(context, 200, new RopcgResponse {Token = accessToken}, CancellationToken.None);
        } //Invoke

        private async Task WriteResponseAsync(HttpContext context, int statusCode, object response, CancellationToken cancellationToken) {
            using var _ = Profiler.Task("RopcgMiddleware.WriteResponse");
            // The Bearer challenge is appended to every reply, including success.
            context.Response.Headers.Append(HeaderNames.WWWAuthenticate, "Bearer");
            context.Response.Headers.Append(HeaderNames.ContentType, MediaTypes.ApplicationJson);
            context.Response.StatusCode = statusCode;
            // RopcgResponse's attributes drop null properties, so a success body carries only
            // token and a failure body carries only error.
            await context.Response.WriteAsync(JsonConvert.SerializeObject(response, new JsonSerializerSettings {Formatting = Formatting.Indented}), cancellationToken);
        } //WriteResponseAsync

        private async Task<Tuple<bool, string>> TryAuthenticateAsync(string username, string password, IUserDatabase userDatabase, PasswordHasher passwordHasher, CancellationToken cancellationToken) {
            // Users are matched on type ManicTime and the lowercased username. SingleOrDefault
            // throws if more than one user matches.
            var user = (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLower()), cancellationToken)).SingleOrDefault();
            if (user == null)
                return Tuple.Create(false, (string) null);

            // Any user with a LockSecret set is refused before the password is checked.
            if (user.LockSecret != null)
                return Tuple.Create(false, (string) null);

            if (!passwordHasher.VerifyHashedPassword(user.Password, password))
                return Tuple.Create(false, (string) null);

            // A correct password still fails when no token is stored, because there is nothing to
            // return.
            if (string.IsNullOrEmpty(user.Token))
                return Tuple.Create(false, (string) null);

            var accessToken = TripleDesCipher.Decrypt(user.Token);
            return Tuple.Create(true, accessToken);
        } //TryAuthenticateAsync
    } //RopcgMiddleware
} //Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg

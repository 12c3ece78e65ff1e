/*
 * Runs after the rest of the pipeline and turns an unstarted 401 Bearer challenge into a body that
 * links to the token endpoint. That body is a V3HomeResource with one manictime/token link,
 * written by MVC's Newtonsoft JSON output formatter in a media type picked from the request
 * headers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg {
    public class RopcgResponseMiddleware {
        private readonly RequestDelegate _next;

        public RopcgResponseMiddleware(RequestDelegate next) {
            _next = next;
        } //RopcgResponseMiddleware

        public async Task Invoke(HttpContext context, IUris uris, IOptions<MvcOptions> options, IHttpResponseStreamWriterFactory writerFactory) {
            await _next(context);

            // Matches only when WWW-Authenticate holds exactly the single value Bearer and nothing
            // has been sent yet.
            if (context.Response.Headers[HeaderNames.WWWAuthenticate] == "Bearer" && context.Response?.StatusCode == 401 && context.Response.HasStarted == false) {
                var resource = new V3HomeResource {Links = new[] {V3Link.Create("manictime/token", uris.Token())}};

                // First throws if MVC has no NewtonsoftJsonOutputFormatter registered.
                var formatter = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();

                var writeContext = new OutputFormatterWriteContext(context.Response.HttpContext, writerFactory.CreateWriter, typeof(V3HomeResource), resource);
                // Accept is tried before Content-Type, and parameters stay attached, so
                // "application/json;q=0.9" matches no supported type.
                var defaultMediaType = context.Request.Headers[HeaderNames.Accept].FirstOrDefault() ?? context.Request.Headers[HeaderNames.ContentType].FirstOrDefault() ?? "";
                var mediaTypes = defaultMediaType.Split(',').Select(a => a.Trim());

                var supportedMediaType = formatter.SupportedMediaTypes.FirstOrDefault(a => mediaTypes.Any(c => c.Equals(a, StringComparison.OrdinalIgnoreCase)));
                if (supportedMediaType != null) {
                    writeContext.ContentType = supportedMediaType;
                }

                await formatter.WriteAsync(writeContext);
            }
        } //Invoke
    } //RopcgResponseMiddleware
} //Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg

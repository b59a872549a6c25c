/*
 * Adds fixed security headers (HSTS, nosniff, permissions and content security policies) to each
 * response just before it starts sending. Because they are set that late, they overwrite values
 * set by later middleware.
 */
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc;

public class SecurityHeadersMiddleware : IMiddleware
{
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // Registered before next runs, so it also covers error responses written downstream.
        context.Response.OnStarting(() =>
        {
            context.Response.Headers["Strict-Transport-Security"] = "max-age=63072000; includeSubDomains; preload";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Permissions-Policy"] = "geolocation=(); microphone=(); camera=()";
            context.Response.Headers["Content-Security-Policy"] = "default-src 'self'";
            return Task.CompletedTask;
        });

        await next(context);
    }
}

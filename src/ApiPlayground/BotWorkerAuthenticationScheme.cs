/*
 * Authenticates a request by comparing its "token" header with one configured token. A match
 * yields a ticket with an unnamed identity; a missing header or a wrong token fails. For a wrong
 * token the handler writes its own 401 body before failing, and the challenge override then leaves
 * that response alone.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace BotWorker.ApiPlayground;

public class BotWorkerAuthenticationScheme : AuthenticationHandler<BotWorkerAuthenticationSchemeOptions>
{
    public BotWorkerAuthenticationScheme(IOptionsMonitor<BotWorkerAuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder) : base(options, logger, encoder)
    {
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // With no header nothing is written here, so the base challenge later produces the plain
        // 401.
        if (!Request.Headers.TryGetValue(BotWorkerAuthenticationDefaults.HeaderKey, out StringValues headerValues))
            return AuthenticateResult.Fail("Header Not Found.");

        // An exact, case-sensitive comparison against the single configured token.
        if (Options.Token != headerValues)
        {
            // The status and body are written here, which starts the response.
            Request.HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await Request.HttpContext.Response.WriteAsync("Invalid Token");
            return AuthenticateResult.Fail("Invalid Token.");
        }

        // The identity has an authentication type but no claims, so it counts as authenticated.
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(BotWorkerAuthenticationDefaults.AuthenticationType)), BotWorkerAuthenticationDefaults.AuthenticationScheme)
        {
            // The ticket says it expires one hour after this request.
            Properties =
                        {
                            ExpiresUtc = DateTimeOffset.UtcNow.AddHours(1)
                        }
        });
    }

    /// <summary>
    /// A wrong token has already written its 401 response, so the challenge leaves it as it is.
    /// </summary>
    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        => Response.HasStarted ? Task.CompletedTask : base.HandleChallengeAsync(properties);
}

/*
 * Registers the token handler under its scheme name and stores the given token in that scheme's
 * options.
 */
using BotWorker.ApiPlayground;
using Microsoft.AspNetCore.Authentication;

namespace BotWorker.AspNet.Extents;

public static class AuthenticationBuilderExtent
{
    public static AuthenticationBuilder AddBotWorkerAuthentication(this AuthenticationBuilder authenticationBuilder, string token)
        => authenticationBuilder.AddScheme<BotWorkerAuthenticationSchemeOptions, BotWorkerAuthenticationScheme>(BotWorkerAuthenticationDefaults.AuthenticationScheme, option =>
        {
            // The closure keeps the token passed in at startup, and every request is checked
            // against it.
            option.Token = token;
        });
}

/*
 * Carries the token setting for the bot worker authentication scheme.
 */
using Microsoft.AspNetCore.Authentication;

namespace BotWorker.ApiPlayground
{
    public class BotWorkerAuthenticationSchemeOptions : AuthenticationSchemeOptions
    {
        public string Token { get; set; }
    }
}

/*
 * Fixed names that tie the token header, the authentication scheme and the identity type together.
 */
namespace BotWorker.ApiPlayground;

public static class BotWorkerAuthenticationDefaults
{
    public const string AuthenticationType = "BotWorker";
    public const string AuthenticationScheme = "BotWorkerToken";
    public const string HeaderKey = "token";
}

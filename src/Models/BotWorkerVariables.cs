namespace BotWorker.Models;

public static class BotWorkerVariables
{
    /// <summary>
    /// Names the instance that holds the bots; set when the manager is registered.
    /// </summary>
    public static string InstanceIdentifier { get; set; } = "";
}

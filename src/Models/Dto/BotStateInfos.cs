/*
 * Extends the minimal state with failure count, last start, last error and instance name.
 */
namespace BotWorker.Models.Dto;

public class BotStateInfos : BotStateMin
{
    public int FailCount { get; set; }
    public DateTime? LastStart { get; set; }
    public string? LastErrorMessage { get; set; }
    public string InstanceIdentifier { get; set; } = "";
}

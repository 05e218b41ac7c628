/*
 * Minimal reported state: id, whether active, whether running.
 */
namespace BotWorker.Models.Dto;

public class BotStateMin
{
    public string Id { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsRunning { get; set; }
}

/*
 * Reports a bot's id with its merged default and own tags.
 */
namespace BotWorker.Models.Dto;

public class BotDisplayInfos
{
    public string Id { get; set; } = "";
    public Dictionary<string, string> Tags { get; set; } = new();
}

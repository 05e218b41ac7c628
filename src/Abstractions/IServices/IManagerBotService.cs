using BotWorker.Models.Dto;

namespace BotWorker.Abstractions.IServices;

public interface IManagerBotService
{
    /// <summary>
    /// Adds a bot that runs the given work; its own tags are added over the default tags.
    /// </summary>
    Task AddBot(string id, Func<CancellationToken, Task> work, Dictionary<string, string>? tags = default);
    Task<IEnumerable<BotStateMin>> GetBots();
    Task<BotStateMin> GetBot(string id);
    Task<BotDisplayInfos> GetDisplayInfos(string id);
    Task<IEnumerable<BotDisplayInfos>> GetDisplayInfos();
    Task<BotStateInfos> GetStateInfos(string id);
    Task<IEnumerable<BotStateInfos>> GetStateInfos();
    Task PatchBot(string id, BotPatchData patchData);
    Task ExcuteOnce(string id);
    Task KillCurrentTask(string id);
}

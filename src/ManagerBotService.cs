/*
 * Keeps bots in a concurrent dictionary keyed by id, and guards each bot's changing state by
 * locking the bot object itself. ExcuteOnce claims a bot under that lock and hands it to Run,
 * which awaits the work on the thread pool. Run then records the outcome and releases the bot
 * under the same lock. KillCurrentTask cancels the current run's token, and Run skips the failure
 * bookkeeping for a cancelled run. StateMin and StateInfos copy a bot's state into DTOs under the
 * lock.
 */
using System.Collections.Concurrent;
using BotWorker.Abstractions.IServices;
using BotWorker.Models;
using BotWorker.Models.Dto;

namespace BotWorker;

/// <summary>
/// Holds the bots in memory and runs a bot's work in the background when asked to. A failure
/// whose type is one of the retry types leaves the bot active; any other failure deactivates it.
/// </summary>
public class ManagerBotService : IManagerBotService
{
    /// <summary>
    /// Holds exact exception types, compared with GetType, so a subclass of a listed type does not
    /// count as retryable.
    /// </summary>
    private readonly Type[] _typeRetryExceptions;
    private readonly Dictionary<string, string> _defaultTags;
    private readonly ConcurrentDictionary<string, Bot> _bots = new();

    public ManagerBotService(Type[]? typeRetryExceptions, Dictionary<string, string> defaultTags)
    {
        // A null list becomes empty, so every failure then deactivates its bot.
        _typeRetryExceptions = typeRetryExceptions ?? [];
        _defaultTags = defaultTags;
    }

    public Task AddBot(string id, Func<CancellationToken, Task> work, Dictionary<string, string>? tags = default)
    {
        // The defaults are copied into a new dictionary, so per-bot tags never change the shared
        // defaults. For example, team=playground plus an own speed=slow gives both keys, and an
        // own team key would override the default.
        var bot = new Bot { Id = id, IsActive = true, Work = work, Tags = new(_defaultTags) };
        foreach (var tag in tags ?? [])
            bot.Tags[tag.Key] = tag.Value;
        // Replaces any bot already stored under the same id, together with all of its state.
        _bots[id] = bot;
        return Task.CompletedTask;
    }

    public Task<IEnumerable<BotStateMin>> GetBots()
        => Task.FromResult<IEnumerable<BotStateMin>>(_bots.Values.Select(StateMin).ToList());

    public Task<BotStateMin> GetBot(string id)
        => Task.FromResult(StateMin(_bots[id]));

    public Task<BotDisplayInfos> GetDisplayInfos(string id)
        => Task.FromResult(DisplayInfos(_bots[id]));

    public Task<IEnumerable<BotDisplayInfos>> GetDisplayInfos()
        => Task.FromResult<IEnumerable<BotDisplayInfos>>(_bots.Values.Select(DisplayInfos).ToList());

    public Task<BotStateInfos> GetStateInfos(string id)
        => Task.FromResult(StateInfos(_bots[id]));

    public Task<IEnumerable<BotStateInfos>> GetStateInfos()
        => Task.FromResult<IEnumerable<BotStateInfos>>(_bots.Values.Select(StateInfos).ToList());

    public Task PatchBot(string id, BotPatchData patchData)
    {
        var bot = _bots[id];
        lock (bot)
        {
            // A null field keeps its current value, so a patch that gives only FailCount leaves
            // IsActive alone.
            bot.IsActive = patchData.IsActive ?? bot.IsActive;
            bot.FailCount = patchData.FailCount ?? bot.FailCount;
        }
        return Task.CompletedTask;
    }

    public Task ExcuteOnce(string id)
    {
        var bot = _bots[id];
        CancellationToken token;
        lock (bot)
        {
            // The check and the claim happen under one lock, so two concurrent calls cannot both
            // start the bot. An inactive or already running bot is ignored silently.
            if (!bot.IsActive || bot.IsRunning)
                return Task.CompletedTask;
            bot.IsRunning = true;
            bot.LastStart = DateTime.UtcNow;
            bot.Cancellation = new CancellationTokenSource();
            // The token is read inside the lock, so Run keeps this run's token.
            token = bot.Cancellation.Token;
        }
        // Not awaited: the caller returns at once, and Run catches failures of the work itself.
        _ = Run(bot, token);
        return Task.CompletedTask;
    }

    public Task KillCurrentTask(string id)
    {
        // Cancellation is null when no run is in progress, so the call then does nothing.
        _bots[id].Cancellation?.Cancel();
        return Task.CompletedTask;
    }

    private async Task Run(Bot bot, CancellationToken token)
    {
        Exception? error = null;
        try
        {
            // Task.Run keeps the work off the caller, and it turns an exception thrown
            // synchronously by the delegate into a faulted task caught below.
            await Task.Run(() => bot.Work(token));
        }
        catch (Exception exception)
        {
            error = exception;
        }
        lock (bot)
        {
            // A killed run is no failure.
            if (!token.IsCancellationRequested)
            {
                // This is set on every run that was not killed, so a success clears an earlier
                // error message.
                bot.LastErrorMessage = error?.Message;
                if (error != null)
                {
                    // A success never lowers FailCount; only PatchBot does.
                    bot.FailCount++;
                    // For example, a TimeoutException in the list gives FailCount 1 with the bot
                    // still active, while an InvalidOperationException gives FailCount 1 and an
                    // inactive bot.
                    if (!_typeRetryExceptions.Contains(error.GetType()))
                        bot.IsActive = false;
                }
            }
            // Cleared on every outcome, killed or not, so the next ExcuteOnce can start.
            bot.IsRunning = false;
            bot.Cancellation = null;
        }
    }

    private static BotStateMin StateMin(Bot bot)
    {
        lock (bot)
            return new BotStateMin { Id = bot.Id, IsActive = bot.IsActive, IsRunning = bot.IsRunning };
    }

    private static BotStateInfos StateInfos(Bot bot)
    {
        lock (bot)
            return new BotStateInfos
            {
                Id = bot.Id,
                IsActive = bot.IsActive,
                IsRunning = bot.IsRunning,
                FailCount = bot.FailCount,
                LastStart = bot.LastStart,
                LastErrorMessage = bot.LastErrorMessage,
                InstanceIdentifier = BotWorkerVariables.InstanceIdentifier
            };
    }

    /// <summary>
    /// Returns the bot's own Tags dictionary rather than a copy, and reads it without the lock.
    /// </summary>
    private static BotDisplayInfos DisplayInfos(Bot bot)
        => new() { Id = bot.Id, Tags = bot.Tags };

    /// <summary>
    /// Extends the state DTO, so the stored state and the reported fields share one set of
    /// properties.
    /// </summary>
    private class Bot : BotStateInfos
    {
        public required Func<CancellationToken, Task> Work { get; init; }
        public required Dictionary<string, string> Tags { get; init; }
        /// <summary>
        /// Set only while a run is in progress.
        /// </summary>
        public CancellationTokenSource? Cancellation { get; set; }
    }
}

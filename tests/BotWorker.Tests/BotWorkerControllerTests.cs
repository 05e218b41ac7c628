/*
 * Runs the playground program in memory through WebApplicationFactory and checks the bot worker
 * API over HTTP. Each test gets a new factory, so the four sample bots start fresh in every test,
 * active and never run. Patch sends PATCH requests and fails the test on a non-success status.
 * State reads one bot's full state, and WaitFor polls that state while background runs finish. Ids
 * containing a slash are sent with the slash escaped as %2F.
 */
using System.Net;
using System.Net.Http.Json;
using BotWorker.Models.Dto;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BotWorker.Tests;

/// <summary>
/// Each test starts the program afresh and calls it over HTTP with the configured token.
/// </summary>
public class BotWorkerControllerTests : IDisposable
{
    private readonly WebApplicationFactory<Program> _factory = new();
    private readonly HttpClient _client;
    private readonly string _token;

    public BotWorkerControllerTests()
    {
        // Uses the same Token setting that Program passes to AddBotWorkerAuthentication, so the
        // header matches.
        _token = _factory.Services.GetRequiredService<IConfiguration>()["Token"]!;
        _client = _factory.CreateClient();
        _client.DefaultRequestHeaders.Add("token", _token);
    }

    /// <summary>
    /// Disposing the factory stops the in-memory app, so no run or state carries over to the next
    /// test.
    /// </summary>
    public void Dispose() => _factory.Dispose();

    [Fact]
    public async Task ListsBotsAndGetsOneBySlashedId()
    {
        var bots = await _client.GetFromJsonAsync<BotStateMin[]>("api/BotWorker");
        // The ids are sorted because the dictionary gives them in no fixed order.
        Assert.Equal(["failing", "reports/daily", "retrying", "sleeper"], bots!.Select(bot => bot.Id).Order());

        // The slash is escaped, and the test expects the response to name the single id
        // reports/daily.
        var bot = await _client.GetFromJsonAsync<BotStateMin>("api/BotWorker/reports%2Fdaily");
        Assert.Equal("reports/daily", bot!.Id);
        Assert.True(bot.IsActive);
    }

    [Fact]
    public async Task DisplayInfosAddOwnTagsOverDefaultTags()
    {
        var sleeper = await _client.GetFromJsonAsync<BotDisplayInfos>("api/BotWorker/DisplayInfos/sleeper");
        // The bot's own speed tag joins the default team tag.
        Assert.Equal(new Dictionary<string, string> { ["team"] = "playground", ["speed"] = "slow" }, sleeper!.Tags);

        var all = await _client.GetFromJsonAsync<BotDisplayInfos[]>("api/BotWorker/DisplayInfos");
        Assert.All(all!, infos => Assert.Equal("playground", infos.Tags["team"]));
    }

    [Fact]
    public async Task StateInfosNameTheSanitisedInstance()
    {
        var all = await _client.GetFromJsonAsync<BotStateInfos[]>("api/BotWorker/StateInfos");
        Assert.Equal(4, all!.Length);
        // Expects the instance name "bot-worker 01" given in Program to be reported as
        // "bot_worker_01".
        Assert.All(all, infos => Assert.Equal("bot_worker_01", infos.InstanceIdentifier));
        Assert.Equal("bot_worker_01", (await State("sleeper")).InstanceIdentifier);
    }

    [Fact]
    public async Task PatchChangesOnlyWhatItGives()
    {
        await Patch("ExcuteOnce/failing");
        // Running the failing bot deactivates it with FailCount 1, which the patches below start
        // from.
        await WaitFor("failing", state => !state.IsActive);

        // Only IsActive is given, so FailCount stays at 1.
        await Patch("failing", new BotPatchData { IsActive = true });
        var state = await State("failing");
        Assert.True(state.IsActive);
        Assert.Equal(1, state.FailCount);

        // Only FailCount is given, so IsActive stays true.
        await Patch("failing", new BotPatchData { FailCount = 0 });
        state = await State("failing");
        Assert.True(state.IsActive);
        Assert.Equal(0, state.FailCount);
    }

    [Fact]
    public async Task ExcuteOnceRunsTheWorkInTheBackground()
    {
        await Patch("ExcuteOnce/reports%2Fdaily");
        // LastStart is set when the run starts, so a non-null LastStart with IsRunning false means
        // this run has ended.
        var state = await WaitFor("reports%2Fdaily", state => state.LastStart != null && !state.IsRunning);
        Assert.True(state.IsActive);
        Assert.Equal(0, state.FailCount);
        Assert.Null(state.LastErrorMessage);
    }

    [Fact]
    public async Task InactiveBotDoesNotRun()
    {
        await Patch("reports%2Fdaily", new BotPatchData { IsActive = false });
        // ExcuteOnce still returns success on an inactive bot but does nothing, so LastStart stays
        // null.
        await Patch("ExcuteOnce/reports%2Fdaily");
        var state = await State("reports%2Fdaily");
        Assert.Null(state.LastStart);
        Assert.False(state.IsRunning);
    }

    [Fact]
    public async Task RetryTypeFailureKeepsBotActiveWhileOtherFailureDeactivates()
    {
        // Both runs go to the background, and each WaitFor below waits for its own bot.
        await Patch("ExcuteOnce/retrying");
        await Patch("ExcuteOnce/failing");

        // The timeout counts as a failure but keeps the bot active, and its message is recorded.
        var retrying = await WaitFor("retrying", state => state.FailCount == 1 && !state.IsRunning);
        Assert.True(retrying.IsActive);
        Assert.Equal("The service timed out.", retrying.LastErrorMessage);

        var failing = await WaitFor("failing", state => state.FailCount == 1 && !state.IsRunning);
        Assert.False(failing.IsActive);
        Assert.Equal("The work is broken.", failing.LastErrorMessage);
    }

    [Fact]
    public async Task KillCurrentTaskEndsTheRunWithoutFailure()
    {
        await Patch("ExcuteOnce/sleeper");
        // No wait is needed: ExcuteOnce sets IsRunning before it returns, and the sleeper's work
        // takes five seconds.
        var running = await State("sleeper");
        Assert.True(running.IsRunning);
        // A second start while running is ignored, so LastStart stays the same.
        await Patch("ExcuteOnce/sleeper");
        Assert.Equal(running.LastStart, (await State("sleeper")).LastStart);

        // Cancelling makes Task.Delay throw, but a killed run records no failure and no message.
        await Patch("KillCurrentTask/sleeper");
        var state = await WaitFor("sleeper", state => !state.IsRunning);
        Assert.True(state.IsActive);
        Assert.Equal(0, state.FailCount);
        Assert.Null(state.LastErrorMessage);
    }

    [Fact]
    public async Task ForceStartActivatesAndRuns()
    {
        await Patch("reports%2Fdaily", new BotPatchData { IsActive = false });
        // The test expects ForceStart both to reactivate the inactive bot and to run it.
        await Patch("ForceStart/reports%2Fdaily");
        var state = await WaitFor("reports%2Fdaily", state => state.LastStart != null && !state.IsRunning);
        Assert.True(state.IsActive);
    }

    [Fact]
    public async Task ResetReactivatesAndClearsFailuresWithoutRunning()
    {
        await Patch("ExcuteOnce/failing");
        // Keeps the failed state so the checks below can show that Reset starts no run.
        var failed = await WaitFor("failing", state => !state.IsActive && !state.IsRunning);

        await Patch("Reset/failing");
        var state = await State("failing");
        Assert.True(state.IsActive);
        Assert.Equal(0, state.FailCount);
        Assert.False(state.IsRunning);
        // An unchanged LastStart shows that Reset did not run the work.
        Assert.Equal(failed.LastStart, state.LastStart);
    }

    [Fact]
    public async Task ForceStopDeactivatesAndKillsTheRun()
    {
        await Patch("ExcuteOnce/sleeper");
        // The test expects ForceStop to deactivate the bot and cancel its run, with no failure
        // counted.
        await Patch("ForceStop/sleeper");
        var state = await WaitFor("sleeper", state => !state.IsRunning);
        Assert.False(state.IsActive);
        Assert.Equal(0, state.FailCount);
    }

    [Fact]
    public async Task RequestsWithoutTheRightTokenGetUnauthorized()
    {
        // A fresh client sends no token header.
        var client = _factory.CreateClient();
        var missing = await client.GetAsync("api/BotWorker");
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        // A missing header gives 401 with an empty body, unlike a wrong token.
        Assert.Empty(await missing.Content.ReadAsStringAsync());

        client.DefaultRequestHeaders.Add("token", "wrong");
        var wrong = await client.GetAsync("api/BotWorker");
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("Invalid Token", await wrong.Content.ReadAsStringAsync());

        // _client already sends the token once, so the header now carries two values, which are
        // rejected even though each one matches.
        _client.DefaultRequestHeaders.Add("token", _token);
        var duplicated = await _client.GetAsync("api/BotWorker");
        Assert.Equal(HttpStatusCode.Unauthorized, duplicated.StatusCode);
        Assert.Equal("Invalid Token", await duplicated.Content.ReadAsStringAsync());
    }

    private async Task Patch(string path, BotPatchData? patchData = null)
    {
        // Without patch data the request has no body. EnsureSuccessStatusCode throws on any
        // non-success status, which fails the test.
        var response = await _client.PatchAsync($"api/BotWorker/{path}", patchData == null ? null : JsonContent.Create(patchData));
        response.EnsureSuccessStatusCode();
    }

    private async Task<BotStateInfos> State(string id)
        => (await _client.GetFromJsonAsync<BotStateInfos>($"api/BotWorker/StateInfos/{id}"))!;

    private async Task<BotStateInfos> WaitFor(string id, Func<BotStateInfos, bool> until)
    {
        // Polls every 20 ms for up to 10 seconds.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(20))
        {
            var state = await State(id);
            // On timeout the last state is returned instead of throwing, so the caller's
            // assertions report the bot's actual state.
            if (until(state) || DateTime.UtcNow > deadline)
                return state;
        }
    }
}

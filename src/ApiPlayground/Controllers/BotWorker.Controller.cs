/*
 * Exposes bot management over HTTP under api/BotWorker, and each action passes straight to the
 * injected manager service. Every action requires the token scheme. Ids from the path are
 * URL-decoded once more before use. ForceStart, Reset and ForceStop build their own patch data,
 * and ForceStart and ForceStop follow it with a second service call.
 */
using BotWorker.Abstractions.IServices;
using BotWorker.Models.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;

namespace BotWorker.ApiPlayground.Controllers;

/// <summary>
/// The [controller] token becomes "BotWorker", so these routes start with api/BotWorker.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class BotWorkerController : ControllerBase
{
    private readonly IManagerBotService _managerBotService;

    public BotWorkerController(IManagerBotService managerBotService)
    {
        _managerBotService = managerBotService;
    }

    /// <summary>
    /// Only the token scheme is named, so these actions are authenticated by that header check
    /// alone.
    /// </summary>
    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [HttpGet]
    public async Task<IEnumerable<BotStateMin>> GetBots()
        => await _managerBotService.GetBots();

    /// <summary>
    /// A literal route such as DisplayInfos takes precedence over this {id} parameter, so GET
    /// api/BotWorker/DisplayInfos reaches DisplayInfos(), not this action.
    /// </summary>
    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("{id}")]
    [HttpGet]
    public async Task<BotStateMin> GetBots(string id)
    {
        // HttpUtility.UrlDecode also turns '+' into a space, so an id sent as "a+b" is looked up
        // as "a b".
        id = HttpUtility.UrlDecode(id);
        return await _managerBotService.GetBot(id);
    }

    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("DisplayInfos/{id}")]
    [HttpGet]
    public async Task<BotDisplayInfos> DisplayInfos(string id)
    {
        id = HttpUtility.UrlDecode(id);
        return await _managerBotService.GetDisplayInfos(id);
    }

    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("DisplayInfos")]
    [HttpGet]
    public async Task<IEnumerable<BotDisplayInfos>> DisplayInfos()
    {
        return await _managerBotService.GetDisplayInfos();
    }

    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("StateInfos/{id}")]
    [HttpGet]
    public async Task<BotStateInfos> StateInfos(string id)
    {
        id = HttpUtility.UrlDecode(id);
        return await _managerBotService.GetStateInfos(id);
    }

    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("StateInfos")]
    [HttpGet]
    public async Task<IEnumerable<BotStateInfos>> StateInfos()
    {
        return await _managerBotService.GetStateInfos();
    }

    /// <summary>
    /// The body is passed on as received, and its fields decide what the service changes.
    /// </summary>
    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("{id}")]
    [HttpPatch]
    public async Task PatchBot(string id, [FromBody] BotPatchData patchData)
    {
        id = HttpUtility.UrlDecode(id);
        await _managerBotService.PatchBot(id, patchData);
    }

    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("ExcuteOnce/{id}")]
    [HttpPatch]
    public async Task ExcuteOnce(string id)
    {
        id = HttpUtility.UrlDecode(id);
        await _managerBotService.ExcuteOnce(id);
    }

    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("KillCurrentTask/{id}")]
    [HttpPatch]
    public async Task KillCurrentTask(string id)
    {
        id = HttpUtility.UrlDecode(id);
        await _managerBotService.KillCurrentTask(id);
    }

    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("ForceStart/{id}")]
    [HttpPatch]
    public async Task ForceStart(string id)
    {
        id = HttpUtility.UrlDecode(id);
        // The bot is marked active before the single run is requested.
        await _managerBotService.PatchBot(id, new BotPatchData { IsActive = true });
        await _managerBotService.ExcuteOnce(id);
    }

    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("Reset/{id}")]
    [HttpPatch]
    public async Task Reset(string id)
    {
        id = HttpUtility.UrlDecode(id);
        // Reactivates the bot and sets its fail count back to 0, without starting a run.
        await _managerBotService.PatchBot(id, new BotPatchData { IsActive = true, FailCount = 0 });
    }

    [Authorize(AuthenticationSchemes = BotWorkerAuthenticationDefaults.AuthenticationScheme)]
    [Route("ForceStop/{id}")]
    [HttpPatch]
    public async Task ForceStop(string id)
    {
        id = HttpUtility.UrlDecode(id);
        // Deactivation is sent before the running task is killed.
        await _managerBotService.PatchBot(id, new BotPatchData { IsActive = false });
        await _managerBotService.KillCurrentTask(id);
    }
}

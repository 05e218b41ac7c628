namespace BotWorker.Models.Dto;

/// <summary>
/// A patch changes only the fields that it gives.
/// </summary>
public class BotPatchData
{
    public bool? IsActive { get; set; }
    public int? FailCount { get; set; }
}

/*
 * One progress report: stage, current/total counts and optional byte counts.
 */
namespace RalroLio.Services;

public class UpdateProgress
{
    public UpdateStage Stage { get; set; }
    public int Current { get; set; }
    public int Total { get; set; }
    public long? BytesRead { get; set; }
    public long? BytesTotal { get; set; }
}

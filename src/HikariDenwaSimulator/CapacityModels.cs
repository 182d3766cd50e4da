/*
 * Immutable records for a call-capacity run: options with range checks, progress snapshots listing
 * per-call leg states, and a final result of counts and cleanup status.
 */
namespace HikariDenwaSimulator;

public sealed record CapacityLegState(int Number, string State, int? SipStatus = null, string? Detail = null);

public sealed record CapacityProgress(string Phase, IReadOnlyList<CapacityLegState> Calls);

public sealed record CapacityResult(
    string Outcome,
    int Attempts,
    int Accepted,
    int? BusyAt,
    bool CleanupComplete,
    string Message,
    IReadOnlyList<CapacityLegState> Calls);

public sealed record CapacityOptions(int MaxCalls = 50, int HoldSeconds = 5, bool IgnoreContractLimit = false)
{
    public void Validate()
    {
        // Both ranges are inclusive, so the defaults of 50 calls and 5 seconds pass, while 0 calls
        // or 31 seconds throws.
        if (MaxCalls is < 1 or > 50 || HoldSeconds is < 0 or > 30)
            throw new ArgumentException("最大着信数は1～50本、結果確認の保持時間は0～30秒で指定してください。");
    }
}

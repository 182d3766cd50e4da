/*
 * Measures how many simultaneous incoming test calls the far end accepts before it answers busy.
 * It opens legs one at a time, waits for each to ring or be answered, and stops at the first busy
 * signal, a refused leg, a timeout, another call, cancellation or an error. Each stop is an
 * outcome string that picks the Japanese result message. Every leg that was created is disposed
 * concurrently at the end, whatever the outcome, and the result carries the last snapshot of leg
 * states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace HikariDenwaSimulator;

public static class CallCapacityProbe
{
    public static async Task<CapacityResult> RunAsync(CapacityOptions options, Func<int, ICapacityProbeLeg> create, Func<bool> otherCall, Action<CapacityProgress> progress,
        CancellationToken token, Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        options.Validate();
        wait ??= Task.Delay;
        var legs = new List<ICapacityProbeLeg>();
        // outcome stays "LimitReached" until a stop sets it, and the check after the hold loop
        // relies on that value to tell whether the loop was interrupted.
        var outcome = "LimitReached"; string? failure = null;
        CapacityLegState[] observed = [];
        try
        {
            for (var number = 1; number <= options.MaxCalls; number++)
            {
                if (Check() is { } stopped) { outcome = stopped; break; }
                var leg = create(number);
                if (leg is null) { outcome = "ContractLimit"; break; }
                legs.Add(leg);
                token.ThrowIfCancellationRequested();
                leg.Start();
                progress(new("Calling", Snapshot()));
                // Up to 100 polls of 100 ms, so a leg gets about 10 seconds to become Ringing or
                // Answered before the run ends as NoResponse.
                for (var tick = 0; tick < 100; tick++)
                {
                    if (Check() is not null || IsActive(leg.State)) break;
                    await wait(TimeSpan.FromMilliseconds(100), token);
                }
                if (Check() is { } checkedInterrupted) { outcome = checkedInterrupted; break; }
                if (!IsActive(leg.State)) { outcome = "NoResponse"; break; }
                progress(new("Accepted", Snapshot()));
                // Each accepted leg is held for about one second, with checks, before the next leg
                // is opened, so a late busy or failure can still surface.
                for (var tick = 0; tick < 10; tick++) { await wait(TimeSpan.FromMilliseconds(100), token); if (Check() is { } interrupted) { outcome = interrupted; break; } }
                if (outcome != "LimitReached") break;
            }
            observed = Snapshot();
            if (outcome == "Measured" && options.HoldSeconds > 0) { progress(new("Holding", observed)); await wait(TimeSpan.FromSeconds(options.HoldSeconds), token); }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { outcome = "Cancelled"; }
        catch (Exception exception) { outcome = "Failed"; failure = exception.Message; }
        finally
        {
            // Takes the snapshot here when an exception left the loop before the final snapshot
            // was taken.
            if (observed.Length == 0) observed = Snapshot();
            // Progress errors are swallowed here so that leg disposal below still runs.
            try { progress(new("CleaningUp", Snapshot())); } catch { }
        }
        // Each leg's disposal error is caught separately; cleanupComplete is true only if no leg
        // threw.
        var cleanupComplete = (await Task.WhenAll(legs.Select(async leg => { try { await leg.DisposeAsync(); return true; } catch { return false; } }))).All(success => success);
        var accepted = observed.Count(IsActive);
        var occupied = observed.FirstOrDefault(call => call.State is "Busy")?.Number;
        var reason = outcome switch
        {
            "Measured" when accepted == 0 => "1本目からBTでした。既存通話・着信拒否設定・電話機の起動状態も確認してください。空き着信数は0本です。",
            "Measured" => $"{accepted}本の着信を受理し、{occupied}本目でBTになりました。",
            "ContractLimit" => $"{accepted}本を受理しましたが、シミュレーターの契約チャンネル上限で停止しました。実機の上限は未確定です。",
            "LimitReached" => $"少なくとも{accepted}本を受理しました。指定した最大着信数までBTは出ていません。",
            "NoResponse" => $"{legs.Count}本目の着信受理・BTを10秒以内に確認できませんでした。上限は未確定です。",
            "Cancelled" => "測定を中止しました。",
            "Interrupted" => "別の通話を検出したため中止しました。上限は未確定です。",
            "Inconclusive" => "着信の途中終了・BT以外の拒否・遅延した応答を検出しました。着信上限は確定できません。",
            _ => "発信処理に失敗しました: " + failure + " 着信上限は未確定です。"
        };
        return new CapacityResult(outcome, legs.Count, accepted, occupied, cleanupComplete,
            reason + (cleanupComplete ? " 試験呼の切断処理を完了しました。" : " 一部の試験呼の切断処理を確認できません。「終了」で停止してください。"), observed);

        CapacityLegState[] Snapshot() => [.. legs.Select(leg => leg.State)];

        // Throws on cancellation, then reports another call first, then any Failed or Ended leg,
        // then where the busy leg sits; null means keep going.
        string? Check()
        {
            token.ThrowIfCancellationRequested();
            var observed = Snapshot();
            if (otherCall()) return "Interrupted";
            if (observed.Any(call => call.State is "Failed" or "Ended")) return "Inconclusive";
            var first = observed.FirstOrDefault(call => call.State == "Busy"); if (first is null) return null;
            // For example, legs 1–3 in states Ringing, Answered, Busy give Measured with accepted
            // 2 and occupied 3, while a busy leg 2 with leg 3 still ringing gives Inconclusive.
            return first.Number == observed.Length && observed.Where(call => call.Number != first.Number).All(IsActive) ? "Measured" : "Inconclusive";
        }
    }
    /// <summary>
    /// Both Ringing and Answered count as an accepted line.
    /// </summary>
    internal static bool IsActive(CapacityLegState call) => call.State is "Ringing" or "Answered";
}

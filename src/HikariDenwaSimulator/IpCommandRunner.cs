using System.Diagnostics;

namespace HikariDenwaSimulator;

/// <summary>
/// Runs iproute2's ip with each argument as its own element, so no shell ever parses them.
/// </summary>
public sealed class IpCommandRunner : INetworkCommandRunner
{
    public async Task<string> RunAsync(string[] arguments, CancellationToken token)
    {
        var start = new ProcessStartInfo("ip")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("ipコマンドを開始できません。");
        // Both streams are drained while waiting, so a full pipe can never stall the command.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw;
        }
        var text = await output;
        var error = (await errors).Trim();
        if (process.ExitCode != 0)
            throw new IOException(error.Length > 0 ? error : $"ipコマンドが失敗しました（終了コード{process.ExitCode}）。");
        return text;
    }
}

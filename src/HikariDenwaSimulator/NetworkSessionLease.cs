/*
 * Prepares a wired test NIC for a simulator session and undoes that preparation. PrepareAsync
 * checks the NIC and its default routes, clears leftovers through RestoreAsync, brings the link up
 * if it was down, waits for carrier and then hands address setup to LinuxNetworkConfigurator.
 * State survives between runs only as JSON records in Directory: link.json for the link,
 * addresses.json for addresses and route.json for the delegated route, so RestoreAsync can revert
 * a session that ended abruptly.
 */
using System.Text;
using System.Text.Json;

namespace HikariDenwaSimulator;

public sealed class NetworkSessionLease
{
    /// <summary>
    /// Record of a NIC this class brought up; the index lets a restore notice that the name now
    /// belongs to a different interface.
    /// </summary>
    private sealed record LinkLease(string InterfaceName, int InterfaceIndex);
    private sealed record LinkState(int Index, bool Up, bool Carrier);

    private INetworkCommandRunner Runner { get; }
    private string Directory { get; }
    private string AddressPath => Path.Combine(Directory, "addresses.json");
    private string LinkPath => Path.Combine(Directory, "link.json");

    public NetworkSessionLease(INetworkCommandRunner runner, string directory)
    {
        Runner = runner;
        Directory = directory;
    }

    private async Task<LinkState> ReadLinkAsync(string nic, CancellationToken token)
    {
        using var links = JsonDocument.Parse(await Runner.RunAsync(["-j", "link", "show", "dev", nic], token));
        // Exactly one entry whose ifname matches is accepted; anything else, including an empty
        // array, is an IOException.
        var entries = links.RootElement.EnumerateArray().ToArray();
        if (entries.Length != 1 || entries[0].GetProperty("ifname").GetString() != nic)
            throw new IOException("試験用NICを確認できません。");
        var link = entries[0];
        // Only the ether link type passes, and a NIC with a wireless directory under
        // /sys/class/net is refused even if it reports ether.
        if (!link.TryGetProperty("link_type", out var type) || type.GetString() != "ether" ||
            System.IO.Directory.Exists($"/sys/class/net/{nic}/wireless"))
            throw new IOException("主装置へ直結した有線LANを指定してください。");
        var flags = link.GetProperty("flags").EnumerateArray().Select(f => f.GetString()).ToArray();
        // Up comes from the UP flag and Carrier from LOWER_UP, so a link can be up without
        // carrier.
        return new LinkState(link.GetProperty("ifindex").GetInt32(), flags.Contains("UP"), flags.Contains("LOWER_UP"));
    }

    private async Task CheckDefaultRoutesAsync(string nic, CancellationToken token)
    {
        // Both IPv4 and IPv6 are checked; one default route through the NIC in either family
        // rejects it.
        foreach (var flag in new[] { "-4", "-6" })
        {
            using var routes = JsonDocument.Parse(await Runner.RunAsync(["-j", flag, "route", "show", "default", "dev", nic], token));
            if (routes.RootElement.GetArrayLength() > 0)
                throw new InvalidOperationException("インターネット用の既定経路があるNICでは開始できません。実機へ直結した試験用NICを指定してください。");
        }
    }

    public async Task PrepareAsync(SimulatorConfig config, Action<string> phase, CancellationToken token)
    {
        // Runs before any change to the NIC; its return value is discarded.
        LinuxNetworkPlan.Build(config);
        await ReadLinkAsync(config.NetworkInterfaceName, token);
        await CheckDefaultRoutesAsync(config.NetworkInterfaceName, token);
        // Leftovers from an earlier session are reverted before new state is written; if any
        // revert fails, its AggregateException stops preparation here.
        await RestoreAsync();
        token.ThrowIfCancellationRequested();
        // Read again after the restore, since the restore may have taken the link down.
        var link = await ReadLinkAsync(config.NetworkInterfaceName, token);
        if (!link.Up)
        {
            // The record is written before the link is raised, so an interruption right after
            // still leaves RestoreAsync enough to bring it down; a link that was already up gets
            // no record and stays up.
            System.IO.Directory.CreateDirectory(Directory);
            // Writing a .tmp file and moving it over keeps a half-written link.json from being
            // read.
            await File.WriteAllTextAsync(LinkPath + ".tmp",
                JsonSerializer.Serialize(new LinkLease(config.NetworkInterfaceName, link.Index)), token);
            File.Move(LinkPath + ".tmp", LinkPath, true);
            await Runner.RunAsync(["link", "set", "dev", config.NetworkInterfaceName, "up"], token);
        }
        phase("WaitingForLink");
        // Polls every 250 ms until carrier appears; a changed index or a downed link aborts, and
        // only the token ends the wait if carrier never comes.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var state = await ReadLinkAsync(config.NetworkInterfaceName, token);
            if (state.Index != link.Index)
                throw new IOException("NICが交換されたため開始を中止しました。");
            if (!state.Up)
                throw new IOException("準備中にNICが無効になりました。");
            if (state.Carrier)
                break;
            await Task.Delay(250, token);
        }
        await CheckDefaultRoutesAsync(config.NetworkInterfaceName, token);
        phase("PreparingNetwork");
        var configurator = new LinuxNetworkConfigurator(Runner);
        await configurator.ApplyAsync(config, AddressPath, token);
        await configurator.EnsureLinkLocalAsync(config, AddressPath, token);
        await configurator.WaitForServiceAddressesAsync(config, token);
    }

    public async Task RestoreAsync()
    {
        // Each revert step runs even if an earlier one failed; their exceptions are collected and
        // thrown together at the end.
        var errors = new List<Exception>();
        async Task Attempt(Func<Task> operation)
        {
            try { await operation(); }
            catch (Exception exception) { errors.Add(exception); }
        }
        await Attempt(() => new DelegatedRouteLease(Runner, Path.Combine(Directory, "route.json")).RevertAsync());
        // No cancellation token is passed, so a restore is not cut short once it starts.
        await Attempt(() => new LinuxNetworkConfigurator(Runner).RevertAsync(AddressPath, default));
        await Attempt(async () =>
        {
            if (!File.Exists(LinkPath)) return;
            var lease = JsonSerializer.Deserialize<LinkLease>(await File.ReadAllTextAsync(LinkPath))
                ?? throw new IOException("NIC状態の復元記録が不正です。");
            var actual = await ReadLinkAsync(lease.InterfaceName, CancellationToken.None);
            // If the name now maps to another index, the record is kept instead of downing an
            // unrelated NIC.
            if (actual.Index != lease.InterfaceIndex)
                throw new IOException("NICの識別番号が変わったため、NIC状態の復元を中止しました。記録は保持します。");
            if (actual.Up)
                await Runner.RunAsync(["link", "set", "dev", lease.InterfaceName, "down"], CancellationToken.None);
            // Read again to confirm the link is down; link.json is deleted only after that check
            // passes, so a failed restore can be retried.
            actual = await ReadLinkAsync(lease.InterfaceName, CancellationToken.None);
            if (actual.Index != lease.InterfaceIndex || actual.Up)
                throw new IOException("NIC状態の復元を確認できません。記録は保持します。");
            File.Delete(LinkPath);
        });
        if (errors.Count > 0)
            throw new AggregateException("復元できない設定があります。記録を保持しました。「終了」で再試行できます。", errors);
    }
}

/*
 * Adds a configuration plan's test IP addresses to a Linux network interface, and can later remove
 * them, with a journal file on disk recording which addresses this code itself added. Every change
 * follows the same pattern: the journal is saved first, then the runner command is issued, then
 * the interface is read back as JSON and checked, including that its interface index has not
 * changed. A ".lock" file opened with no sharing serialises apply, revert and link-local
 * preparation against each other. Apply must be followed by revert before another apply. The wait
 * methods only poll the interface until duplicate address detection settles.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace HikariDenwaSimulator;

public sealed class LinuxNetworkConfigurator
{
    private readonly INetworkCommandRunner runner;

    public LinuxNetworkConfigurator(INetworkCommandRunner runner) => this.runner = runner;

    /// <summary>
    /// Reads one interface's state from iproute2-style JSON. Addresses are canonicalised by
    /// ToAddress so they compare equal to plan addresses regardless of how the text was written,
    /// e.g. "fe80:0:0::1" becomes "fe80::1".
    /// </summary>
    private async Task<NetworkState> ReadAsync(string nic, CancellationToken token)
    {
        using var document = JsonDocument.Parse(await runner.RunAsync(["-j", "address", "show", "dev", nic], token));
        var interfaces = document.RootElement.EnumerateArray().ToArray();
        // Zero results or more than one result, or a name that differs, means the interface cannot
        // be identified, so any later change is refused.
        if (interfaces.Length != 1 || interfaces[0].GetProperty("ifname").GetString() != nic)
        {
            throw new IOException("指定したNICを一意に取得できません。");
        }
        var items = interfaces[0].GetProperty("addr_info").EnumerateArray()
            .Where(item => item.GetProperty("family").GetString() is "inet" or "inet6").ToArray();
        // A missing flags array yields no flags, so LinkReady is false.
        var flags = interfaces[0].TryGetProperty("flags", out var flagItems)
            ? flagItems.EnumerateArray().Select(flag => flag.GetString()!).ToArray()
            : [];
        var index = interfaces[0].GetProperty("ifindex").GetInt32();
        var addresses = items.Select(ToAddress).ToList();
        var mac = interfaces[0].TryGetProperty("address", out var link) ? link.GetString() : null;
        // The link only counts as ready when it is both administratively up and has carrier.
        var ready = flags.Contains("UP") && flags.Contains("LOWER_UP");
        // Tentative addresses are still under duplicate address detection; dadfailed addresses
        // failed it. Both come from boolean fields on each address entry.
        var tentative = items.Where(item => HasFlag(item, "tentative")).Select(ToAddress).ToHashSet();
        var duplicate = items.Where(item => HasFlag(item, "dadfailed")).Select(ToAddress).ToHashSet();
        return new(index, addresses, mac, ready, tentative, duplicate);
    }

    /// <summary>
    /// Writes to a side file and then replaces the journal in one move, so an interrupted write
    /// leaves the previous journal whole rather than a truncated one.
    /// </summary>
    private static void Save(string path, NetworkJournal journal)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(journal, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Adds only those plan addresses the interface lacks, so addresses that existed beforehand are
    /// never journaled and never removed by revert.
    /// </summary>
    public async Task ApplyAsync(SimulatorConfig config, string journalPath, CancellationToken token = default)
    {
        var plan = LinuxNetworkPlan.Build(config);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(journalPath))!);
        // Held until the method returns. A second holder in any process fails to open it instead
        // of racing on the journal.
        using var guard = new FileStream(journalPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // An existing journal means an earlier apply was never reverted. Applying again would
        // overwrite the record of what must be removed.
        if (File.Exists(journalPath))
        {
            throw new InvalidOperationException("前回の適用記録が残っています。先に復元してください。");
        }
        var before = await ReadAsync(plan.InterfaceName, token);
        var additions = new List<OwnedNetworkAddress>();
        foreach (var command in plan.Commands)
        {
            var parts = command.Arguments[3].Split('/');
            // Canonicalised as ToAddress does, so the plan's text matches the NIC's readback.
            var address = new OwnedNetworkAddress(command.Arguments[0] == "-6" ? "inet6" : "inet",
                IPAddress.Parse(parts[0]).ToString(), int.Parse(parts[1]));
            // The same address with another prefix belongs to someone else's configuration; adding
            // ours would change it, so the whole apply stops before anything is written.
            if (before.Addresses.Any(a => a.Address == address.Address && a.PrefixLength != address.PrefixLength))
            {
                throw new InvalidOperationException("同じIPが異なるプレフィックスで存在します。既存設定を上書きせず中止しました。");
            }
            if (!before.Addresses.Contains(address))
            {
                additions.Add(address);
            }
        }
        // The empty journal is saved before any change, so even a failure on the first address
        // leaves a record naming the interface and its index.
        var journal = new NetworkJournal(plan.InterfaceName, before.Index, []);
        Save(journalPath, journal);
        try
        {
            foreach (var address in additions)
            {
                // Write-ahead: the address is journaled before the add, so a crash after the add
                // still leaves it recorded for revert.
                journal.Addresses.Add(address);
                Save(journalPath, journal);
                try
                {
                    await runner.RunAsync([address.Family == "inet6" ? "-6" : "-4", "address", "add",
                    $"{address.Address}/{address.PrefixLength}", "dev", plan.InterfaceName], token);
                }
                catch (IOException)
                {
                    // A command failure is taken to mean nothing was added, so the entry is
                    // dropped before the outer handler reverts the rest.
                    journal.Addresses.Remove(address);
                    Save(journalPath, journal);
                    throw;
                }
                var after = await ReadAsync(plan.InterfaceName, token);
                // A changed index means the name now refers to a different interface. Either this
                // or a missing address fails the apply.
                if (after.Index != before.Index || !after.Addresses.Contains(address))
                {
                    throw new IOException("アドレスの適用結果を確認できません。");
                }
            }
        }
        catch (Exception applyError)
        {
            // Calls the core directly because this method already holds the lock, and RevertAsync
            // would fail to open it again. CancellationToken.None keeps a cancelled caller from
            // also cancelling the cleanup.
            try { await RevertCoreAsync(journalPath, CancellationToken.None); }
            catch (Exception cleanupError)
            {
                // The journal survives a failed cleanup, since RevertCoreAsync deletes it only at
                // the end, so a later RevertAsync can retry.
                throw new AggregateException("適用と自動復元の両方に失敗しました。適用記録を保持しています。",
                    applyError, cleanupError);
            }
            throw;
        }
    }

    public async Task RevertAsync(string journalPath, CancellationToken token = default)
    {
        using var guard = new FileStream(journalPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        await RevertCoreAsync(journalPath, token);
    }

    /// <summary>
    /// Removes journaled addresses newest first, skipping any already gone. It deletes the journal
    /// only after every removal is confirmed; any exception leaves the journal for a retry. A
    /// missing journal means there is nothing to undo.
    /// </summary>
    private async Task RevertCoreAsync(string path, CancellationToken token)
    {
        if (!File.Exists(path))
        {
            return;
        }
        var journal = JsonSerializer.Deserialize<NetworkJournal>(await File.ReadAllTextAsync(path, token))
            ?? throw new IOException("適用記録が不正です。");
        var current = await ReadAsync(journal.InterfaceName, token);
        // Refuses to touch an interface whose index differs from the one recorded, even if the
        // name matches.
        if (current.Index != journal.InterfaceIndex)
        {
            throw new IOException("NICの識別番号が変わっています。別NICの変更を避けるため復元を中止しました。");
        }
        foreach (var address in journal.Addresses.AsEnumerable().Reverse())
        {
            if (current.Addresses.Contains(address))
            {
                await runner.RunAsync([address.Family == "inet6" ? "-6" : "-4", "address", "del",
                    $"{address.Address}/{address.PrefixLength}", "dev", journal.InterfaceName], token);
                // Re-reads after each delete so the next Contains check and the index check see
                // the current state.
                current = await ReadAsync(journal.InterfaceName, token);
                if (current.Index != journal.InterfaceIndex || current.Addresses.Contains(address))
                {
                    throw new IOException("アドレスの復元結果を確認できません。記録を保持しています。");
                }
            }
        }
        File.Delete(path);
    }

    /// <summary>
    /// Returns true only when it added a link-local address itself. It returns false when router
    /// advertisement is not needed or a link-local address already exists, after waiting for that
    /// address to finish detection.
    /// </summary>
    public async Task<bool> EnsureLinkLocalAsync(
        SimulatorConfig config, string journalPath, CancellationToken token = default)
    {
        var plan = LinuxNetworkPlan.Build(config);
        if (!plan.RequiresRouterAdvertisement)
        {
            return false;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(journalPath))!);
        using var guard = new FileStream(journalPath + ".lock",
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var before = await ReadAsync(plan.InterfaceName, token);
        if (!before.LinkReady)
        {
            throw new IOException("試験NICのリンクが確立していません。主装置の電源とケーブルを確認し、リンク確立後に再開始してください。");
        }
        var existing = before.Addresses.FirstOrDefault(address => address.Family == "inet6"
            && IPAddress.Parse(address.Address).IsIPv6LinkLocal);
        NetworkJournal? journal = null;
        if (File.Exists(journalPath))
        {
            journal = JsonSerializer.Deserialize<NetworkJournal>(await File.ReadAllTextAsync(journalPath, token))
                ?? throw new IOException("適用記録が不正です。");
            // A journal for another interface name or index blocks the whole operation, even when
            // a link-local address already exists.
            if (journal.InterfaceName != plan.InterfaceName || journal.InterfaceIndex != before.Index)
            {
                throw new IOException("NICの適用記録と現在のNICが一致しません。リンクローカルの追加を中止しました。");
            }
        }
        if (existing is not null)
        {
            await WaitForLinkLocalAsync(plan.InterfaceName, before.Index, existing, token);
            return false;
        }
        // Without a journal there is no apply to attach the new address to, so it could never be
        // reverted.
        if (journal is null)
        {
            throw new IOException("リンクローカルアドレスがありません。先に「NICへ適用」を実行してください。");
        }
        // Every plan address must still be present, otherwise the interface has drifted from what
        // the journal describes.
        foreach (var command in plan.Commands)
        {
            var parts = command.Arguments[3].Split('/');
            var expected = new OwnedNetworkAddress(command.Arguments[0] == "-6" ? "inet6" : "inet",
                IPAddress.Parse(parts[0]).ToString(), int.Parse(parts[1]));
            if (!before.Addresses.Contains(expected))
            {
                throw new IOException("試験用アドレスが不足しています。NICの設定を復元してから再適用してください。");
            }
        }
        var address = new OwnedNetworkAddress("inet6", LinkLocalFromMac(before.Mac).ToString(), 64);
        // A retry after an earlier failure may find the address already journaled; adding it once
        // keeps revert from deleting it twice.
        if (!journal.Addresses.Contains(address))
        {
            journal.Addresses.Add(address);
        }
        Save(journalPath, journal);
        try
        {
            try
            {
                await runner.RunAsync(["-6", "address", "add", address.Address + "/64", "dev", plan.InterfaceName], token);
            }
            catch (IOException)
            {
                journal.Addresses.Remove(address);
                Save(journalPath, journal);
                throw;
            }
            await WaitForLinkLocalAsync(plan.InterfaceName, before.Index, address, token);
            return true;
        }
        catch (Exception prepareError)
        {
            // Cleanup runs only while the address is still journaled. The inner catch already
            // removed it when the add command itself failed.
            if (journal.Addresses.Contains(address))
            {
                try
                {
                    // A fresh five-second token, unrelated to the caller's, so cleanup can run
                    // even when the failure was the caller's cancellation.
                    using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    var current = await ReadAsync(plan.InterfaceName, cleanup.Token);
                    if (current.Index != before.Index)
                    {
                        throw new IOException("NICの識別番号が変わったため、自動復元を中止しました。");
                    }
                    if (current.Addresses.Contains(address))
                    {
                        await runner.RunAsync(["-6", "address", "del", address.Address + "/64",
                            "dev", plan.InterfaceName], cleanup.Token);
                        current = await ReadAsync(plan.InterfaceName, cleanup.Token);
                        if (current.Index != before.Index || current.Addresses.Contains(address))
                        {
                            throw new IOException("リンクローカルの自動復元を確認できません。");
                        }
                    }
                    journal.Addresses.Remove(address);
                    Save(journalPath, journal);
                }
                catch (Exception cleanupError)
                {
                    throw new AggregateException("リンクローカルの準備と自動復元に失敗しました。適用記録を保持しています。",
                        prepareError, cleanupError);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Polls every 100 ms until the address leaves the tentative state. Checks run in this order:
    /// index, link, presence, duplicate. The caller's token and a five-second deadline share one
    /// linked source.
    /// </summary>
    private async Task WaitForLinkLocalAsync(
        string nic, int index, OwnedNetworkAddress address, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            while (true)
            {
                var current = await ReadAsync(nic, deadline.Token);
                if (current.Index != index)
                {
                    throw new IOException("NICの識別番号が変わったため、開始を中止しました。");
                }
                if (!current.LinkReady)
                {
                    throw new IOException("試験NICのリンクが切れました。主装置の電源とケーブルを確認してください。");
                }
                if (!current.Addresses.Contains(address))
                {
                    throw new IOException("準備中にリンクローカルアドレスが削除されました。");
                }
                if (current.Duplicate.Contains(address))
                {
                    throw new IOException("リンクローカルアドレスの重複が検出されました。主装置との接続とNICのアドレスを確認してください。");
                }
                if (!current.Tentative.Contains(address))
                {
                    return;
                }
                await Task.Delay(100, deadline.Token);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new IOException("リンクローカルアドレスの重複検査が5秒以内に完了しませんでした。リンク状態を確認して再開始してください。");
        }
    }

    /// <summary>
    /// Builds a modified EUI-64 link-local address. MAC 00:11:22:33:44:55 gives 02 11 22 ff fe 33
    /// 44 55 after the fe80 prefix, i.e. fe80::211:22ff:fe33:4455.
    /// </summary>
    private static IPAddress LinkLocalFromMac(string? text)
    {
        byte[] mac;
        try
        {
            // Six colon-separated groups are required. A group of the wrong length then makes the
            // hex text odd or the byte count differ from six.
            if (text is null || text.Split(':').Length != 6)
            {
                throw new FormatException();
            }
            mac = Convert.FromHexString(text.Replace(":", ""));
            // Rejects multicast MACs (low bit of the first byte set) and the all-zero MAC, neither
            // of which yields a usable interface identifier.
            if (mac.Length != 6 || (mac[0] & 1) != 0 || mac.All(b => b == 0))
            {
                throw new FormatException();
            }
        }
        catch (FormatException)
        {
            throw new IOException("試験NICのEthernet MACアドレスを取得できません。リンクローカルの追加を中止しました。");
        }
        return new([0xfe, 0x80, 0, 0, 0, 0, 0, 0,
            (byte)(mac[0] ^ 2), mac[1], mac[2], 0xff, 0xfe, mac[3], mac[4], mac[5]]);
    }

    /// <summary>
    /// Changes nothing and takes no lock. It confirms every plan address, plus the existing
    /// link-local one when router advertisement is needed, is present, not duplicated and no longer
    /// tentative within five seconds.
    /// </summary>
    public async Task WaitForServiceAddressesAsync(SimulatorConfig config, CancellationToken token = default)
    {
        var plan = LinuxNetworkPlan.Build(config);
        var required = plan.Commands.Select(command =>
        {
            var parts = command.Arguments[3].Split('/');
            return new OwnedNetworkAddress(command.Arguments[0] == "-6" ? "inet6" : "inet",
                IPAddress.Parse(parts[0]).ToString(), int.Parse(parts[1]));
        }).ToList();
        var before = await ReadAsync(plan.InterfaceName, token);
        if (plan.RequiresRouterAdvertisement)
        {
            var linkLocal = before.Addresses.FirstOrDefault(address =>
                address.Family == "inet6" && IPAddress.Parse(address.Address).IsIPv6LinkLocal)
                ?? throw new IOException("試験NICのIPv6リンクローカルアドレスがありません。回線を終了してから開始し直してください。");
            required.Add(linkLocal);
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        string pending = "";
        try
        {
            // The first pass uses the state already read, so addresses that have settled return
            // without any delay.
            var state = before;
            while (true)
            {
                // Catches a deadline that expired during the previous ReadAsync before the stale
                // state is judged.
                deadline.Token.ThrowIfCancellationRequested();
                if (state.Index != before.Index)
                {
                    throw new IOException("準備中にNICの識別番号が変わったため、回線の開始を中止しました。");
                }
                if (!state.LinkReady)
                {
                    throw new IOException("準備中に試験NICのリンクが切れました。PBXの電源とケーブルを確認してください。");
                }
                var missing = required.FirstOrDefault(address => !state.Addresses.Contains(address));
                if (missing is not null)
                {
                    throw new IOException($"試験NICに必要なアドレスがありません: {missing.Address}。回線を終了してから開始し直してください。");
                }
                var duplicate = required.FirstOrDefault(state.Duplicate.Contains);
                if (duplicate is not null)
                {
                    throw new IOException($"試験用アドレスの重複を検出しました: {duplicate.Address}。PBX側とPC側のアドレスを確認してください。");
                }
                var pendingAddresses = required.Where(state.Tentative.Contains).ToArray();
                if (pendingAddresses.Length == 0)
                {
                    return;
                }
                // Remembers the last still-tentative addresses so the timeout message can name
                // them.
                pending = string.Join(", ", pendingAddresses.Select(address => address.Address));
                await Task.Delay(100, deadline.Token);
                state = await ReadAsync(plan.InterfaceName, deadline.Token);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new IOException($"試験用アドレスの重複検査が5秒以内に完了しませんでした: {pending}。回線は開始していません。");
        }
    }

    internal static OwnedNetworkAddress ToAddress(JsonElement item) => new(
        item.GetProperty("family").GetString()!,
        IPAddress.Parse(item.GetProperty("local").GetString()!).ToString(),
        item.GetProperty("prefixlen").GetInt32());

    /// <summary>
    /// Only a JSON true counts; an absent field or false means the flag is off.
    /// </summary>
    internal static bool HasFlag(JsonElement item, string name)
        => item.TryGetProperty(name, out var flag) && flag.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Index is the kernel interface index, used to detect the named interface being replaced
    /// between reads.
    /// </summary>
    private sealed record NetworkState(int Index, List<OwnedNetworkAddress> Addresses,
        string? Mac, bool LinkReady, HashSet<OwnedNetworkAddress> Tentative,
        HashSet<OwnedNetworkAddress> Duplicate);
}

/*
 * Loads the simulator settings from JSON, checks them for consistency, and checks that the host
 * has the needed addresses on the chosen network interface. It also adds and removes an IPv6 route
 * for the delegated prefix through a command runner. Before adding, it writes a JSON record of
 * that route to disk, and it deletes the record only after the route is confirmed gone. A
 * semaphore serializes apply and revert. Validation collects its messages into lists, while
 * loading and route handling report problems by throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace HikariDenwaSimulator;

public static class ConfigurationCheck
{
    /// <summary>
    /// Throws FormatException when the root or the selected section is not an object, or when
    /// deserialization yields null; unknown properties also make deserialization throw.
    /// </summary>
    public static SimulatorConfig Load(string path)
    {
        using var file = File.OpenRead(path);
        using var document = JsonDocument.Parse(file);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("設定の最上位はJSONオブジェクトにしてください。");
        var element = document.RootElement;
        // The settings may be a bare object or nested under a "Simulator" property.
        if (element.TryGetProperty("Simulator", out var simulator)) element = simulator;
        if (element.ValueKind != JsonValueKind.Object) throw new FormatException("Simulator設定はJSONオブジェクトにしてください。");
        // "_comment" is removed because unmapped members are rejected; only the key at this level
        // is dropped.
        var node = JsonNode.Parse(element.GetRawText())!.AsObject(); node.Remove("_comment");
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
        return node.Deserialize<SimulatorConfig>(options) ?? throw new FormatException("設定が空です。");
    }

    /// <summary>
    /// Every check runs and adds its own message, so the caller sees all problems at once; an empty
    /// list means the config passed.
    /// </summary>
    public static IReadOnlyList<string> Validate(SimulatorConfig config)
    {
        var errors = new List<string>();
        var networkError = config.ValidateNetworkSettings();
        if (networkError is not null) errors.Add(networkError);
        if (string.IsNullOrWhiteSpace(config.DhcpContractedNumber)) errors.Add("DhcpContractedNumberを入力してください。");
        if (string.IsNullOrWhiteSpace(config.SimulatorContractedNumber)) errors.Add("SimulatorContractedNumberを入力してください。");
        if (config.ListenPort is < 1 or > 65535) errors.Add("ListenPortは1～65535にしてください。");
        if (config.DhcpListenPort is < 1 or > 65535) errors.Add("DhcpListenPortは1～65535にしてください。");
        if (config.ContractedChannelCount < 0) errors.Add("ContractedChannelCountは0以上にしてください。");
        if (config.Dhcpv6DelegatedPrefixLength is < 0 or > 128) errors.Add("Dhcpv6DelegatedPrefixLengthは0～128にしてください。");
        if (config.RaLocalPrefixLength is < 0 or > 128) errors.Add("RaLocalPrefixLengthは0～128にしてください。");
        // Values that do not parse are skipped here. A first byte of 224 or more covers multicast
        // and everything above it. The message is added once for each offending address.
        foreach (var value in new[] { config.ListenAddress, config.DhcpSimulatorAddress, config.EffectiveSipServerAddress, config.DhcpOfferedClientAddress })
            if (IPAddress.TryParse(value, out var address) &&
                (address.Equals(IPAddress.Any) || address.Equals(IPAddress.Broadcast) || address.GetAddressBytes()[0] >= 224))
                errors.Add("IPv4アドレスにはワイルドカード・ブロードキャスト・マルチキャストを指定できません。");
        if (IPAddress.TryParse(config.DhcpSubnetMask, out var mask) && mask.AddressFamily == AddressFamily.InterNetwork)
        {
            var bits = mask.GetAddressBytes().SelectMany(b => Enumerable.Range(0, 8).Select(i => (b & (128 >> i)) != 0)).ToArray();
            var firstZero = Array.IndexOf(bits, false); if (firstZero >= 0 && bits.Skip(firstZero).Any(set => set)) errors.Add("DhcpSubnetMaskは連続したビットのマスクにしてください。");
        }
        if (config.DhcpAdditionalNumbers is null || config.SimulatorAdditionalNumbers is null || config.DhcpClasslessStaticRoutes is null || config.Dhcpv6DomainSearchSuffixes is null)
            errors.Add("配列の設定にnullは指定できません。空の場合は[]を使ってください。");
        // The fallback to an empty list avoids a throw when the additional numbers are null, which
        // is already reported above.
        if (!string.IsNullOrWhiteSpace(config.FaxReceiveNumber) && config.FaxReceiveNumber != config.SimulatorContractedNumber &&
            !(config.SimulatorAdditionalNumbers ?? []).Contains(config.FaxReceiveNumber))
            errors.Add("FaxReceiveNumberはSimulator側の契約番号か追加番号にしてください。");
        if (config.Dhcpv6Enabled)
        {
            if (string.IsNullOrWhiteSpace(config.NumberInfoHostName) || string.IsNullOrWhiteSpace(config.VersionInfoHostName))
                errors.Add("IPv6を使う場合はNumberInfoHostNameとVersionInfoHostNameを入力してください。");
        }
        return errors;
    }

    /// <summary>
    /// Returns an empty list when every configured address is blank or loopback, because then no
    /// interface is required.
    /// </summary>
    public static IReadOnlyList<string> ValidateInterface(SimulatorConfig config)
    {
        var errors = new List<string>();
        // IPAddress.Parse throws FormatException on malformed text, so a bad address ends this
        // method with an exception instead of an error entry.
        var addresses = new[] { config.ListenAddress, config.DhcpSimulatorAddress, config.Dhcpv6Enabled ? config.RaLocalAddress : "" }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(IPAddress.Parse).Where(a => !IPAddress.IsLoopback(a)).Distinct().ToArray();
        if (addresses.Length == 0) return errors;
        if (string.IsNullOrWhiteSpace(config.NetworkInterfaceName)) return ["NetworkInterfaceNameで試験専用NICを指定してください。"];
        // The interface name must match exactly; the first match is used.
        var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == config.NetworkInterfaceName);
        if (nic is null) return ["指定されたNICがありません。interfacesコマンドで確認してください。"];
        var actual = nic.GetIPProperties().UnicastAddresses.Select(a => a.Address).ToArray();
        foreach (var required in addresses) if (!actual.Contains(required)) errors.Add($"指定されたNICに必要なアドレスがありません: {required}");
        return errors;
    }
}

/// <summary>
/// The record file at path marks a route that this class added and that may still need removing.
/// </summary>
public sealed class DelegatedRouteLease
{
    private INetworkCommandRunner runner;
    private string path;
    /// <summary>
    /// Serializes ApplyAsync and RevertAsync on this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DelegatedRouteLease(INetworkCommandRunner runner, string path)
    {
        this.runner = runner;
        this.path = path;
    }

    /// <summary>
    /// The route listing is read as a JSON array. An empty array gives false. Only the first entry
    /// is examined: it gives true when its gateway equals the lease gateway once both are parsed,
    /// and otherwise it throws rather than overwrite the other route.
    /// </summary>
    private async Task<bool> ExistsAsync(Lease lease)
    {
        var output = await runner.RunAsync(["-j", "-6", "route", "show", lease.Prefix, "dev", lease.InterfaceName], CancellationToken.None);
        using var routes = JsonDocument.Parse(output);
        foreach (var route in routes.RootElement.EnumerateArray())
        {
            var gateway = route.TryGetProperty("gateway", out var value) ? value.GetString() : null;
            if (gateway is not null && IPAddress.Parse(gateway).Equals(IPAddress.Parse(lease.Gateway))) return true;
            throw new InvalidOperationException("委譲プレフィックスに別の経路が存在します。上書きは行いません。");
        }
        return false;
    }

    public async Task ApplyAsync(SimulatorConfig config, IPAddress gateway)
    {
        // Requires a link-local gateway and a delegated prefix; IPv6 must be enabled.
        if (!gateway.IsIPv6LinkLocal) throw new ArgumentException("BRU経路にはリンクローカルアドレスが必要です。");
        var plan = LinuxNetworkPlan.Build(config); if (plan.DelegatedPrefix is null) throw new InvalidOperationException("IPv6が無効です。");
        await _gate.WaitAsync();
        try
        {
            // Rebuilding from the bytes drops any scope id, so the stored gateway text carries no
            // zone suffix.
            var lease = new Lease(plan.InterfaceName, plan.DelegatedPrefix, new IPAddress(gateway.GetAddressBytes()).ToString());
            // A record left from an earlier apply must describe the same route, compared by record
            // value equality, or the caller has to revert first; a record that reads as null also
            // fails.
            if (System.IO.File.Exists(this.path)) { var old = System.Text.Json.JsonSerializer.Deserialize<Lease>(await System.IO.File.ReadAllTextAsync(this.path)); if (old != lease) throw new InvalidOperationException("前回のBRU経路を復元してから再試行してください。"); }
            // When the route already exists, nothing is written and the method returns.
            if (await ExistsAsync(lease)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // The record goes to a temporary file first and is then moved over path, and it is
            // written before the route is added, so RevertAsync can find the route even if the add
            // or the check after it fails.
            var temporary = path + ".tmp"; await System.IO.File.WriteAllTextAsync(temporary, System.Text.Json.JsonSerializer.Serialize(lease));
            System.IO.File.Move(temporary, path, true);
            await runner.RunAsync(["-6", "route", "add", lease.Prefix, "via", lease.Gateway, "dev", lease.InterfaceName], CancellationToken.None);
            if (!await ExistsAsync(lease)) throw new System.IO.IOException("BRU経路を確認できません。");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Does nothing when no record exists. It deletes the route only if it is present, checks
    /// again, and removes the record only after the route is confirmed gone, so a failed attempt
    /// can be retried.
    /// </summary>
    public async Task RevertAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!System.IO.File.Exists(this.path)) return;
            var json = await System.IO.File.ReadAllTextAsync(this.path);
            var lease = System.Text.Json.JsonSerializer.Deserialize<Lease>(json) ?? throw new System.IO.IOException("BRU経路の記録が不正です。");
            if (await ExistsAsync(lease)) await runner.RunAsync(["-6", "route", "del", lease.Prefix, "via", lease.Gateway, "dev", lease.InterfaceName], CancellationToken.None);
            if (await ExistsAsync(lease)) throw new System.IO.IOException("BRU経路の復元結果を確認できません。");
            System.IO.File.Delete(this.path);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Value equality on these three strings decides whether an earlier record matches a new apply.
    /// </summary>
    private sealed record Lease(string InterfaceName, string Prefix, string Gateway);
}

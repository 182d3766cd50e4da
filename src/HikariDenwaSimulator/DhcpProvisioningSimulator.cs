using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace HikariDenwaSimulator;

/// <summary>
/// DHCPv4 server for the one device on the test NIC: every client gets DhcpOfferedClientAddress.
/// </summary>
public sealed class DhcpProvisioningSimulator(SimulatorConfig config)
{
    private const byte Discover = 1, Offer = 2, Request = 3, Decline = 4, Ack = 5, Nak = 6, Release = 7;
    /// <summary>
    /// The site-specific option carrying the device-side numbers and the management URL as text:
    /// "tel=&lt;contracted&gt;,&lt;additional&gt;...;url=&lt;DhcpHgwManagementUrl&gt;".
    /// </summary>
    internal const byte NumberInfoOption = 224;
    internal const uint LeaseSeconds = 3600;
    private static readonly byte[] Cookie = [99, 130, 83, 99];
    private readonly SimulatorConfig _config = config;
    private Socket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private byte[] _options = [];

    public event Action<string>? OnLog;
    public event Action<Exception>? OnFault;
    public bool IsRunning => _socket is not null;

    public void Start()
    {
        if (IsRunning) return;
        // Options are built first, so a bad route entry fails the start before any socket opens.
        _options = BuildOptions();
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            LinuxSocketBinding.BindToInterface(socket, _config.NetworkInterfaceName);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.EnableBroadcast = true;
            // Clients without an address broadcast, so only the wildcard address receives them.
            socket.Bind(new IPEndPoint(IPAddress.Any, _config.DhcpListenPort));
        }
        catch { socket.Dispose(); throw; }
        _socket = socket;
        _cts = new CancellationTokenSource();
        _loop = ProvisioningReceiver.RunAsync(socket, new IPEndPoint(IPAddress.Any, 0), Handle, "DHCPv4", Log, Fault, _cts.Token);
        Log($"[DHCPv4] {_config.NetworkInterfaceName}のUDP {_config.DhcpListenPort}で待ち受けます。払い出し: {_config.DhcpOfferedClientAddress}");
    }

    public void Stop() => ProvisioningReceiver.Stop(ref _socket, ref _cts, ref _loop);

    private void Log(string text) => OnLog?.Invoke(text);
    private void Fault(Exception error) => OnFault?.Invoke(error);

    private async ValueTask Handle(Socket socket, byte[] data, int length, EndPoint from, CancellationToken token)
    {
        // BOOTREQUEST over Ethernet with the magic cookie; anything else is not for us.
        if (length < 240 || data[0] != 1 || data[1] != 1 || data[2] != 6 || !data.AsSpan(236, 4).SequenceEqual(Cookie)) return;
        var options = ParseOptions(data.AsSpan(240, length - 240));
        if (!options.TryGetValue(53, out var type) || type.Length != 1) return;
        var offered = IPAddress.Parse(_config.DhcpOfferedClientAddress);
        var server = IPAddress.Parse(_config.DhcpSimulatorAddress);
        var client = new IPAddress(data.AsSpan(12, 4));
        var mac = string.Join(':', data.Skip(28).Take(6).Select(b => b.ToString("x2")));
        byte reply;
        switch (type[0])
        {
            case Discover:
                reply = Offer;
                break;
            case Request:
                // A server identifier naming another server means the client chose that one.
                if (options.TryGetValue(54, out var id) && !new IPAddress(id).Equals(server)) return;
                var requested = options.TryGetValue(50, out var wanted) && wanted.Length == 4 ? new IPAddress(wanted) : client;
                reply = requested.Equals(offered) ? Ack : Nak;
                break;
            case Release or Decline:
                Log($"[DHCPv4] {(type[0] == Release ? "RELEASE" : "DECLINE")} {mac} {client}");
                return;
            default:
                return;
        }
        var packet = new byte[240];
        packet[0] = 2; packet[1] = 1; packet[2] = 6;
        // Transaction id, flags, client address, relay address and hardware address are echoed.
        data.AsSpan(4, 4).CopyTo(packet.AsSpan(4));
        data.AsSpan(10, 2).CopyTo(packet.AsSpan(10));
        data.AsSpan(24, 20).CopyTo(packet.AsSpan(24));
        if (reply != Nak) { data.AsSpan(12, 4).CopyTo(packet.AsSpan(12)); offered.GetAddressBytes().CopyTo(packet, 16); }
        Cookie.CopyTo(packet, 236);
        var body = new List<byte>(packet);
        body.AddRange(new byte[] { 53, 1, reply, 54, 4 }); body.AddRange(server.GetAddressBytes());
        if (reply != Nak) body.AddRange(_options);
        body.Add(255);
        // A client that already holds its address (renewing) is answered directly; all others by
        // broadcast, since they cannot receive unicast yet.
        var target = reply != Nak && !client.Equals(IPAddress.Any) ? client : IPAddress.Broadcast;
        await socket.SendToAsync(body.ToArray(), SocketFlags.None, new IPEndPoint(target, _config.DhcpListenPort + 1), token);
        Log($"[DHCPv4] {(type[0] == Discover ? "DISCOVER" : "REQUEST")} {mac} → {reply switch { Offer => "OFFER", Ack => "ACK", _ => "NAK" }} {(reply == Nak ? "" : offered)}");
    }

    internal static Dictionary<byte, byte[]> ParseOptions(ReadOnlySpan<byte> data)
    {
        var options = new Dictionary<byte, byte[]>();
        for (var i = 0; i < data.Length && data[i] != 255;)
        {
            if (data[i] == 0) { i++; continue; }
            if (i + 2 > data.Length || i + 2 + data[i + 1] > data.Length) break;
            // Repeated instances of one option are concatenated (RFC 3396).
            options[data[i]] = [.. options.GetValueOrDefault(data[i], []), .. data.Slice(i + 2, data[i + 1])];
            i += 2 + data[i + 1];
        }
        return options;
    }

    /// <summary>
    /// The options of every OFFER and ACK after the message type and server identifier.
    /// </summary>
    internal byte[] BuildOptions()
    {
        var options = new List<byte>();
        void Add(byte code, byte[] value)
        {
            // Values over 255 bytes are split into consecutive instances of the same option.
            for (var offset = 0; offset == 0 || offset < value.Length; offset += 255)
            {
                var part = value.AsSpan(offset, Math.Min(255, value.Length - offset));
                options.Add(code); options.Add((byte)part.Length); options.AddRange(part.ToArray());
            }
        }
        var lease = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(lease, LeaseSeconds);
        Add(51, lease);
        Add(1, IPAddress.Parse(_config.DhcpSubnetMask).GetAddressBytes());
        Add(15, Encoding.ASCII.GetBytes(_config.DhcpSipDomain));
        // Option 120 with encoding byte 1: a list of IPv4 addresses.
        Add(120, [1, .. IPAddress.Parse(_config.EffectiveSipServerAddress).GetAddressBytes()]);
        var routes = new List<byte>();
        foreach (var entry in _config.DhcpClasslessStaticRoutes)
        {
            // Each entry is "destination/prefix gateway", for example "10.0.0.0/8 192.168.1.254".
            var parts = entry.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
            var destination = parts.Length == 2 ? parts[0].Split('/') : [];
            if (destination.Length != 2 || !IPAddress.TryParse(destination[0], out var network) || network.AddressFamily != AddressFamily.InterNetwork ||
                !int.TryParse(destination[1], out var length) || length is < 0 or > 32 ||
                !IPAddress.TryParse(parts[1], out var gateway) || gateway.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException($"DhcpClasslessStaticRoutesの形式が不正です: {entry}（例: 10.0.0.0/8 192.168.1.254）");
            // RFC 3442: prefix length, only the significant octets of the destination, gateway.
            routes.Add((byte)length); routes.AddRange(network.GetAddressBytes().Take((length + 7) / 8)); routes.AddRange(gateway.GetAddressBytes());
        }
        if (routes.Count > 0) Add(121, [.. routes]);
        var numbers = new[] { _config.DhcpContractedNumber }.Concat(_config.DhcpAdditionalNumbers);
        Add(NumberInfoOption, Encoding.ASCII.GetBytes($"tel={string.Join(',', numbers)};url={_config.DhcpHgwManagementUrl}"));
        return [.. options];
    }
}

/// <summary>
/// The receive loop shared by the provisioning services. Each datagram is handled on its own,
/// so one bad packet or failed send is logged and the loop goes on; a failed receive ends the
/// loop and is reported as a fault.
/// </summary>
internal static class ProvisioningReceiver
{
    public static async Task RunAsync(Socket socket, EndPoint any, Func<Socket, byte[], int, EndPoint, CancellationToken, ValueTask> handle,
        string name, Action<string> log, Action<Exception> fault, CancellationToken token)
    {
        await Task.Yield();
        var buffer = new byte[4096];
        while (!token.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try { received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, token); }
            catch (Exception) when (token.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                log($"[{name}] 受信が停止しました: {error.Message}");
                fault(error);
                return;
            }
            try { await handle(socket, buffer, received.ReceivedBytes, received.RemoteEndPoint, token); }
            catch (Exception) when (token.IsCancellationRequested) { return; }
            catch (Exception error) { log($"[{name}] 要求を処理できません: {error.Message}"); }
        }
    }

    /// <summary>
    /// Safe to call repeatedly and from the loop's own fault handler: the loop is awaited only
    /// when called from another thread, and for at most 5 seconds.
    /// </summary>
    public static void Stop(ref Socket? socket, ref CancellationTokenSource? cts, ref Task? loop)
    {
        var (oldSocket, oldCts, oldLoop) = (Interlocked.Exchange(ref socket, null), Interlocked.Exchange(ref cts, null), Interlocked.Exchange(ref loop, null));
        oldCts?.Cancel();
        oldSocket?.Dispose();
        try { oldLoop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        oldCts?.Dispose();
    }
}

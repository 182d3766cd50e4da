/*
 * Serves DHCPv6 on the test NIC. Start derives a DUID-LL from the NIC's MAC, binds UDP 547 on that
 * NIC and joins the servers' multicast group, then ProvisioningReceiver's loop hands each datagram
 * to Handle. Handle drops messages meant for another server and answers Solicit with Advertise and
 * everything else with Reply, echoing the transaction id and client id and adding this server's
 * DUID. Solicit, Request, Renew and Rebind get the one configured prefix in their first IA_PD, and
 * every reply except Release's carries the DNS server and search list. Stop closes the socket and
 * ends the loop, after which Start can run again.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HikariDenwaSimulator;

/// <summary>
/// DHCPv6 server on the test NIC that delegates Dhcpv6DelegatedPrefix to the device (IA_PD) and
/// gives RaLocalAddress as DNS server with the domain search list.
/// </summary>
public sealed class Dhcpv6ProvisioningSimulator(SimulatorConfig config)
{
    /// <summary>
    /// Advertise and Reply are only ever sent; a received type outside Handle's switch, including
    /// these two, gets no answer.
    /// </summary>
    private const byte Solicit = 1, Advertise = 2, Request = 3, Renew = 5, Rebind = 6, Reply = 7, Release = 8, InformationRequest = 11;
    private const ushort ClientId = 1, ServerId = 2, Preference = 7, StatusCode = 13, DnsServers = 23, DomainList = 24, IaPd = 25, IaPrefix = 26;
    /// <summary>
    /// Lifetimes of the delegated prefix; the IA_PD's T1 and T2 are derived from PreferredSeconds.
    /// </summary>
    private const uint PreferredSeconds = 3600, ValidSeconds = 7200;
    private readonly SimulatorConfig _config = config;
    private Socket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Set by Start before the receive loop begins, so Handle always compares server identifiers
    /// against the DUID of the NIC it was started on.
    /// </summary>
    private byte[] _duid = [];

    public event Action<string>? OnLog;
    public event Action<Exception>? OnFault;
    /// <summary>
    /// Raised with the client's link-local source address after each reply that delegates the
    /// prefix, so the route to the prefix can go through it.
    /// </summary>
    public event Action<IPAddress>? OnClientLinkLocalObserved;
    public bool IsRunning => _socket is not null;

    public void Start()
    {
        // Nothing runs with DHCPv6 off, as RouterAdvertisementService does.
        if (IsRunning || !_config.Dhcpv6Enabled) return;
        var nic = LinuxSocketBinding.FindInterface(_config);
        var index = nic.GetIPProperties().GetIPv6Properties().Index;
        var mac = nic.GetPhysicalAddress().GetAddressBytes();
        // An interface without a hardware address cannot give a DUID-LL, so the start fails before
        // any socket is opened.
        if (mac.Length == 0) throw new InvalidOperationException("試験NICのMACアドレスを取得できません。");
        // DUID-LL (type 3, hardware type 1 Ethernet) from the NIC's MAC address.
        _duid = [0, 3, 0, 1, .. mac];
        var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            LinuxSocketBinding.BindToInterface(socket, nic.Name);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.IPv6Any, 547));
            // All_DHCP_Relay_Agents_and_Servers, where clients send every message.
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(IPAddress.Parse("ff02::1:2"), index));
        }
        catch { socket.Dispose(); throw; }
        // The socket is published only after every setup step succeeded; a failure above disposes
        // it and leaves IsRunning false.
        _socket = socket;
        _cts = new CancellationTokenSource();
        _loop = ProvisioningReceiver.RunAsync(socket, new IPEndPoint(IPAddress.IPv6Any, 0), Handle, "DHCPv6", Log, Fault, _cts.Token);
        Log($"[DHCPv6] {nic.Name}のUDP 547で待ち受けます。委譲: {LinuxNetworkPlan.Network(IPAddress.Parse(_config.Dhcpv6DelegatedPrefix), _config.Dhcpv6DelegatedPrefixLength)}");
    }

    public void Stop() => ProvisioningReceiver.Stop(ref _socket, ref _cts, ref _loop);

    private void Log(string text) => OnLog?.Invoke(text);
    private void Fault(Exception error) => OnFault?.Invoke(error);

    internal static List<(ushort Code, byte[] Value)> ParseOptions(ReadOnlySpan<byte> data)
    {
        var options = new List<(ushort, byte[])>();
        // Each option is a big-endian 2-byte code and 2-byte length followed by the value, and
        // repeats stay separate entries in order. Fewer than 4 trailing bytes are ignored, but a
        // length running past the end throws, which the receive loop logs before taking the next
        // datagram.
        for (var i = 0; i + 4 <= data.Length;)
        {
            var length = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 2)..]);
            if (i + 4 + length > data.Length) throw new FormatException("DHCPv6オプションの長さが不正です。");
            options.Add((BinaryPrimitives.ReadUInt16BigEndian(data[i..]), data.Slice(i + 4, length).ToArray()));
            i += 4 + length;
        }
        return options;
    }

    private async ValueTask Handle(Socket socket, byte[] data, int length, EndPoint from, CancellationToken token)
    {
        // The first 4 bytes are the message type and the 3-byte transaction id, and the options
        // follow them.
        if (length < 4 || from is not IPEndPoint source) return;
        var type = data[0];
        var options = ParseOptions(data.AsSpan(4, length - 4));
        var client = options.FirstOrDefault(o => o.Code == ClientId).Value;
        var server = options.FirstOrDefault(o => o.Code == ServerId).Value;
        // Only Information-request may come without a client identifier.
        if (client is null && type != InformationRequest) return;
        // A message naming another server is not ours; Solicit and Rebind carry none to check.
        if (server is not null && !server.AsSpan().SequenceEqual(_duid)) return;
        // Request, Renew and Release must name a server, and the check above has already made sure
        // that server is this one.
        if (type is Request or Renew or Release && server is null) return;
        // For example, a Solicit with transaction id 0x12 0x34 0x56 gets an Advertise starting 2,
        // 0x12, 0x34, 0x56.
        var reply = new List<byte> { type == Solicit ? Advertise : Reply, data[1], data[2], data[3] };
        void Add(ushort code, ReadOnlySpan<byte> value)
        {
            var header = new byte[4];
            BinaryPrimitives.WriteUInt16BigEndian(header, code); BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)value.Length);
            reply.AddRange(header); reply.AddRange(value.ToArray());
        }
        if (client is not null) Add(ClientId, client);
        Add(ServerId, _duid);
        var delegated = false;
        switch (type)
        {
            case Solicit or Request or Renew or Rebind:
                // Preference 255 lets the client take this server at once instead of waiting for
                // other advertisements.
                if (type == Solicit) Add(Preference, [255]);
                // Only the first IA_PD gets the one prefix there is.
                var ia = options.FirstOrDefault(o => o.Code == IaPd).Value;
                // An IA_PD value starts with a 4-byte IAID, T1 and T2. A shorter one gets no
                // prefix, but the reply is still sent.
                if (ia is { Length: >= 12 })
                {
                    // IA Prefix value: preferred and valid lifetimes, then the prefix length byte,
                    // then the 16-byte prefix at offset 9, 25 bytes in all.
                    var prefix = new byte[25];
                    BinaryPrimitives.WriteUInt32BigEndian(prefix, PreferredSeconds);
                    BinaryPrimitives.WriteUInt32BigEndian(prefix.AsSpan(4), ValidSeconds);
                    prefix[8] = (byte)_config.Dhcpv6DelegatedPrefixLength;
                    IPAddress.Parse(LinuxNetworkPlan.Network(IPAddress.Parse(_config.Dhcpv6DelegatedPrefix), _config.Dhcpv6DelegatedPrefixLength).Split('/')[0]).GetAddressBytes().CopyTo(prefix, 9);
                    // IAID echoed, T1 and T2 at half and 0.8 of the preferred lifetime.
                    var body = new byte[16];
                    ia.AsSpan(0, 4).CopyTo(body);
                    BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(4), PreferredSeconds / 2);
                    // With 3600 s preferred, T1 is 1800 s and T2 is 3600*4/5 = 2880 s; multiplying
                    // before dividing keeps the integer result exact.
                    BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(8), PreferredSeconds * 4 / 5);
                    BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(12), IaPrefix);
                    BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(14), (ushort)prefix.Length);
                    Add(IaPd, [.. body, .. prefix]);
                    // An Advertise only offers the prefix, so delegation counts once a Request,
                    // Renew or Rebind is answered.
                    delegated = type != Solicit;
                }
                break;
            case Release:
                // Status code 0 means Success, sent here with no message text.
                Add(StatusCode, [0, 0]);
                break;
            case InformationRequest:
                break;
            default:
                return;
        }
        if (type != Release)
        {
            Add(DnsServers, IPAddress.Parse(_config.RaLocalAddress).GetAddressBytes());
            Add(DomainList, EncodeNames(_config.Dhcpv6DomainSearchSuffixes));
        }
        // The answer goes back to the address and port the message came from.
        await socket.SendToAsync(reply.ToArray(), SocketFlags.None, source, token);
        Log($"[DHCPv6] {Name(type)} {source.Address} → {(type == Solicit ? "ADVERTISE" : "REPLY")}{(delegated ? " 委譲しました" : "")}");
        // Only a link-local source can be the next hop for the delegated prefix, so other sources
        // raise no event.
        if (delegated && source.Address.IsIPv6LinkLocal) OnClientLinkLocalObserved?.Invoke(source.Address);
    }

    private static string Name(byte type) => type switch
    {
        Solicit => "SOLICIT", Request => "REQUEST", Renew => "RENEW", Rebind => "REBIND", Release => "RELEASE", _ => "INFORMATION-REQUEST"
    };

    /// <summary>
    /// DNS wire format without compression: length-prefixed labels ending in a zero byte.
    /// </summary>
    internal static byte[] EncodeNames(IEnumerable<string> names)
    {
        var output = new List<byte>();
        foreach (var name in names)
        {
            // For example, "example.com." becomes 7 e x a m p l e 3 c o m 0, and an empty or blank
            // name adds only the zero byte.
            foreach (var label in name.Trim().TrimEnd('.').Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                var bytes = Encoding.ASCII.GetBytes(label);
                // DNS limits a label to 63 bytes, which also keeps the length byte cast exact;
                // non-ASCII characters become '?' in the ASCII encoding.
                if (bytes.Length > 63) throw new ArgumentException($"ドメイン名のラベルが長すぎます: {name}");
                output.Add((byte)bytes.Length); output.AddRange(bytes);
            }
            output.Add(0);
        }
        return [.. output];
    }
}

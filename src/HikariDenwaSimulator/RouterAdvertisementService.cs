/*
 * Sends IPv6 router advertisements on the test NIC announcing one /64 prefix, and answers router
 * solicitations. Start builds the packet, opens a raw ICMPv6 socket bound to the NIC's link-local
 * address, sends once and starts two loops: SendLoopAsync for periodic announcements and
 * ReceiveLoopAsync for solicitations read through hikari_icmp_receive. Both loops send through
 * SendAsync, whose semaphore and _lastSend keep sends at least 3 s apart. Dispose cancels the
 * loops, waits for them, then sends a copy of the packet with zero lifetimes so hosts drop the
 * prefix.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace HikariDenwaSimulator;

public sealed class RouterAdvertisementService : IDisposable
{
    private Socket? _socket;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task? _sending, _receiving;
    /// <summary>
    /// Environment.TickCount64 of the last send, updated under _sendGate in SendAsync and set
    /// directly by Start before the loops exist.
    /// </summary>
    private long _lastSend;
    private IPEndPoint? _destination;
    private byte[]? _packet;

    [DllImport("hikari_net", CallingConvention = CallingConvention.Cdecl)]
    private static extern int hikari_icmp_metadata(int fd);

    [DllImport("hikari_net", CallingConvention = CallingConvention.Cdecl)]
    private static extern int hikari_icmp_receive(int fd, [Out] byte[] packet, int capacity,
        [Out] byte[] source, out int hops, out int index);

    public event Action<string>? OnLog;
    public event Action<Exception>? OnFault;
    public bool IsRunning => _socket is not null;

    /// <summary>
    /// Builds a 48-byte packet: a 16-byte router advertisement header followed by one 32-byte
    /// prefix information option.
    /// </summary>
    public static byte[] BuildPacket(IPAddress prefixAddress, int prefixLength, bool withdraw = false)
    {
        // Only a non-multicast, non-link-local, non-unspecified IPv6 address with prefix length 64
        // is accepted.
        if (prefixAddress.AddressFamily != AddressFamily.InterNetworkV6 || prefixLength != 64 ||
            prefixAddress.IsIPv6Multicast || prefixAddress.IsIPv6LinkLocal || prefixAddress.Equals(IPAddress.IPv6Any))
            throw new ArgumentException("RAはユニキャストIPv6 /64の試験網に対応しています。");
        var packet = new byte[48];
        // Type 134 is router advertisement, current hop limit is 64, and 0xC0 sets the managed and
        // other-configuration flags, pointing hosts at DHCPv6.
        packet[0] = 134; packet[4] = 64; packet[5] = 0xC0;
        // Router lifetime is 1800 s, or 0 when withdrawing.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(6), withdraw ? (ushort)0 : (ushort)1800);
        // Option type 3 is prefix information, length 4 counts 8-byte units, prefix length is 64,
        // and flags 0xC0 mark it on-link and autonomous.
        packet[16] = 3; packet[17] = 4; packet[18] = 64; packet[19] = 0xC0;
        // Valid lifetime 86400 s and preferred lifetime 14400 s, both 0 when withdrawing; Dispose
        // zeroes these same offsets to build its withdrawal.
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(20), (uint)(withdraw ? 0 : 86400));
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(24), (uint)(withdraw ? 0 : 14400));
        var prefix = prefixAddress.GetAddressBytes();
        // Keeps only the upper 64 bits, so 2001:db8::1 is announced as 2001:db8::.
        Array.Clear(prefix, 8, 8);
        prefix.CopyTo(packet, 32);
        return packet;
    }

    public void Start(SimulatorConfig config)
    {
        // Does nothing when already running or when DHCPv6 is disabled in the config.
        if (IsRunning || !config.Dhcpv6Enabled) return;
        var network = LinuxSocketBinding.FindInterface(config);
        var index = network.GetIPProperties().GetIPv6Properties().Index;
        var local = network.GetIPProperties().UnicastAddresses.Select(a => a.Address).FirstOrDefault(a => a.IsIPv6LinkLocal)
            ?? throw new InvalidOperationException("試験NICのIPv6リンクローカルアドレスがありません。");
        var packet = BuildPacket(IPAddress.Parse(config.RaLocalAddress), config.RaLocalPrefixLength);
        var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Raw, ProtocolType.IcmpV6);
        try
        {
            LinuxSocketBinding.BindToInterface(socket, network.Name);
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastInterface, index);
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastTimeToLive, 255);
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IpTimeToLive, 255);
            // Without this the NIC's own stack takes the looped-back advertisement and adds a
            // SLAAC address that no revert removes.
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastLoopback, false);
            // Binding to the link-local address with the NIC's scope index makes advertisements
            // leave from a link-local source, which hosts require of a router.
            socket.Bind(new IPEndPoint(new IPAddress(local.GetAddressBytes(), index), 0));
            // Joins ff02::2, the all-routers group, so solicitations sent to routers reach this
            // socket.
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership,
                new IPv6MulticastOption(IPAddress.Parse("ff02::2"), index));
            // The native helper reports failure as a negative errno.
            var metadata = hikari_icmp_metadata(socket.Handle.ToInt32());
            if (metadata < 0) throw new IOException($"RAの受信メタデータを有効化できません: errno={-metadata}");
            _destination = new IPEndPoint(new IPAddress(IPAddress.Parse("ff02::1").GetAddressBytes(), index), 0);
            // The first advertisement goes to ff02::1 at once, before the loops start, and stamps
            // _lastSend so the next send waits at least 3 s.
            socket.SendTo(packet, _destination);
            _lastSend = Environment.TickCount64;
            _packet = packet;
            _socket = socket;
            _cts = new CancellationTokenSource();
            _sending = SendLoopAsync(socket, _destination, packet, _cts.Token);
            _receiving = ReceiveLoopAsync(socket, index, _destination, packet, _cts.Token);
        }
        catch { socket.Dispose(); _socket = null; _cts?.Dispose(); _cts = null; throw; }
    }

    private async Task SendLoopAsync(Socket socket, IPEndPoint destination, byte[] packet, CancellationToken token)
    {
        try
        {
            var announcements = 0;
            while (true)
            {
                // The first two follow-ups come 3 s apart; after that each waits a random 16 to 24
                // s.
                await Task.Delay(announcements < 2 ? 3000 : Random.Shared.Next(16000, 24001), token);
                await SendAsync(socket, destination, packet, token);
                announcements++;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            OnLog?.Invoke("[RA] 配信が停止しました: " + exception.Message);
            OnFault?.Invoke(exception);
        }
    }

    public static bool IsValidSolicitation(byte[] packet, int length, IPAddress source, int hopLimit, int incomingInterface, int expectedInterface)
    {
        // A solicitation must be type 133, code 0, hop limit 255, arrive on the expected interface
        // and come from the unspecified or a link-local address.
        if (length < 8 || length > packet.Length || packet[0] != 133 || packet[1] != 0 || hopLimit != 255 ||
            incomingInterface != expectedInterface || (!source.Equals(IPAddress.IPv6Any) && !source.IsIPv6LinkLocal))
            return false;
        var offset = 8;
        // Walks options in 8-byte units; a zero length, a truncated header or an option past the
        // end rejects the packet, and with the unspecified source an option of type 1 is rejected.
        // Example: length 16 with one option of length 1 at offset 8 moves offset to 16 and
        // passes.
        while (offset < length)
        {
            if (offset + 2 > length || packet[offset + 1] == 0) return false;
            if (source.Equals(IPAddress.IPv6Any) && packet[offset] == 1) return false;
            offset += packet[offset + 1] * 8;
            if (offset > length) return false;
        }
        return true;
    }

    private async Task SendAsync(Socket socket, IPEndPoint destination, byte[] packet, CancellationToken token)
    {
        await _sendGate.WaitAsync(token);
        try
        {
            // Keeps a 3 s gap from the previous send: if it was 1200 ms ago, this waits 1800 ms.
            var wait = 3000 - (Environment.TickCount64 - _lastSend);
            if (wait > 0) await Task.Delay((int)wait, token);
            await socket.SendToAsync(packet, SocketFlags.None, destination, token);
            _lastSend = Environment.TickCount64;
        }
        finally { _sendGate.Release(); }
    }

    private async Task ReceiveLoopAsync(Socket socket, int index, IPEndPoint destination, byte[] packet, CancellationToken token)
    {
        var data = new byte[2048];
        var source = new byte[16];
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Polled instead of awaited; the result is a byte count or a negative errno, and
                // source, hop limit and incoming interface come back through the out parameters.
                var size = hikari_icmp_receive(socket.Handle.ToInt32(), data, data.Length, source, out var hops, out var incomingInterface);
                if (size < 0)
                {
                    // Codes -11 and -4 are retried after 10 ms; any other negative value stops the
                    // loop with an IOException.
                    if (size is not (-11 or -4)) throw new IOException($"RA要求の受信に失敗しました: errno={-size}");
                    await Task.Delay(10, token);
                    continue;
                }
                if (!IsValidSolicitation(data, size, new IPAddress(source), hops, incomingInterface, index)) continue;
                // Replies after a random 0 to 500 ms delay, still subject to the 3 s spacing in
                // SendAsync.
                await Task.Delay(Random.Shared.Next(501), token);
                await SendAsync(socket, destination, packet, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            OnLog?.Invoke("[RA] 要求の受信が停止しました: " + exception.Message);
            OnFault?.Invoke(exception);
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        // Blocks until both loops have ended before the withdrawal is sent on the same socket.
        _sending?.GetAwaiter().GetResult();
        _receiving?.GetAwaiter().GetResult();
        if (_socket is not null && _destination is not null && _packet is not null)
        {
            // A socket error while sending the withdrawal is swallowed so disposal still
            // completes.
            try
            {
                // Copies the stored packet and zeroes router lifetime (bytes 6-7) and the valid
                // and preferred lifetimes (bytes 20-27), matching BuildPacket with withdraw set.
                var withdraw = _packet.ToArray();
                Array.Clear(withdraw, 6, 2);
                Array.Clear(withdraw, 20, 8);
                _socket.SendTo(withdraw, _destination);
            }
            catch (SocketException) { }
        }
        // Clearing the fields makes IsRunning false, so Start can run again.
        _socket?.Dispose(); _socket = null; _cts?.Dispose(); _cts = null; _sending = null; _receiving = null;
    }
}

/*
 * Serves the two provisioning names on one IPv6 address. A UDP socket on port 53 answers AAAA
 * queries for those names, and a TCP listener on port 80 returns either the device numbers or a
 * version line. Start binds both sockets to the configured interface and starts two background
 * loops that share one cancellation token source. ProvisioningReceiver drives the DNS loop,
 * handing each datagram to AnswerDns, while AcceptAsync starts one ServeAsync per connection. Stop
 * cancels that token, closes the listener and waits for the HTTP loop before
 * ProvisioningReceiver.Stop tears down the DNS side.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HikariDenwaSimulator;

/// <summary>
/// Number and version information on RaLocalAddress: a DNS server (UDP 53) that resolves
/// NumberInfoHostName and VersionInfoHostName to RaLocalAddress, and an HTTP server (TCP 80) that
/// answers by Host header in plain text.
/// </summary>
public sealed class NumberInfoProvisioningSimulator(SimulatorConfig config)
{
    private readonly SimulatorConfig _config = config;
    private Socket? _dns;
    private CancellationTokenSource? _cts;
    private Task? _dnsLoop, _httpLoop;
    private TcpListener? _http;

    public event Action<string>? OnLog;
    public event Action<Exception>? OnFault;
    public bool IsRunning => _dns is not null;

    public void Start()
    {
        // A second Start, or a Start with DHCPv6 disabled, returns without opening sockets;
        // IsRunning looks only at _dns.
        if (IsRunning || !_config.Dhcpv6Enabled) return;
        var address = IPAddress.Parse(_config.RaLocalAddress);
        // The DNS socket is IPv6, so RaLocalAddress must be an IPv6 address for the bind below to
        // succeed.
        var dns = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
        var http = new TcpListener(address, 80);
        try
        {
            LinuxSocketBinding.BindToInterface(dns, _config.NetworkInterfaceName);
            dns.Bind(new IPEndPoint(address, 53));
            LinuxSocketBinding.BindToInterface(http.Server, _config.NetworkInterfaceName);
            // This lets port 80 be bound again while connections from an earlier run are still
            // closing.
            http.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            http.Start();
        }
        catch { dns.Dispose(); http.Dispose(); throw; }
        _dns = dns; _http = http;
        _cts = new CancellationTokenSource();
        _dnsLoop = ProvisioningReceiver.RunAsync(dns, new IPEndPoint(IPAddress.IPv6Any, 0), AnswerDns, "番号情報DNS", Log, Fault, _cts.Token);
        _httpLoop = AcceptAsync(http, _cts.Token);
        Log($"[番号情報] [{address}]のDNS(53)とHTTP(80)で {_config.NumberInfoHostName}、{_config.VersionInfoHostName} に応答します。");
    }

    public void Stop()
    {
        // Exchanging to null makes a repeated Stop find nothing to close on the HTTP side.
        var http = Interlocked.Exchange(ref _http, null);
        var loop = Interlocked.Exchange(ref _httpLoop, null);
        // The token source is disposed by the DNS stop below, so it is cancelled here first.
        _cts?.Cancel();
        // Disposing the listener ends the pending accept, and AcceptAsync sees the already
        // cancelled token and returns quietly.
        http?.Dispose();
        // Connections already handed to ServeAsync are not awaited here; they end through the
        // cancelled token.
        try { loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        ProvisioningReceiver.Stop(ref _dns, ref _cts, ref _dnsLoop);
    }

    private void Log(string text) => OnLog?.Invoke(text);
    private void Fault(Exception error) => OnFault?.Invoke(error);

    /// <summary>
    /// For example, "Host.Example." and a configured " host.example " both reduce to "host.example"
    /// and match regardless of case.
    /// </summary>
    private bool Matches(string name, string configured) =>
        string.Equals(name.TrimEnd('.'), configured.Trim().TrimEnd('.'), StringComparison.OrdinalIgnoreCase);

    private async ValueTask AnswerDns(Socket socket, byte[] data, int length, EndPoint from, CancellationToken token)
    {
        // A standard query (QR 0, opcode 0) with exactly one question.
        if (length < 12 || (data[2] & 0xF8) != 0 || BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(4)) != 1) return;
        // Question labels start right after the 12-byte header; a malformed name drops the query
        // without any reply.
        var labels = new List<string>();
        var offset = 12;
        while (true)
        {
            if (offset >= length) return;
            var size = data[offset++];
            if (size == 0) break;
            // Compression pointers never appear in a question, so anything above 63 is refused.
            if (size > 63 || offset + size > length) return;
            // For example, the bytes 3 'a' 'b' 'c' 0 give the label "abc", and the zero byte ends
            // the loop.
            labels.Add(Encoding.ASCII.GetString(data, offset, size));
            offset += size;
        }
        // QTYPE and QCLASS need four bytes after the name.
        if (offset + 4 > length) return;
        var type = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset));
        var questionEnd = offset + 4;
        var name = string.Join('.', labels);
        var known = Matches(name, _config.NumberInfoHostName) || Matches(name, _config.VersionInfoHostName);
        // A record is returned only for QTYPE 28 (AAAA) and QCLASS 1 (IN); a known name asked with
        // any other type gets NOERROR with no answer.
        var answer = known && type == 28 && BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 2)) == 1;
        // Only the header and question are copied, so any additional records in the query are
        // dropped, which matches the cleared ARCOUNT.
        var reply = new List<byte>(data.AsSpan(0, questionEnd).ToArray());
        // QR and AA set, RD copied; NXDOMAIN for names we do not serve, NODATA for other types.
        reply[2] = (byte)(0x84 | (data[2] & 0x01));
        reply[3] = (byte)(known ? 0 : 3);
        reply[6] = 0; reply[7] = (byte)(answer ? 1 : 0);
        // NSCOUNT and ARCOUNT are zero because no authority or additional sections are sent.
        reply[8] = reply[9] = reply[10] = reply[11] = 0;
        if (answer)
        {
            // Name pointer to the question, type AAAA, class IN, TTL 300 s, 16 bytes of address.
            reply.AddRange(new byte[] { 0xC0, 12, 0, 28, 0, 1, 0, 0, 1, 44, 0, 16 });
            reply.AddRange(IPAddress.Parse(_config.RaLocalAddress).GetAddressBytes());
        }
        await socket.SendToAsync(reply.ToArray(), SocketFlags.None, from, token);
        Log($"[番号情報DNS] {name} type={type} → {(answer ? _config.RaLocalAddress : known ? "該当なし" : "NXDOMAIN")}");
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken token)
    {
        // Yielding lets Start return before the first accept runs.
        await Task.Yield();
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (Exception) when (token.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                Log("[番号情報HTTP] 受付が停止しました: " + error.Message);
                Fault(error);
                return;
            }
            // The connection is not awaited, so a slow client does not hold up accepting others.
            _ = ServeAsync(client, token);
        }
    }

    /// <summary>
    /// Reads one request head (at most 8 KiB within 5 s) and answers by its Host header.
    /// </summary>
    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        using var connection = client;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source ends reads and writes either on Stop or after 5 s.
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            var stream = client.GetStream();
            var buffer = new byte[8192];
            var used = 0;
            // The whole buffer is decoded again on each pass. If 8 KiB fill up without a blank
            // line, the head read so far is used as is.
            while (used < buffer.Length && !Encoding.ASCII.GetString(buffer, 0, used).Contains("\r\n\r\n"))
            {
                var read = await stream.ReadAsync(buffer.AsMemory(used), deadline.Token);
                if (read == 0) return;
                used += read;
            }
            var lines = Encoding.ASCII.GetString(buffer, 0, used).Split("\r\n");
            // The request line is skipped and the first Host header wins. A missing header gives
            // "", which is then compared like any other host.
            var host = lines.Skip(1).Where(line => line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                .Select(line => line[5..].Trim()).FirstOrDefault() ?? "";
            // The port is dropped; an IPv6 literal keeps its brackets and then matches no name.
            if (!host.StartsWith('[') && host.LastIndexOf(':') is var colon and > 0) host = host[..colon];
            string? body = null;
            if (Matches(host, _config.NumberInfoHostName))
                body = string.Join("\r\n", new[] { _config.DhcpContractedNumber }.Concat(_config.DhcpAdditionalNumbers)) + "\r\n";
            else if (Matches(host, _config.VersionInfoHostName))
                body = $"HikariDenwaSimulator {typeof(NumberInfoProvisioningSimulator).Assembly.GetName().Version}\r\n";
            var content = Encoding.UTF8.GetBytes(body ?? "Not Found\r\n");
            // Content-Length counts UTF-8 bytes. Connection: close matches reading only one
            // request per connection.
            var head = $"HTTP/1.1 {(body is null ? "404 Not Found" : "200 OK")}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head), deadline.Token);
            // HEAD receives the same head, including Content-Length, but no body.
            if (!lines[0].StartsWith("HEAD ", StringComparison.Ordinal)) await stream.WriteAsync(content, deadline.Token);
            Log($"[番号情報HTTP] {lines[0]} Host={host} → {(body is null ? 404 : 200)}");
        }
        catch (Exception error) when (error is IOException or SocketException or OperationCanceledException)
        {
            // A 5 s timeout is logged because only the deadline was cancelled; failures after Stop
            // stay silent.
            if (!token.IsCancellationRequested) Log("[番号情報HTTP] 応答できません: " + error.Message);
        }
    }
}

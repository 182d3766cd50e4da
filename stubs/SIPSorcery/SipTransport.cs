// Stand-in for the SIPSorcery packages (SIP transport part): UDP channels, the transport with its
// trace events, retransmission absorption, and non-INVITE client transactions.
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.SIP;

/// <summary>
/// Sends and receives SIP messages over bound UDP sockets: each channel reads datagrams on its own
/// background thread and hands them to the transport, which parses them, fires the in-trace event
/// and routes them. Requests go through a table of server transactions keyed by the Via branch (or
/// by Call-ID, CSeq and From tag when the branch lacks the z9hG4bK prefix) plus the method. A
/// repeated request gets the stored last response again; a new one goes to the request handlers and
/// then to the registered dialog or incoming-call owners, or gets the 481, 480 or CANCEL handling.
/// Responses are matched by the same kind of key to handlers that client transactions add before
/// sending and remove on a final response or after 32 s. SendRequest prepares a request that has no
/// end points yet, and requests and responses sent through SendRequest and SendResponseAsync pass
/// their out-trace event before they are written.
/// </summary>
public delegate void SIPTransportRequestTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);

public delegate void SIPTransportResponseTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPResponse sipResponse);

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);

public delegate Task<SocketError> SIPTransactionResponseReceivedDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPTransaction sipTransaction, SIPResponse sipResponse);

public delegate void SIPTransactionFailedDelegate(SIPTransaction sipTransaction, SocketError failureReason);

/// <summary>A UDP end point as seen by SIP.</summary>
public sealed class SIPEndPoint
{
    /// <summary>
    /// Only an address and a port are kept, so every end point here is UDP. SIPSorcery's
    /// SIPEndPoint also carries a protocol such as TCP, TLS or WebSocket, which this stub has no
    /// field for.
    /// </summary>
    public SIPEndPoint(IPEndPoint endPoint)
    {
        Address = endPoint.Address.IsIPv4MappedToIPv6 ? endPoint.Address.MapToIPv4() : endPoint.Address;
        Port = endPoint.Port;
    }

    internal IPAddress Address { get; }
    internal int Port { get; }

    public IPEndPoint GetIPEndPoint(bool mapIPv4ToIPv6 = false) =>
        new(mapIPv4ToIPv6 && Address.AddressFamily == AddressFamily.InterNetwork ? Address.MapToIPv6() : Address, Port);

    public override string ToString() => "udp:" + GetIPEndPoint();
    public override bool Equals(object? obj) => obj is SIPEndPoint other && other.Address.Equals(Address) && other.Port == Port;
    public override int GetHashCode() => HashCode.Combine(Address, Port);
}

/// <summary>A bound UDP socket for SIP.</summary>
public sealed class SIPUDPChannel
{
    private readonly Socket _socket;
    private volatile bool _closed;

    public SIPUDPChannel(IPAddress listenAddress, int listenPort)
    {
        _socket = new Socket(listenAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            _socket.Bind(new IPEndPoint(listenAddress, listenPort));
        }
        catch
        {
            _socket.Dispose();
            throw;
        }
        ListeningEndPoint = (IPEndPoint)_socket.LocalEndPoint!;
    }

    internal IPEndPoint ListeningEndPoint { get; }
    internal bool IsClosed => _closed;

    internal void Send(IPEndPoint destination, byte[] data)
    {
        try
        {
            if (!_closed) _socket.SendTo(data, destination);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // UDP gives no delivery promise; a failed send is treated like a lost datagram.
            System.Diagnostics.Debug.WriteLine("SIP send failed: " + ex.Message);
        }
    }

    /// <summary>The address this channel puts in Via and Contact toward a destination.</summary>
    internal IPAddress LocalAddressToward(IPAddress destination)
    {
        var bound = ListeningEndPoint.Address;
        if (!bound.Equals(IPAddress.Any) && !bound.Equals(IPAddress.IPv6Any)) return bound;
        return SIPTransport.RouteSourceAddress(destination);
    }

    internal void StartReceiving(Action<SIPUDPChannel, IPEndPoint, byte[], int> received)
    {
        var thread = new Thread(() =>
        {
            var buffer = new byte[65535];
            EndPoint any = new IPEndPoint(ListeningEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            while (!_closed)
            {
                int count;
                try
                {
                    count = _socket.ReceiveFrom(buffer, ref any);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue;
                }
                catch (Exception)
                {
                    break;
                }
                if (count > 0) received(this, (IPEndPoint)any, buffer, count);
            }
        })
        { IsBackground = true, Name = "SIPUDPChannel " + ListeningEndPoint };
        thread.Start();
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _socket.Close();
    }
}

/// <summary>Base of the transactions passed to transaction events.</summary>
public abstract class SIPTransaction
{
    protected SIPTransaction(SIPRequest request) => TransactionRequest = request;

    internal SIPRequest TransactionRequest { get; }
}

/// <summary>
/// A non-INVITE client transaction: the request goes out, and the final response with the same
/// branch ends it. Without a final response within 32 s it fails.
/// </summary>
public sealed class SIPNonInviteTransaction : SIPTransaction
{
    private readonly SIPTransport _transport;
    private readonly SIPEndPoint? _outboundProxy;
    private int _done;

    public SIPNonInviteTransaction(SIPTransport transport, SIPRequest request, SIPEndPoint? outboundProxy) : base(request)
    {
        _transport = transport;
        _outboundProxy = outboundProxy;
    }

    public event SIPTransactionResponseReceivedDelegate? NonInviteTransactionFinalResponseReceived;
    public event SIPTransactionFailedDelegate? NonInviteTransactionFailed;

    public void SendRequest()
    {
        var request = TransactionRequest;
        var key = _transport.PrepareRequest(request, _outboundProxy);
        _transport.AddClientHandler(key, (local, remote, response) =>
        {
            if (response.StatusCode < 200 || Interlocked.Exchange(ref _done, 1) != 0) return;
            _transport.RemoveClientHandler(key);
            _ = NonInviteTransactionFinalResponseReceived?.Invoke(local, remote, this, response);
        });
        _ = Task.Delay(TimeSpan.FromSeconds(32)).ContinueWith(_ =>
        {
            if (Interlocked.Exchange(ref _done, 1) != 0) return;
            _transport.RemoveClientHandler(key);
            NonInviteTransactionFailed?.Invoke(this, SocketError.TimedOut);
        }, TaskScheduler.Default);
        // The request is written once. SIPSorcery's transaction engine retransmits an unanswered
        // non-INVITE request over UDP, while this stub only waits up to 32 s for a final response.
        _transport.SendRequest(request);
    }

    public void SendResponse(SIPResponse response) => _transport.SendResponseAsync(response, false).GetAwaiter().GetResult();
}

/// <summary>
/// Sends and receives SIP over its UDP channels. Out-trace events run before a message is
/// written, so changes made there go on the wire.
/// </summary>
public sealed class SIPTransport : IDisposable
{
    /// <summary>A server transaction seen on the wire: the last response is kept for retransmissions.</summary>
    internal sealed class ServerTransaction
    {
        public required SIPRequest Request;
        public byte[]? LastResponse;
        public bool Final;
        public bool Cancelled;
        public DateTime FinalAt;
        public DateTime Created = DateTime.UtcNow;
        public ICancellableUas? Uas;
    }

    private readonly object _gate = new();
    private readonly List<SIPUDPChannel> _channels = new();
    private readonly Dictionary<string, ServerTransaction> _serverTransactions = new();
    private readonly Dictionary<string, (Action<SIPEndPoint, SIPEndPoint, SIPResponse> Handler, DateTime Added)> _clientHandlers = new();
    private readonly List<IDialogOwner> _dialogOwners = new();
    private readonly List<IIncomingCallOwner> _incomingCallOwners = new();
    private bool _disposed;

    public event SIPTransportRequestTraceDelegate? SIPRequestInTraceEvent;
    public event SIPTransportRequestTraceDelegate? SIPRequestOutTraceEvent;
    public event SIPTransportResponseTraceDelegate? SIPResponseInTraceEvent;
    public event SIPTransportResponseTraceDelegate? SIPResponseOutTraceEvent;
    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;

    public void AddSIPChannel(SIPUDPChannel channel)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate) _channels.Add(channel);
        channel.StartReceiving(Receive);
    }

    public void RemoveSIPChannel(SIPUDPChannel channel)
    {
        lock (_gate) _channels.Remove(channel);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        SIPUDPChannel[] channels;
        lock (_gate)
        {
            channels = _channels.ToArray();
            _channels.Clear();
        }
        foreach (var channel in channels) channel.Close();
    }

    // ----- keys -----

    private static string TransactionKey(SIPHeader header, SIPMethodsEnum method)
    {
        var branch = header.Vias.Count > 0 ? header.Vias[0].Branch : null;
        if (string.IsNullOrEmpty(branch) || !branch.StartsWith("z9hG4bK", StringComparison.Ordinal))
            branch = header.CallId + "|" + header.CSeq + "|" + header.From.FromTag;
        return branch + "|" + method;
    }

    internal static IPAddress RouteSourceAddress(IPAddress destination)
    {
        using var probe = new Socket(destination.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        // Connecting a UDP socket sends nothing; it only asks the kernel for the route's source.
        probe.Connect(destination, 9);
        return ((IPEndPoint)probe.LocalEndPoint!).Address;
    }

    // ----- registration of agents -----

    internal void AddDialogOwner(IDialogOwner owner)
    {
        lock (_gate) if (!_dialogOwners.Contains(owner)) _dialogOwners.Add(owner);
    }

    internal void RemoveDialogOwner(IDialogOwner owner)
    {
        lock (_gate) _dialogOwners.Remove(owner);
    }

    internal void AddIncomingCallOwner(IIncomingCallOwner owner)
    {
        lock (_gate) if (!_incomingCallOwners.Contains(owner)) _incomingCallOwners.Add(owner);
    }

    internal void RemoveIncomingCallOwner(IIncomingCallOwner owner)
    {
        lock (_gate) _incomingCallOwners.Remove(owner);
    }

    internal void AddClientHandler(string key, Action<SIPEndPoint, SIPEndPoint, SIPResponse> handler)
    {
        lock (_gate)
        {
            var old = DateTime.UtcNow.AddMinutes(-10);
            foreach (var stale in _clientHandlers.Where(p => p.Value.Added < old).Select(p => p.Key).ToList()) _clientHandlers.Remove(stale);
            _clientHandlers[key] = (handler, DateTime.UtcNow);
        }
    }

    internal void RemoveClientHandler(string key)
    {
        lock (_gate) _clientHandlers.Remove(key);
    }

    /// <summary>
    /// Ties a server user agent to its INVITE transaction. Returns false when the INVITE was
    /// already cancelled (and answered 487).
    /// </summary>
    internal bool AttachUas(SIPRequest invite, ICancellableUas uas)
    {
        lock (_gate)
        {
            if (!_serverTransactions.TryGetValue(TransactionKey(invite.Header, SIPMethodsEnum.INVITE), out var tx)) return true;
            if (tx.Cancelled) return false;
            tx.Uas = uas;
            return true;
        }
    }

    /// <summary>The INVITE server transaction with this request's branch, if still known.</summary>
    internal ServerTransaction? FindServerTransaction(SIPRequest request, SIPMethodsEnum method)
    {
        lock (_gate) return _serverTransactions.GetValueOrDefault(TransactionKey(request.Header, method));
    }

    // ----- sending -----

    private SIPUDPChannel PickChannel(SIPEndPoint? hint, AddressFamily family)
    {
        lock (_gate)
        {
            var open = _channels.Where(c => !c.IsClosed).ToList();
            if (hint is not null)
            {
                var match = open.FirstOrDefault(c => c.ListeningEndPoint.Port == hint.Port
                    && (c.ListeningEndPoint.Address.Equals(hint.Address) || c.ListeningEndPoint.Address.Equals(IPAddress.Any) || c.ListeningEndPoint.Address.Equals(IPAddress.IPv6Any)));
                if (match is not null) return match;
            }
            return open.FirstOrDefault(c => c.ListeningEndPoint.AddressFamily == family)
                   ?? open.FirstOrDefault()
                   ?? throw new InvalidOperationException("SIPチャネルがありません。");
        }
    }

    /// <summary>Where a request goes: the outbound proxy, a loose route, or the Request-URI.</summary>
    private static IPEndPoint ResolveDestination(SIPRequest request, SIPEndPoint? outboundProxy)
    {
        if (outboundProxy is not null) return outboundProxy.GetIPEndPoint();
        var uri = request.URI;
        if (request.Header.Routes.Count > 0)
        {
            var first = SIPText.ParseNameAddr(request.Header.Routes[0]).Uri;
            if (first.Parameters.Contains(";lr", StringComparison.OrdinalIgnoreCase)) uri = first;
        }
        if (uri.Scheme == SIPSchemesEnum.tel || uri.Host.Length == 0) throw new InvalidOperationException("送信先のホストがありません: " + uri);
        var host = uri.Host.Trim('[', ']');
        // A sips URI only changes the default port to 5061. The request still goes out over a UDP
        // channel, where SIPSorcery would use TLS.
        var port = uri.Port > 0 ? uri.Port : uri.Scheme == SIPSchemesEnum.sips ? 5061 : 5060;
        if (!IPAddress.TryParse(host, out var address))
        {
            address = Dns.GetHostAddresses(host).FirstOrDefault() ?? throw new InvalidOperationException("名前解決できません: " + host);
        }
        return new IPEndPoint(address, port);
    }

    /// <summary>
    /// Fixes the channel and destination of a new request and gives it a Via with a fresh branch
    /// (unless it already has one). Returns the transaction key for its responses.
    /// </summary>
    internal string PrepareRequest(SIPRequest request, SIPEndPoint? outboundProxy = null)
    {
        var destination = ResolveDestination(request, outboundProxy);
        var channel = PickChannel(request.SendFromHint, destination.AddressFamily);
        request.LocalSIPEndPoint = new SIPEndPoint(new IPEndPoint(channel.LocalAddressToward(destination.Address), channel.ListeningEndPoint.Port));
        request.RemoteSIPEndPoint = new SIPEndPoint(destination);
        if (request.Header.Vias.Count == 0)
        {
            var local = request.LocalSIPEndPoint.GetIPEndPoint();
            var via = new SIPViaHeader { Host = local.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + local.Address + "]" : local.Address.ToString(), Port = local.Port };
            via.Branch = SIPText.NewBranch();
            via.Parameters += ";rport";
            request.Header.Vias.Add(via);
        }
        if (request.Header.MaxForwards < 0) request.Header.MaxForwards = 70;
        var method = request.Method == SIPMethodsEnum.ACK ? SIPMethodsEnum.INVITE : request.Method;
        return TransactionKey(request.Header, method);
    }

    /// <summary>Key that a response to this request will match (branch and CSeq method).</summary>
    internal static string ResponseKey(SIPRequest request) => TransactionKey(request.Header, request.Header.CSeqMethod);

    /// <summary>Sends a prepared request: out-trace first, then it is written and sent.</summary>
    internal void SendRequest(SIPRequest request)
    {
        if (request.RemoteSIPEndPoint is null || request.LocalSIPEndPoint is null) PrepareRequest(request);
        var local = request.LocalSIPEndPoint!;
        var remote = request.RemoteSIPEndPoint!;
        SIPRequestOutTraceEvent?.Invoke(local, remote, request);
        var channel = PickChannel(local, remote.Address.AddressFamily);
        channel.Send(remote.GetIPEndPoint(), request.ToBytes());
    }

    /// <summary>
    /// waitForDns is ignored here. The destination comes from RemoteSIPEndPoint or from the Via's
    /// received or host value, which IPAddress.Parse must read as a literal address, so a host name
    /// throws FormatException instead of being resolved. In SIPSorcery, the flag lets the send wait
    /// for a DNS lookup.
    /// </summary>
    public Task SendResponseAsync(SIPResponse response, bool waitForDns)
    {
        IPEndPoint destination;
        if (response.RemoteSIPEndPoint is not null)
        {
            destination = response.RemoteSIPEndPoint.GetIPEndPoint();
        }
        else
        {
            var via = response.Header.Vias.FirstOrDefault() ?? throw new InvalidOperationException("応答にViaがありません。");
            var host = SIPText.GetParam(via.Parameters, "received") ?? via.Host.Trim('[', ']');
            var rport = SIPText.GetParam(via.Parameters, "rport");
            var port = int.TryParse(rport, out var p) && p > 0 ? p : via.Port > 0 ? via.Port : 5060;
            destination = new IPEndPoint(IPAddress.Parse(host), port);
        }
        SIPUDPChannel channel;
        try
        {
            channel = PickChannel(response.LocalSIPEndPoint, destination.AddressFamily);
        }
        catch (InvalidOperationException)
        {
            // After the channel is closed there is nowhere to answer from; the response is dropped.
            return Task.CompletedTask;
        }
        var local = response.LocalSIPEndPoint ?? new SIPEndPoint(channel.ListeningEndPoint);
        SIPResponseOutTraceEvent?.Invoke(local, new SIPEndPoint(destination), response);
        var bytes = response.ToBytes();
        // The response is remembered so a retransmitted request gets it again.
        lock (_gate)
        {
            if (_serverTransactions.TryGetValue(TransactionKey(response.Header, response.Header.CSeqMethod), out var tx))
            {
                tx.LastResponse = bytes;
                if (response.StatusCode >= 200 && !tx.Final)
                {
                    tx.Final = true;
                    tx.FinalAt = DateTime.UtcNow;
                }
            }
        }
        channel.Send(destination, bytes);
        return Task.CompletedTask;
    }

    // ----- receiving -----

    private void Receive(SIPUDPChannel channel, IPEndPoint remoteEndPoint, byte[] buffer, int count)
    {
        // Keep-alives (CRLF), anything too short to be SIP, and datagrams on a removed channel are dropped.
        if (count < 12) return;
        lock (_gate) if (!_channels.Contains(channel)) return;
        SIPMessage message;
        try
        {
            message = SIPMessage.Parse(buffer, count);
        }
        catch (Exception)
        {
            return;
        }
        var remote = new SIPEndPoint(remoteEndPoint);
        var local = new SIPEndPoint(new IPEndPoint(channel.LocalAddressToward(remote.Address), channel.ListeningEndPoint.Port));
        message.RemoteSIPEndPoint = remote;
        message.LocalSIPEndPoint = local;
        try
        {
            if (message is SIPRequest request) ReceiveRequest(local, remote, request);
            else ReceiveResponse(local, remote, (SIPResponse)message);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("SIP receive handler failed: " + ex);
        }
    }

    private void ReceiveResponse(SIPEndPoint local, SIPEndPoint remote, SIPResponse response)
    {
        SIPResponseInTraceEvent?.Invoke(local, remote, response);
        Action<SIPEndPoint, SIPEndPoint, SIPResponse>? handler;
        lock (_gate) handler = _clientHandlers.GetValueOrDefault(TransactionKey(response.Header, response.Header.CSeqMethod)).Handler;
        handler?.Invoke(local, remote, response);
    }

    private void ReceiveRequest(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        SIPRequestInTraceEvent?.Invoke(local, remote, request);
        if (request.Header.Vias.Count == 0 || string.IsNullOrEmpty(request.Header.CallId)) return;
        var via = request.Header.Vias[0];
        if (via.Host.Trim('[', ']') != remote.Address.ToString()) via.Parameters = SIPText.SetParam(via.Parameters, "received", remote.Address.ToString());
        if (SIPText.GetParam(via.Parameters, "rport") is not null) via.Parameters = SIPText.SetParam(via.Parameters, "rport", remote.Port.ToString());

        // A retransmission (same branch and method) is absorbed: the last response goes out again.
        var key = TransactionKey(request.Header, request.Method);
        ServerTransaction tx;
        lock (_gate)
        {
            if (_serverTransactions.TryGetValue(key, out var existing))
            {
                if (existing.LastResponse is not null && request.Method != SIPMethodsEnum.ACK)
                    PickChannel(local, remote.Address.AddressFamily).Send(remote.GetIPEndPoint(), existing.LastResponse);
                return;
            }
            // Finished transactions are kept 64 s for retransmissions; unanswered ones at most 10 minutes.
            var expired = DateTime.UtcNow.AddSeconds(-64);
            var abandoned = DateTime.UtcNow.AddMinutes(-10);
            foreach (var old in _serverTransactions.Where(p => p.Value.Final ? p.Value.FinalAt < expired : p.Value.Created < abandoned).Select(p => p.Key).ToList())
                _serverTransactions.Remove(old);
            tx = new ServerTransaction { Request = request };
            if (request.Method == SIPMethodsEnum.ACK) { tx.Final = true; tx.FinalAt = DateTime.UtcNow; }
            _serverTransactions[key] = tx;
        }

        if (request.Method == SIPMethodsEnum.INVITE) SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Trying, null), false);

        var handlers = SIPTransportRequestReceived;
        if (handlers is not null)
        {
            foreach (var handler in handlers.GetInvocationList().Cast<SIPTransportRequestAsyncDelegate>())
            {
                try { _ = handler(local, remote, request); }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("SIP request handler failed: " + ex); }
            }
        }

        switch (request.Method)
        {
            case SIPMethodsEnum.CANCEL:
                ReceiveCancel(request);
                return;
            case SIPMethodsEnum.ACK:
                // ACK for a non-2xx final response belongs to the INVITE transaction and ends there.
                if (FindServerTransaction(request, SIPMethodsEnum.INVITE) is { Final: true }) return;
                DispatchInDialog(request);
                return;
            case SIPMethodsEnum.INVITE when string.IsNullOrEmpty(request.Header.To.ToTag):
                IIncomingCallOwner[] owners;
                lock (_gate) owners = _incomingCallOwners.ToArray();
                if (owners.Length == 0)
                {
                    SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.TemporarilyUnavailable, null), false);
                    return;
                }
                // User code runs off the receive thread, so a slow handler cannot stall SIP.
                foreach (var owner in owners) Task.Run(() => owner.OfferIncomingCall(request));
                return;
            case SIPMethodsEnum.INVITE:
            case SIPMethodsEnum.BYE:
                if (!DispatchInDialog(request))
                    SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null), false);
                return;
            default:
                DispatchInDialog(request);
                return;
        }
    }

    private bool DispatchInDialog(SIPRequest request)
    {
        IDialogOwner[] owners;
        lock (_gate) owners = _dialogOwners.ToArray();
        foreach (var owner in owners)
        {
            if (owner.HandleInDialogRequest(request)) return true;
        }
        return false;
    }

    /// <summary>
    /// CANCEL for a pending INVITE: 200 to the CANCEL and 487 to the INVITE; the accepting agent
    /// (if any yet) is told. Without a matching INVITE the answer is 481.
    /// </summary>
    private void ReceiveCancel(SIPRequest cancel)
    {
        var invite = FindServerTransaction(cancel, SIPMethodsEnum.INVITE);
        if (invite is null)
        {
            SendResponseAsync(SIPResponse.GetResponse(cancel, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null), false);
            return;
        }
        SendResponseAsync(SIPResponse.GetResponse(cancel, SIPResponseStatusCodesEnum.Ok, null), false);
        ICancellableUas? uas;
        lock (_gate)
        {
            if (invite.Final || invite.Cancelled) return;
            invite.Cancelled = true;
            uas = invite.Uas;
        }
        if (uas is not null)
        {
            uas.CancelledByRemote(cancel);
        }
        else
        {
            var terminated = SIPResponse.GetResponse(invite.Request, SIPResponseStatusCodesEnum.RequestTerminated, null);
            terminated.Header.To.ToTag = SIPText.NewTag();
            SendResponseAsync(terminated, false);
        }
    }
}

/// <summary>Something (a user agent) that may own the dialog of an in-dialog request.</summary>
internal interface IDialogOwner
{
    bool HandleInDialogRequest(SIPRequest request);
}

/// <summary>A user agent with OnIncomingCall handlers.</summary>
internal interface IIncomingCallOwner
{
    void OfferIncomingCall(SIPRequest invite);
}

/// <summary>The transport's view of a server user agent, for CANCEL.</summary>
internal interface ICancellableUas
{
    void CancelledByRemote(SIPRequest cancel);
}

/*
 * Tracks SIP session timers (the Session-Expires and Min-SE mechanism of RFC 4028) for each dialog
 * by watching the transport's trace events. It stamps timer headers on outgoing INVITE/UPDATE
 * requests and on final INVITE responses, and it answers incoming UPDATE requests itself. A
 * once-a-second tick then sends refresh UPDATEs or hangs up calls whose interval has lapsed. All
 * timer state lives in _sessions and _incomingInvites behind _gate; wherever both are held, the
 * agent's monitor is taken before _gate. Nothing is recorded until Start sets _running, and Stop
 * clears everything.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HikariDenwaSimulator;

internal sealed class LinuxSipSessionTimers : IDisposable
{
    /// <summary>
    /// Timer state for one dialog, with all times in seconds on the _now clock.
    /// </summary>
    private sealed class Session
    {
        public int Seconds;
        /// <summary>
        /// True when this side must send the refreshes, false when the peer does.
        /// </summary>
        public bool LocalRefresh;
        /// <summary>
        /// Set once the peer lists UPDATE in its Allow header; it only ever turns on.
        /// </summary>
        public bool CanUpdate;
        /// <summary>
        /// Set when a refresh is due and cleared only by an accepted 2xx or a 422 retry, so at most
        /// one refresh is outstanding.
        /// </summary>
        public bool InFlight;
        public double RenewAt;
        public double ExpiresAt;
        /// <summary>
        /// While a re-INVITE sent by this side is unanswered, refresh UPDATEs wait until this time.
        /// </summary>
        public double InvitePendingUntil;
        public SIPEndPoint Local;
        /// <summary>
        /// Direction, CSeq and method of each 2xx already applied, so a retransmitted 2xx does not
        /// push the deadlines out again.
        /// </summary>
        public readonly HashSet<(bool Received, int CSeq, SIPMethodsEnum Method)> Accepted;
        /// <summary>
        /// Limits the 422 retry in Tick to a single attempt.
        /// </summary>
        public int RetryCount;

        public Session(
            int seconds,
            bool localRefresh,
            double now,
            SIPEndPoint local,
            bool canUpdate)
        {
            Seconds = seconds;
            LocalRefresh = localRefresh;
            CanUpdate = canUpdate;
            // Refresh at half the interval: seconds=1800 at now=100 gives RenewAt=1000 and
            // ExpiresAt=1900.
            RenewAt = now + seconds / 2.0;
            ExpiresAt = now + seconds;
            Local = local;
            Accepted = new();
        }
    }

    /// <summary>
    /// Dialog identity seen from this side: LocalTag is always this side's tag, whichever side sent
    /// the message.
    /// </summary>
    internal readonly record struct DialogId(
        string CallId,
        string LocalTag,
        string RemoteTag);

    private readonly SIPTransport _transport;
    /// <summary>
    /// Read on every tick and every incoming UPDATE, so the set of agents may change between calls.
    /// </summary>
    private readonly Func<SIPUserAgent[]> _agents;
    private readonly Action<string> _log;
    private readonly Func<double> _now;
    /// <summary>
    /// Optional hooks that replace sending the refresh UPDATE and hanging up.
    /// </summary>
    private readonly Action<SIPUserAgent, SIPRequest>? _sendTest;
    private readonly Action<SIPUserAgent>? _hangupTest;
    private readonly Timer? _timer;
    private readonly object _gate = new();
    private readonly Dictionary<DialogId, Session> _sessions = new();

    /// <summary>
    /// Received INVITEs keyed by Call-ID and CSeq, kept so the final response sent for one can read
    /// its Session-Expires and Allow headers.
    /// </summary>
    private readonly Dictionary<(string CallId, int CSeq), SIPRequest> _incomingInvites = new();
    private bool _running;

    public LinuxSipSessionTimers(
        SIPTransport transport,
        Func<SIPUserAgent[]> agents,
        Action<string> log,
        Func<double>? now = null,
        bool automatic = true,
        Action<SIPUserAgent, SIPRequest>? sendTest = null,
        Action<SIPUserAgent>? hangupTest = null)
    {
        _transport = transport;
        _agents = agents;
        _log = log;
        // Default clock: TickCount64 milliseconds converted to seconds.
        _now = now ?? (() => Environment.TickCount64 / 1000.0);
        _sendTest = sendTest;
        _hangupTest = hangupTest;
        // The trace events see each request and response as it passes through, so headers can be
        // changed before sending and read after receipt.
        transport.SIPRequestInTraceEvent += RequestReceived;
        transport.SIPRequestOutTraceEvent += RequestSent;
        transport.SIPResponseInTraceEvent += ResponseReceived;
        transport.SIPResponseOutTraceEvent += ResponseSent;
        transport.SIPTransportRequestReceived += HandleRequest;
        // The timer is created stopped and only runs after Start; with automatic false, the caller
        // drives Tick itself.
        if (automatic)
            _timer = new(_ => TickSafely(), null,
                Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        lock (_gate)
        {
            _running = true;
        }
        // First tick after one second, then one every second.
        _timer?.Change(1000, 1000);
    }

    public void Stop()
    {
        // Clearing happens under _gate, and every handler checks _running under the same lock, so
        // events arriving after Stop add nothing.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        lock (_gate)
        {
            _running = false;
            _sessions.Clear();
            _incomingInvites.Clear();
        }
    }

    /// <summary>
    /// Takes the agent's own monitor, the same one Tick, BuildUpdateResponse and
    /// EndSessionIfMatching lock, so callers' agent work does not interleave with refresh handling.
    /// </summary>
    public static void WithAgent(
        SIPUserAgent agent,
        Action<SIPUserAgent> operation)
    {
        lock (agent)
            operation(agent);
    }

    /// <summary>
    /// localFrom is true for requests this side sent and responses it received, where From carries
    /// the local tag. It is false for requests received and responses sent. Missing values become
    /// empty strings, which Valid rejects.
    /// </summary>
    private static DialogId Key(
        SIPHeader header,
        bool localFrom)
    {
        return new DialogId(
            header.CallId ?? "",
            (localFrom
                ? header.From?.FromTag
                : header.To?.ToTag) ?? "",
            (localFrom
                ? header.To?.ToTag
                : header.From?.FromTag) ?? "");
    }

    private static DialogId Key(SIPDialogue dialog)
    {
        return new DialogId(
            dialog.CallId,
            dialog.LocalTag,
            dialog.RemoteTag);
    }

    private static bool Valid(DialogId key)
    {
        return key.CallId.Length > 0
            && key.LocalTag.Length > 0
            && key.RemoteTag.Length > 0;
    }

    /// <summary>
    /// Looks only in UnknownHeaders and returns the text after the first colon, trimmed, or null
    /// when absent. "Session-Expires: 1800;refresher=uac" gives "1800;refresher=uac".
    /// </summary>
    internal static string? Header(
        SIPHeader header,
        string name)
    {
        var value = header.UnknownHeaders
            .FirstOrDefault(h => h.StartsWith(
                name + ":",
                StringComparison.OrdinalIgnoreCase));
        return value?.Split(':', 2)[1].Trim();
    }

    /// <summary>
    /// Removes every existing copy first, so stamping the same message twice leaves a single
    /// header.
    /// </summary>
    private static void SetHeader(
        SIPHeader header,
        string name,
        string value)
    {
        header.UnknownHeaders.RemoveAll(h =>
            h.StartsWith(
                name + ":",
                StringComparison.OrdinalIgnoreCase));
        header.UnknownHeaders.Add(name + ": " + value);
    }

    /// <summary>
    /// Case-insensitive match against a comma-separated list; a null or empty list matches nothing.
    /// </summary>
    private static bool HasToken(
        string? value,
        string token)
    {
        return (value ?? "").Split(',')
            .Any(s => s.Trim().Equals(
                token,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the list unchanged when the token is present. Otherwise it appends: null gives
    /// "timer", and "100rel" gives "100rel, timer".
    /// </summary>
    private static string AddToken(
        string? value,
        string token)
    {
        return HasToken(value, token)
            ? value!
            : string.IsNullOrWhiteSpace(value)
                ? token
                : value + ", " + token;
    }

    /// <summary>
    /// Accepts "&lt;positive integer&gt;[;params]", with no sign or spaces inside the number. A
    /// missing refresher means "uac". Parameters other than refresher are ignored. It fails on a
    /// second refresher, a refresher without a value, or a value other than uac/uas.
    /// "1800;refresher=UAS" gives 1800 and "uas".
    /// </summary>
    internal static bool ParseTimer(
        string? value,
        out int seconds,
        out string refresher)
    {
        seconds = 0;
        refresher = "uac";
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var parts = value.Split(
            ';',
            StringSplitOptions.TrimEntries);
        if (!int.TryParse(
                parts[0],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out seconds) || seconds <= 0)
            return false;
        var set = false;
        foreach (var part in parts.Skip(1))
        {
            var kv = part.Split(
                '=',
                2,
                StringSplitOptions.TrimEntries);
            if (!kv[0].Equals(
                    "refresher",
                    StringComparison.OrdinalIgnoreCase))
                continue;
            if (set || kv.Length != 2
                || (!kv[1].Equals(
                        "uac",
                        StringComparison.OrdinalIgnoreCase)
                    && !kv[1].Equals(
                        "uas",
                        StringComparison.OrdinalIgnoreCase)))
                return false;
            set = true;
            refresher = kv[1].ToLowerInvariant();
        }
        return true;
    }

    /// <summary>
    /// Stores each received INVITE for ResponseSent and drops the dialog's session when the peer
    /// sends BYE.
    /// </summary>
    internal void RequestReceived(
        SIPEndPoint local,
        SIPEndPoint remote,
        SIPRequest request)
    {
        lock (_gate)
        {
            if (!_running) return;
            if (request.Method == SIPMethodsEnum.INVITE)
            {
                // At 256 entries, one entry is evicted: the first key the dictionary enumerates.
                if (_incomingInvites.Count >= 256)
                    _incomingInvites.Remove(_incomingInvites.Keys.First());
                _incomingInvites[(
                    request.Header.CallId,
                    request.Header.CSeq)] = request;
            }
            if (request.Method == SIPMethodsEnum.BYE)
                _sessions.Remove(Key(request.Header, false));
        }
    }

    /// <summary>
    /// Every outgoing INVITE or UPDATE advertises timer support. An initial INVITE has no To tag
    /// yet, so no session matches and only Supported is added.
    /// </summary>
    internal void RequestSent(
        SIPEndPoint local,
        SIPEndPoint remote,
        SIPRequest request)
    {
        lock (_gate)
        {
            if (!_running) return;
            var key = Key(request.Header, true);
            if (request.Method == SIPMethodsEnum.BYE)
            {
                _sessions.Remove(key);
                return;
            }
            if (request.Method != SIPMethodsEnum.INVITE
                && request.Method != SIPMethodsEnum.UPDATE)
                return;
            request.Header.Supported =
                AddToken(request.Header.Supported, "timer");
            if (_sessions.TryGetValue(key, out var session))
            {
                // This side is the UAC of this request, so a local refresher is written as "uac".
                SetHeader(
                    request.Header,
                    "Session-Expires",
                    $"{session.Seconds};refresher={(session.LocalRefresh ? "uac" : "uas")}");
                // Min-SE is the interval capped at 300: 1800 gives 300, while 120 gives 120.
                SetHeader(
                    request.Header,
                    "Min-SE",
                    Math.Min(300, session.Seconds).ToString());
                // Holds back refresh UPDATEs for up to 32 seconds while this re-INVITE is
                // unanswered; AcceptResponse clears it on the final response.
                if (request.Method == SIPMethodsEnum.INVITE)
                    session.InvitePendingUntil = _now() + 32;
            }
        }
    }

    internal void ResponseReceived(
        SIPEndPoint local,
        SIPEndPoint remote,
        SIPResponse response) =>
        AcceptResponse(local, response, true);

    /// <summary>
    /// Handles only final responses to INVITE or UPDATE. The stored INVITE is removed whatever the
    /// status, so each entry is used once.
    /// </summary>
    internal void ResponseSent(
        SIPEndPoint local,
        SIPEndPoint remote,
        SIPResponse response)
    {
        if (response.Header.CSeqMethod != SIPMethodsEnum.INVITE
            && response.Header.CSeqMethod != SIPMethodsEnum.UPDATE)
            return;
        if (response.StatusCode < 200) return;
        lock (_gate)
        {
            if (!_running) return;
            _incomingInvites.Remove((
                response.Header.CallId,
                response.Header.CSeq), out var incomingInvite);
            if (response.StatusCode < 300
                && response.Header.CSeqMethod
                    == SIPMethodsEnum.INVITE)
            {
                // On a 2xx to INVITE, an interval of 90 s or more requested by the peer is echoed
                // back. Failing that, an existing session's values are reused, with a local
                // refresher written as "uas" because this side answers.
                var requested = incomingInvite is null
                    ? null
                    : Header(
                        incomingInvite.Header,
                        "Session-Expires");
                if (requested is not null
                    && ParseTimer(
                        requested,
                        out var requestedSeconds,
                        out var requestedRefresher)
                    && requestedSeconds >= 90)
                    SetHeader(
                        response.Header,
                        "Session-Expires",
                        $"{requestedSeconds};refresher={requestedRefresher}");
                else if (Header(
                             response.Header,
                             "Session-Expires")
                         is null
                         && _sessions.TryGetValue(
                             Key(response.Header, false),
                             out var defaultSession))
                    SetHeader(
                        response.Header,
                        "Session-Expires",
                        $"{defaultSession.Seconds};refresher={(defaultSession.LocalRefresh ? "uas" : "uac")}");
                // Any Session-Expires on the 2xx is backed by Supported and Require timer.
                if (Header(
                        response.Header,
                        "Session-Expires")
                    is not null)
                {
                    response.Header.Supported = AddToken(
                        response.Header.Supported,
                        "timer");
                    response.Header.Require = AddToken(
                        response.Header.Require,
                        "timer");
                }
            }
            // For a sent response, the response's own Allow header is this side's, so the peer's
            // Allow is taken from its INVITE. A response to UPDATE has no stored INVITE and passes
            // null.
            AcceptResponse(
                local,
                response,
                false,
                incomingInvite is not null
                    ? incomingInvite.Header.Allow
                    : null);
        }
    }

    /// <summary>
    /// Applies a final INVITE or UPDATE response to the dialog's session. Any final INVITE response
    /// ends the re-INVITE hold. A non-2xx stops there. A 2xx without a valid Session-Expires of at
    /// least 90 s drops the session, since timers are then not in use.
    /// </summary>
    private void AcceptResponse(
        SIPEndPoint local,
        SIPResponse response,
        bool received,
        string? peerAllow = null)
    {
        if (response.Header.CSeqMethod != SIPMethodsEnum.INVITE
            && response.Header.CSeqMethod != SIPMethodsEnum.UPDATE)
            return;
        if (response.StatusCode < 200) return;
        lock (_gate)
        {
            if (!_running) return;
            var key = Key(response.Header, received);
            if (!Valid(key)) return;
            _sessions.TryGetValue(key, out var existing);
            if (response.Header.CSeqMethod == SIPMethodsEnum.INVITE
                && existing is not null)
                existing.InvitePendingUntil = 0;
            if (response.StatusCode >= 300) return;
            if (!ParseTimer(
                    Header(response.Header, "Session-Expires"),
                    out var seconds,
                    out var refresher) || seconds < 90)
            {
                _sessions.Remove(key);
                return;
            }
            // The refresher is local when it names this side's role in the transaction. For a
            // received response this side was the UAC; for a sent one it was the UAS. Sending 200
            // with refresher=uas therefore gives true.
            var localRefresh = refresher == (received ? "uac" : "uas");
            existing ??= new Session(
                seconds,
                localRefresh,
                _now(),
                local,
                false);
            // A duplicate 2xx returns here before any deadline is reset.
            if (!existing.Accepted.Add((
                    received,
                    response.Header.CSeq,
                    response.Header.CSeqMethod)))
                return;
            existing.CanUpdate |= HasToken(
                received
                    ? response.Header.Allow
                    : peerAllow,
                "UPDATE");
            existing.Seconds = seconds;
            existing.LocalRefresh = localRefresh;
            existing.Local = local;
            // Restarts both deadlines from now and clears in-flight and retry state, so the next
            // refresh can go out.
            existing.RenewAt = _now() + seconds / 2.0;
            existing.ExpiresAt = _now() + seconds;
            existing.InFlight = false;
            existing.RetryCount = 0;
            _sessions[key] = existing;
        }
    }

    /// <summary>
    /// Answers UPDATE requests directly through a non-INVITE transaction and ignores all other
    /// methods. _gate is released before BuildUpdateResponse, which takes the agent lock first.
    /// </summary>
    private Task HandleRequest(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        if (request.Method != SIPMethodsEnum.UPDATE)
            return Task.CompletedTask;
        lock (_gate)
            if (!_running)
                return Task.CompletedTask;
        var response = BuildUpdateResponse(local, request);
        new SIPNonInviteTransaction(_transport, request, null).SendResponse(response);
        _log($"[セッション更新受信] UPDATE CSeq={request.Header.CSeq} → {response.StatusCode}。");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Finds the active agent whose dialog matches the UPDATE, then checks again under its lock
    /// because the dialog may change in between. Replies are 481 for no dialog, 488 for a body, 500
    /// for CSeq not above RemoteCSeq, 400 for a bad header, and 422 when the interval is below
    /// max(90, Min-SE).
    /// </summary>
    internal SIPResponse BuildUpdateResponse(SIPEndPoint local, SIPRequest request)
    {
        var agent = _agents().FirstOrDefault(a =>
        {
            var d = a.Dialogue;
            return d is not null && a.IsCallActive && Key(d) == Key(request.Header, false);
        });
        if (agent is null) return SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null);
        lock (agent)
        {
            var dialog = agent.Dialogue;
            if (dialog is null || !agent.IsCallActive)
                return SIPResponse.GetResponse(request,
                    SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null);
            if (!string.IsNullOrEmpty(request.Body))
                return SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.NotAcceptableHere, "Use re-INVITE for media changes");
            if (request.Header.CSeq <= dialog.RemoteCSeq)
                return SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.InternalServerError, "CSeq out of order");
            var timer = Header(request.Header, "Session-Expires");
            var requested = 0;
            var refresher = "uac";
            if (timer is not null && !ParseTimer(timer, out requested, out refresher))
                return SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.BadRequest, "Invalid Session-Expires");
            var min = 90;
            var minHeader = Header(request.Header, "Min-SE");
            if (minHeader is not null)
            {
                // Parameters after ';' are ignored, and a negative value is rejected. Min-SE 120
                // with Session-Expires 100 gives 422 carrying Min-SE 120.
                var minText = minHeader.Split(';')[0].Trim();
                if (!int.TryParse(minText, out var value) || value < 0)
                    return SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.BadRequest, "Invalid Min-SE");
                min = Math.Max(min, value);
            }
            if (timer is not null && requested < min)
            {
                var rejected = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.SessionIntervalTooSmall, null);
                SetHeader(rejected.Header, "Min-SE", min.ToString());
                return rejected;
            }
            var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
            response.Header.Contact = [new SIPContactHeader(null, SIPURI.ParseSIPURI($"sip:{local.GetIPEndPoint(false)}"))];
            response.Header.Supported = "timer";
            // With no Session-Expires in the request, the existing session's interval is reused
            // with the refresher seen from this side as UAS. With no session either, requested
            // stays 0 and no timer headers are added.
            if (timer is null)
            {
                lock (_gate)
                    if (_sessions.TryGetValue(Key(dialog), out var current))
                    {
                        requested = current.Seconds;
                        refresher = current.LocalRefresh ? "uas" : "uac";
                    }
            }
            if (requested > 0)
            {
                SetHeader(response.Header, "Session-Expires", $"{requested};refresher={refresher}");
                response.Header.Require = "timer";
            }
            // Recording the CSeq makes a replayed or older UPDATE fail the order check. The remote
            // target changes only when exactly one Contact is given.
            dialog.RemoteCSeq = request.Header.CSeq;
            var contacts = request.Header.Contact;
            if (contacts is not null && contacts.Count == 1 && contacts[0].ContactURI is not null)
                dialog.RemoteTarget = contacts[0].ContactURI.CopyOf();
            return response;
        }
    }

    /// <summary>
    /// Timer callback; exceptions are logged so they do not escape onto the timer thread.
    /// </summary>
    private void TickSafely()
    {
        try { Tick(); }
        catch (Exception ex) { _log("[セッション更新エラー] " + ex.Message); }
    }

    /// <summary>
    /// For each active agent with a tracked dialog, it either ends the call or builds one refresh
    /// UPDATE under the agent lock and _gate. The request is sent after _gate is released, but
    /// still inside the agent lock.
    /// </summary>
    internal void Tick()
    {
        foreach (var agent in _agents())
        {
            SIPRequest? request;
            lock (agent)
            {
                if (!agent.IsCallActive) continue;
                var dialog = agent.Dialogue;
                if (dialog is null) continue;
                request = null;
                var expire = false;
                lock (_gate)
                {
                    if (!_running
                        || !_sessions.TryGetValue(Key(dialog), out var session))
                        continue;
                    var now = _now();
                    // When this side refreshes, the call ends at ExpiresAt. When the peer
                    // refreshes, it ends min(32, Seconds/3) earlier: 90 s ends 30 s early, 1800 s
                    // ends 32 s early.
                    if (now >= session.ExpiresAt
                        - (session.LocalRefresh
                            ? 0
                            : Math.Min(32, session.Seconds / 3.0)))
                    {
                        _sessions.Remove(Key(dialog));
                        expire = true;
                    }
                    else if (session.LocalRefresh
                        && !session.InFlight
                        && now >= session.RenewAt
                        && now >= session.InvitePendingUntil)
                    {
                        // InFlight is set even when UPDATE cannot be sent, so the warning below is
                        // logged once instead of every second.
                        session.InFlight = true;
                        if (!session.CanUpdate)
                        {
                            _log("[セッション更新] 相手のUPDATE対応を確認できません。更新を送出できません。");
                            continue;
                        }
                        request = dialog.GetInDialogRequest(SIPMethodsEnum.UPDATE);
                        request.SetSendFromHints(session.Local);
                        request.Header.Contact = [new SIPContactHeader(null, SIPURI.ParseSIPURI($"sip:{session.Local.GetIPEndPoint(false)}"))];
                        request.Header.Supported = "timer";
                        // This side is the UAC of the UPDATE, so refresher=uac asks to keep
                        // refreshing.
                        SetHeader(request.Header, "Session-Expires", $"{session.Seconds};refresher=uac");
                        SetHeader(request.Header, "Min-SE", Math.Min(300, session.Seconds).ToString());
                    }
                }
                if (expire)
                {
                    EndSession(agent, "継続確認の期限を超えました。");
                    continue;
                }
                if (request is null) continue;
                _log($"[セッション更新送信] UPDATE CSeq={request.Header.CSeq}。");
                if (_sendTest is not null)
                {
                    _sendTest(agent, request);
                    continue;
                }
                // The 2xx handler only updates the remote target; the deadlines move when
                // AcceptResponse applies the 2xx.
                var transaction = new SIPNonInviteTransaction(_transport, request, null);
                transaction.NonInviteTransactionFinalResponseReceived += (localEndPoint, remoteEndPoint, tx, response) =>
                {
                    if (response.StatusCode is >= 200 and < 300)
                    {
                        lock (agent)
                        {
                            var d = agent.Dialogue;
                            if (d is not null && Key(d) == Key(request.Header, true)
                                && response.Header.Contact is { Count: 1 } cs)
                                d.RemoteTarget = cs[0].ContactURI.CopyOf();
                        }
                        _log($"[セッション更新応答] CSeq={response.Header.CSeq} → {response.StatusCode}。");
                    }
                    else if (response.StatusCode is 408 or 481)
                        EndSessionIfMatching(agent, request, "継続確認が拒否されました。");
                    else
                    {
                        lock (_gate)
                        {
                            // A first 422 carrying a Min-SE of at least 90 raises the interval and
                            // retries one second later. 90 s with Min-SE 120 becomes 120 s. Any
                            // other failure leaves InFlight set, so no further refresh goes out
                            // and the expiry check ends the call.
                            if (_sessions.TryGetValue(Key(request.Header, true), out var session)
                                && response.StatusCode == 422
                                && session.RetryCount == 0
                                && int.TryParse(Header(response.Header, "Min-SE"), out var min)
                                && min >= 90)
                            {
                                session.Seconds = Math.Max(session.Seconds, min);
                                session.RetryCount++;
                                session.InFlight = false;
                                session.RenewAt = _now() + 1;
                            }
                        }
                        _log($"[セッション更新失敗] CSeq={response.Header.CSeq} → {response.StatusCode}。成功するまで期限は延長しません。");
                    }
                    return Task.FromResult(SocketError.Success);
                };
                // A transaction failure without a final response ends the call, as a 408 does.
                transaction.NonInviteTransactionFailed += (_, __) =>
                {
                    EndSessionIfMatching(agent, request, "継続確認への応答がありません。");
                };
                transaction.SendRequest();
            }
        }
    }

    /// <summary>
    /// Ends the call only if the session is still tracked and the agent's current dialog is the one
    /// the UPDATE belonged to. A later call on the same agent is then left alone. Locks are taken
    /// agent first, then _gate.
    /// </summary>
    private void EndSessionIfMatching(
        SIPUserAgent agent,
        SIPRequest request,
        string reason)
    {
        lock (agent)
        {
            lock (_gate)
            {
                if (!_running
                    || !_sessions.ContainsKey(
                        Key(request.Header, true)))
                    return;
            }
            var dialog = agent.Dialogue;
            if (dialog is not null
                && Key(dialog) == Key(request.Header, true))
                EndSession(agent, reason);
        }
    }

    /// <summary>
    /// Logs the reason, then hangs up through the test hook if one was given, or through the agent.
    /// </summary>
    private void EndSession(SIPUserAgent agent, string reason)
    {
        _log($"[セッション終了] {reason}");
        if (_hangupTest is not null)
            _hangupTest(agent);
        else
            agent.Hangup();
    }

    /// <summary>
    /// Stops and clears state first, then disposes the timer and detaches the five handlers
    /// attached in the constructor.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _timer?.Dispose();
        _transport.SIPRequestInTraceEvent -= RequestReceived;
        _transport.SIPRequestOutTraceEvent -= RequestSent;
        _transport.SIPResponseInTraceEvent -= ResponseReceived;
        _transport.SIPResponseOutTraceEvent -= ResponseSent;
        _transport.SIPTransportRequestReceived -= HandleRequest;
    }
}

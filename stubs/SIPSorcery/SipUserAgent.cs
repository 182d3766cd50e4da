// Stand-in for the SIPSorcery packages (user agent part): dialogs, the server user agent for an
// incoming INVITE, and SIPUserAgent, which places, answers, holds, cancels and ends calls.
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Media;
using SIPSorcery.Net;

namespace SIPSorcery.SIP
{
    /// <summary>An established dialog: identifiers, CSeq counters, remote target and route set.</summary>
    public sealed class SIPDialogue
    {
        private int _localCSeq;

        internal SIPDialogue(string callId, SIPFromHeader localParty, SIPToHeader remoteParty, int localCSeq, int remoteCSeq,
            SIPURI remoteTarget, List<string> routeSet, SIPEndPoint? localEndPoint)
        {
            CallId = callId;
            LocalParty = localParty;
            RemoteParty = remoteParty;
            LocalTag = localParty.FromTag ?? "";
            RemoteTag = remoteParty.ToTag ?? "";
            _localCSeq = localCSeq;
            RemoteCSeq = remoteCSeq;
            RemoteTarget = remoteTarget;
            RouteSet = routeSet;
            LocalEndPoint = localEndPoint;
        }

        public string CallId { get; }
        public string LocalTag { get; }
        public string RemoteTag { get; }
        public int RemoteCSeq { get; set; }
        public SIPURI RemoteTarget { get; set; }
        internal SIPFromHeader LocalParty { get; }
        internal SIPToHeader RemoteParty { get; }
        internal List<string> RouteSet { get; }
        internal SIPEndPoint? LocalEndPoint { get; }

        /// <summary>
        /// A new request in this dialog: next local CSeq, Request-URI = remote target, our tags,
        /// Call-ID and route set. It is sent to the remote target (or the first loose route).
        /// </summary>
        public SIPRequest GetInDialogRequest(SIPMethodsEnum method)
        {
            var request = new SIPRequest(method, RemoteTarget.CopyOf());
            var header = request.Header;
            header.From = LocalParty.CopyOf();
            header.From.FromTag = LocalTag;
            header.To = RemoteParty.CopyOf();
            header.To.ToTag = RemoteTag;
            header.CallId = CallId;
            header.CSeq = Interlocked.Increment(ref _localCSeq);
            header.CSeqMethod = method;
            header.Routes = new List<string>(RouteSet);
            header.MaxForwards = 70;
            if (LocalEndPoint is not null) request.SetSendFromHints(LocalEndPoint);
            return request;
        }
    }
}

namespace SIPSorcery.SIP.App
{
    public delegate void SIPCallResponseDelegate(SIPUserAgent uac, SIPResponse sipResponse);

    public delegate void SIPCallFailedDelegate(SIPUserAgent uac, string errorMessage, SIPResponse? sipResponse);

    public delegate void SIPServerCallCancelledDelegate(SIPServerUserAgent uas, SIPRequest cancelRequest);

    /// <summary>What to call: the Request-URI, and optional To, From and extra header lines.</summary>
    public sealed class SIPCallDescriptor
    {
        public SIPCallDescriptor(string uri, string? content)
        {
            Uri = uri;
            Content = content;
        }

        internal string Uri { get; }
        /// <summary>A body to send instead of the media session's SDP offer.</summary>
        internal string? Content { get; }
        public string? To { get; set; }
        public string? From { get; set; }
        public List<string> CustomHeaders { get; set; } = new();
    }

    /// <summary>The server side of an INVITE transaction; LocalTag is the To tag of its responses.</summary>
    public sealed class UASInviteTransaction
    {
        /// <summary>
        /// Only the To tag is kept here. SIPSorcery's UASInviteTransaction runs the whole INVITE
        /// server transaction, including retransmitting the final response until the ACK arrives.
        /// </summary>
        internal UASInviteTransaction(string localTag) => LocalTag = localTag;

        public string LocalTag { get; }
    }

    /// <summary>An incoming INVITE accepted by a user agent, until its final response.</summary>
    public sealed class SIPServerUserAgent : ICancellableUas
    {
        private readonly SIPUserAgent _owner;
        private readonly SIPTransport _transport;
        private readonly object _gate = new();
        private bool _final;

        internal SIPServerUserAgent(SIPUserAgent owner, SIPTransport transport, SIPRequest invite)
        {
            _owner = owner;
            _transport = transport;
            CallRequest = invite;
            ClientTransaction = new UASInviteTransaction(SIPText.NewTag());
        }

        public SIPRequest CallRequest { get; }
        public UASInviteTransaction ClientTransaction { get; }
        public bool IsCancelled { get; private set; }

        /// <summary>Claims the right to send the final response; false once one went out or it was cancelled.</summary>
        internal bool TryFinish()
        {
            lock (_gate)
            {
                if (_final) return false;
                _final = true;
                return true;
            }
        }

        internal void MarkCancelled()
        {
            lock (_gate)
            {
                _final = true;
                IsCancelled = true;
            }
        }

        public void Reject(SIPResponseStatusCodesEnum failureStatus, string? reasonPhrase)
        {
            if (!TryFinish()) return;
            var response = SIPResponse.GetResponse(CallRequest, failureStatus, reasonPhrase);
            response.Header.To.ToTag = ClientTransaction.LocalTag;
            _transport.SendResponseAsync(response, false).GetAwaiter().GetResult();
        }

        void ICancellableUas.CancelledByRemote(SIPRequest cancel)
        {
            if (!TryFinish()) return;
            lock (_gate) IsCancelled = true;
            var terminated = SIPResponse.GetResponse(CallRequest, SIPResponseStatusCodesEnum.RequestTerminated, null);
            terminated.Header.To.ToTag = ClientTransaction.LocalTag;
            _transport.SendResponseAsync(terminated, false);
            _owner.RaiseServerCallCancelled(this, cancel);
        }
    }

    /// <summary>
    /// One call leg. Many agents share a transport; each one handles only its own calls, and new
    /// INVITEs are offered to agents that have OnIncomingCall handlers.
    /// </summary>
    public sealed class SIPUserAgent : IDialogOwner, IIncomingCallOwner
    {
        private const string AllowedMethods = "INVITE, ACK, BYE, CANCEL, OPTIONS, UPDATE";
        private readonly SIPTransport _transport;
        private readonly SIPEndPoint? _outboundProxy;
        private readonly object _gate = new();
        private Action<SIPUserAgent, SIPRequest>? _onIncomingCall;
        private SIPDialogue? _dialogue;
        private VoIPMediaSession? _media;
        private volatile bool _isCalling, _isRinging, _isCallActive;
        // Client INVITE in progress.
        private SIPRequest? _invite;
        private bool _gotProvisional, _cancelRequested, _cancelSent, _terminated;
        private bool _localHold, _remoteHold, _awaitingAckAnswer;

        public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool isB2B, object? answerSipAccount)
        {
            _transport = transport;
            _outboundProxy = outboundProxy;
        }

        public event SIPCallResponseDelegate? ClientCallRinging;
        public event SIPCallResponseDelegate? ClientCallAnswered;
        public event SIPCallFailedDelegate? ClientCallFailed;
        public event SIPServerCallCancelledDelegate? ServerCallCancelled;
        public event Action<SIPDialogue>? OnCallHungup;
        public event Action? RemotePutOnHold;
        public event Action? RemoteTookOffHold;

        public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall
        {
            add
            {
                lock (_gate) _onIncomingCall += value;
                _transport.AddIncomingCallOwner(this);
            }
            remove
            {
                bool none;
                lock (_gate)
                {
                    _onIncomingCall -= value;
                    none = _onIncomingCall is null;
                }
                if (none) _transport.RemoveIncomingCallOwner(this);
            }
        }

        public bool IsCalling => _isCalling;
        public bool IsRinging => _isRinging;
        public bool IsCallActive => _isCallActive;
        public SIPDialogue? Dialogue => _dialogue;

        void IIncomingCallOwner.OfferIncomingCall(SIPRequest invite) => _onIncomingCall?.Invoke(this, invite);

        internal void RaiseServerCallCancelled(SIPServerUserAgent uas, SIPRequest cancel) => ServerCallCancelled?.Invoke(uas, cancel);

        private static SIPContactHeader LocalContact(SIPEndPoint? local) =>
            new(null, SIPURI.ParseSIPURI("sip:" + (local?.GetIPEndPoint().ToString() ?? "127.0.0.1")));

        // ---------------- calling ----------------

        /// <summary>
        /// Sends an INVITE with the media's offer and waits for the final response. True when the
        /// call is answered; false on rejection, no response or ring timeout (which sends CANCEL).
        /// </summary>
        public async Task<bool> Call(SIPCallDescriptor sipCallDescriptor, VoIPMediaSession mediaSession, int ringTimeout = 0)
        {
            var uri = SIPURI.ParseSIPURI(sipCallDescriptor.Uri);
            var invite = new SIPRequest(SIPMethodsEnum.INVITE, uri);
            var header = invite.Header;
            header.From = SIPFromHeader.Parse(sipCallDescriptor.From ?? "<sip:anonymous@anonymous.invalid>");
            header.From.FromTag = SIPText.NewTag();
            header.To = sipCallDescriptor.To is not null ? SIPToHeader.Parse(sipCallDescriptor.To) : new SIPToHeader(null, uri.CopyOf(), null);
            header.To.ToTag = null;
            header.CallId = SIPText.NewCallId();
            header.CSeq = 1;
            header.CSeqMethod = SIPMethodsEnum.INVITE;
            var key = _transport.PrepareRequest(invite, _outboundProxy);
            header.Contact = [LocalContact(invite.LocalSIPEndPoint)];
            header.Allow = AllowedMethods;
            foreach (var line in sipCallDescriptor.CustomHeaders) header.AddLine(line);
            invite.Body = sipCallDescriptor.Content ?? mediaSession.CreateOffer(invite.LocalSIPEndPoint?.GetIPEndPoint().Address).ToString();
            header.ContentType ??= "application/sdp";

            var final = new TaskCompletionSource<SIPResponse?>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate)
            {
                if (_isCalling || _isCallActive) throw new InvalidOperationException("この通話エージェントは既に使用中です。");
                _isCalling = true;
                _isRinging = false;
                _invite = invite;
                _media = mediaSession;
                _dialogue = null;
                _gotProvisional = _cancelRequested = _cancelSent = _terminated = false;
                _localHold = _remoteHold = false;
            }
            var call = new ClientCall(invite, final);
            _transport.AddClientHandler(key, (local, remote, response) => OnInviteResponse(call, response));
            try
            {
                _transport.SendRequest(invite);
            }
            catch
            {
                _transport.RemoveClientHandler(key);
                _isCalling = false;
                throw;
            }
            if (ringTimeout > 0)
            {
                _ = Task.Delay(TimeSpan.FromSeconds(ringTimeout)).ContinueWith(_ =>
                {
                    if (_isCalling && ReferenceEquals(_invite, invite)) Cancel();
                }, TaskScheduler.Default);
            }

            // Without any response in 32 s, or no final response 32 s after our CANCEL, the attempt fails.
            var response = await WaitFinalAsync(final).ConfigureAwait(false);
            if (response is null)
            {
                _transport.RemoveClientHandler(key);
                _isCalling = false;
                _isRinging = false;
                ClientCallFailed?.Invoke(this, "応答がありません(タイムアウト)。", null);
                return false;
            }
            if (response.StatusCode >= 300)
            {
                _isCalling = false;
                _isRinging = false;
                ClientCallFailed?.Invoke(this, $"{response.StatusCode} {response.ReasonPhrase}", response);
                return false;
            }

            // 2xx: the dialog was made and the ACK sent when it arrived; now the media.
            try
            {
                if (!string.IsNullOrEmpty(response.Body)) mediaSession.SetRemoteDescription(SdpType.answer, SDP.ParseSDPDescription(response.Body));
                await mediaSession.Start().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _isCalling = false;
                _isRinging = false;
                Hangup(true);
                ClientCallFailed?.Invoke(this, "応答のSDPを扱えません: " + ex.Message, response);
                return false;
            }
            bool ended;
            lock (_gate)
            {
                ended = _terminated || _cancelRequested;
                _isCalling = false;
                _isRinging = false;
                _isCallActive = !ended;
            }
            if (ended)
            {
                Hangup(true);
                ClientCallFailed?.Invoke(this, "発信を取り消しました。", response);
                return false;
            }
            ClientCallAnswered?.Invoke(this, response);
            return true;
        }

        private async Task<SIPResponse?> WaitFinalAsync(TaskCompletionSource<SIPResponse?> final)
        {
            var waited = 0;
            var cancelSeen = false;
            while (!final.Task.IsCompleted)
            {
                await Task.WhenAny(final.Task, Task.Delay(1000)).ConfigureAwait(false);
                if (final.Task.IsCompleted) break;
                bool provisional, cancelled;
                lock (_gate)
                {
                    provisional = _gotProvisional;
                    cancelled = _cancelSent || _cancelRequested;
                }
                if (cancelled && !cancelSeen)
                {
                    cancelSeen = true;
                    waited = 0;
                }
                waited++;
                if ((!provisional || cancelSeen) && waited >= 32) return null;
            }
            return await final.Task.ConfigureAwait(false);
        }

        /// <summary>One outgoing INVITE and the dialog its 2xx made.</summary>
        private sealed class ClientCall(SIPRequest invite, TaskCompletionSource<SIPResponse?> final)
        {
            public SIPRequest Invite { get; } = invite;
            public TaskCompletionSource<SIPResponse?> Final { get; } = final;
            public SIPDialogue? Dialogue;
        }

        /// <summary>Runs on the transport's receive thread for each response to our INVITE.</summary>
        private void OnInviteResponse(ClientCall call, SIPResponse response)
        {
            var invite = call.Invite;
            var final = call.Final;
            if (response.StatusCode < 200)
            {
                bool sendCancel;
                lock (_gate)
                {
                    _gotProvisional = true;
                    sendCancel = _cancelRequested && !_cancelSent;
                    if (response.StatusCode > 100) _isRinging = true;
                }
                if (sendCancel) SendCancel(invite);
                if (response.StatusCode > 100 && !final.Task.IsCompleted) ClientCallRinging?.Invoke(this, response);
                return;
            }
            if (response.StatusCode >= 300)
            {
                SendAck(invite, response, null);
                final.TrySetResult(response);
                return;
            }
            // 2xx, possibly retransmitted: the dialog is made once, and every 2xx is ACKed.
            SIPDialogue? dialogue;
            var isNew = false;
            lock (_gate)
            {
                dialogue = call.Dialogue;
                if (dialogue is null)
                {
                    var remoteTarget = response.Header.Contact.FirstOrDefault()?.ContactURI.CopyOf() ?? invite.URI.CopyOf();
                    var routes = response.Header.RecordRoutes.AsEnumerable().Reverse().ToList();
                    var local = invite.Header.From.CopyOf();
                    var remote = response.Header.To.CopyOf();
                    dialogue = new SIPDialogue(invite.Header.CallId, local, remote, invite.Header.CSeq, 0, remoteTarget, routes, invite.LocalSIPEndPoint);
                    call.Dialogue = dialogue;
                    isNew = ReferenceEquals(_invite, invite);
                    if (isNew) _dialogue = dialogue;
                }
            }
            if (isNew) _transport.AddDialogOwner(this);
            SendAck(invite, response, dialogue);
            final.TrySetResult(response);
        }

        /// <summary>ACK: for a 2xx a new in-dialog request; for a failure the INVITE's own branch.</summary>
        private void SendAck(SIPRequest invite, SIPResponse response, SIPDialogue? dialogue)
        {
            SIPRequest ack;
            if (dialogue is not null)
            {
                ack = new SIPRequest(SIPMethodsEnum.ACK, dialogue.RemoteTarget.CopyOf());
                ack.Header.From = dialogue.LocalParty.CopyOf();
                ack.Header.To = response.Header.To.CopyOf();
                ack.Header.Routes = new List<string>(dialogue.RouteSet);
                if (invite.LocalSIPEndPoint is not null) ack.SetSendFromHints(invite.LocalSIPEndPoint);
            }
            else
            {
                ack = new SIPRequest(SIPMethodsEnum.ACK, invite.URI.CopyOf());
                ack.Header.Vias = [invite.Header.Vias[0].CopyOf()];
                ack.Header.From = invite.Header.From.CopyOf();
                ack.Header.To = response.Header.To.CopyOf();
                ack.Header.Routes = new List<string>(invite.Header.Routes);
                ack.LocalSIPEndPoint = invite.LocalSIPEndPoint;
                ack.RemoteSIPEndPoint = invite.RemoteSIPEndPoint;
            }
            ack.Header.CallId = invite.Header.CallId;
            ack.Header.CSeq = invite.Header.CSeq;
            ack.Header.CSeqMethod = SIPMethodsEnum.ACK;
            ack.Header.MaxForwards = 70;
            try
            {
                if (dialogue is not null) _transport.PrepareRequest(ack, _outboundProxy);
                _transport.SendRequest(ack);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("ACK failed: " + ex.Message);
            }
        }

        /// <summary>Sends CANCEL for the INVITE in progress (after its first provisional response).</summary>
        public void Cancel()
        {
            SIPRequest? invite;
            bool sendNow;
            lock (_gate)
            {
                invite = _invite;
                if (!_isCalling || invite is null || _cancelRequested) return;
                _cancelRequested = true;
                sendNow = _gotProvisional;
            }
            if (sendNow) SendCancel(invite);
        }

        private void SendCancel(SIPRequest invite)
        {
            lock (_gate)
            {
                if (_cancelSent) return;
                _cancelSent = true;
            }
            var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI.CopyOf());
            cancel.Header.Vias = [invite.Header.Vias[0].CopyOf()];
            cancel.Header.From = invite.Header.From.CopyOf();
            cancel.Header.To = invite.Header.To.CopyOf();
            cancel.Header.CallId = invite.Header.CallId;
            cancel.Header.CSeq = invite.Header.CSeq;
            cancel.Header.CSeqMethod = SIPMethodsEnum.CANCEL;
            cancel.Header.Routes = new List<string>(invite.Header.Routes);
            cancel.Header.MaxForwards = 70;
            cancel.LocalSIPEndPoint = invite.LocalSIPEndPoint;
            cancel.RemoteSIPEndPoint = invite.RemoteSIPEndPoint;
            _transport.SendRequest(cancel);
        }

        // ---------------- answering ----------------

        /// <summary>Takes an incoming INVITE for this agent; the INVITE is answered through the result.</summary>
        public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
        {
            var uas = new SIPServerUserAgent(this, _transport, inviteRequest);
            if (!_transport.AttachUas(inviteRequest, uas)) uas.MarkCancelled();
            return uas;
        }

        /// <summary>
        /// Answers with 200 OK: the INVITE's offer goes to the media, its answer (and the custom
        /// header lines) into the 200; the media starts and the dialog is up.
        /// </summary>
        public async Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession, string[] customHeaders)
        {
            var invite = uas.CallRequest;
            if (uas.IsCancelled) return false;
            var local = invite.LocalSIPEndPoint;
            var address = local?.GetIPEndPoint().Address;
            string body;
            var awaitingAck = false;
            if (!string.IsNullOrEmpty(invite.Body))
            {
                mediaSession.SetRemoteDescription(SdpType.offer, SDP.ParseSDPDescription(invite.Body));
                body = mediaSession.CreateAnswer(address).ToString();
            }
            else
            {
                // An INVITE without an offer gets ours in the 200; the answer comes in the ACK.
                body = mediaSession.CreateOffer(address).ToString();
                awaitingAck = true;
            }
            var ok = SIPResponse.GetResponse(invite, SIPResponseStatusCodesEnum.Ok, null);
            ok.Header.To.ToTag = uas.ClientTransaction.LocalTag;
            ok.Header.Contact = [LocalContact(local)];
            ok.Header.Allow = AllowedMethods;
            foreach (var line in customHeaders ?? []) ok.Header.AddLine(line);
            ok.Header.ContentType ??= "application/sdp";
            ok.Body = body;

            var localParty = new SIPFromHeader(invite.Header.To.ToName, invite.Header.To.ToURI.CopyOf(), uas.ClientTransaction.LocalTag);
            var remoteParty = new SIPToHeader(invite.Header.From.FromName, invite.Header.From.FromURI.CopyOf(), invite.Header.From.FromTag);
            var remoteTarget = invite.Header.Contact.FirstOrDefault()?.ContactURI.CopyOf()
                               ?? SIPURI.ParseSIPURI("sip:" + (invite.RemoteSIPEndPoint?.GetIPEndPoint().ToString() ?? invite.URI.Host));
            var dialogue = new SIPDialogue(invite.Header.CallId, localParty, remoteParty, Random.Shared.Next(1, 10000), invite.Header.CSeq,
                remoteTarget, new List<string>(invite.Header.RecordRoutes), local);

            // The media starts before the 200 goes out, so a media failure can still be answered
            // with an error by the caller.
            await mediaSession.Start().ConfigureAwait(false);
            if (!uas.TryFinish()) return false;
            lock (_gate)
            {
                _dialogue = dialogue;
                _media = mediaSession;
                _terminated = false;
                _localHold = _remoteHold = false;
                _awaitingAckAnswer = awaitingAck;
                _isCallActive = true;
            }
            _transport.AddDialogOwner(this);
            await _transport.SendResponseAsync(ok, false).ConfigureAwait(false);
            return true;
        }

        // ---------------- in the dialog ----------------

        /// <summary>Ends the call with BYE.</summary>
        public void Hangup() => Hangup(false);

        private void Hangup(bool evenIfNotActive)
        {
            SIPDialogue? dialogue;
            VoIPMediaSession? media;
            lock (_gate)
            {
                if (!_isCallActive && !evenIfNotActive) return;
                _isCallActive = false;
                _terminated = true;
                dialogue = _dialogue;
                media = _media;
            }
            _transport.RemoveDialogOwner(this);
            if (dialogue is not null)
            {
                var bye = dialogue.GetInDialogRequest(SIPMethodsEnum.BYE);
                new SIPNonInviteTransaction(_transport, bye, _outboundProxy).SendRequest();
            }
            media?.Close("hangup");
        }

        public void PutOnHold()
        {
            lock (_gate) _localHold = true;
            SendReInvite();
        }

        public void TakeOffHold()
        {
            lock (_gate) _localHold = false;
            SendReInvite();
        }

        /// <summary>re-INVITE with our SDP (a=sendonly while held, a=sendrecv otherwise).</summary>
        private void SendReInvite()
        {
            SIPDialogue? dialogue;
            VoIPMediaSession? media;
            bool hold;
            lock (_gate)
            {
                if (!_isCallActive || _dialogue is null || _media is null) return;
                dialogue = _dialogue;
                media = _media;
                hold = _localHold;
            }
            var reinvite = dialogue.GetInDialogRequest(SIPMethodsEnum.INVITE);
            var key = _transport.PrepareRequest(reinvite, _outboundProxy);
            reinvite.Header.Contact = [LocalContact(reinvite.LocalSIPEndPoint)];
            reinvite.Header.Allow = AllowedMethods;
            reinvite.Header.ContentType = "application/sdp";
            reinvite.Body = media.CreateOffer(reinvite.LocalSIPEndPoint?.GetIPEndPoint().Address, hold ? "sendonly" : "sendrecv").ToString();
            _transport.AddClientHandler(key, (_, _, response) =>
            {
                if (response.StatusCode < 200) return;
                if (response.StatusCode >= 300)
                {
                    SendAck(reinvite, response, null);
                    return;
                }
                SendAck(reinvite, response, dialogue);
                if (!string.IsNullOrEmpty(response.Body))
                {
                    try { media.SetRemoteDescription(SdpType.answer, SDP.ParseSDPDescription(response.Body)); }
                    catch (Exception ex) { System.Diagnostics.Debug.WriteLine("re-INVITE answer ignored: " + ex.Message); }
                }
            });
            _transport.SendRequest(reinvite);
        }

        /// <summary>In-dialog ACK, BYE and re-INVITE for our dialog (transport receive thread).</summary>
        bool IDialogOwner.HandleInDialogRequest(SIPRequest request)
        {
            var dialogue = _dialogue;
            if (dialogue is null || request.Header.CallId != dialogue.CallId
                || request.Header.To.ToTag != dialogue.LocalTag || request.Header.From.FromTag != dialogue.RemoteTag)
                return false;
            switch (request.Method)
            {
                case SIPMethodsEnum.ACK:
                    VoIPMediaSession? ackMedia;
                    lock (_gate)
                    {
                        ackMedia = _awaitingAckAnswer ? _media : null;
                        _awaitingAckAnswer = false;
                    }
                    if (ackMedia is not null && !string.IsNullOrEmpty(request.Body))
                        ackMedia.SetRemoteDescription(SdpType.answer, SDP.ParseSDPDescription(request.Body));
                    return true;
                case SIPMethodsEnum.BYE:
                    _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null), false);
                    bool wasActive;
                    VoIPMediaSession? media;
                    lock (_gate)
                    {
                        wasActive = _isCallActive;
                        _isCallActive = false;
                        _terminated = true;
                        media = _media;
                    }
                    dialogue.RemoteCSeq = Math.Max(dialogue.RemoteCSeq, request.Header.CSeq);
                    _transport.RemoveDialogOwner(this);
                    media?.Close("remote-hangup");
                    if (wasActive) OnCallHungup?.Invoke(dialogue);
                    return true;
                case SIPMethodsEnum.INVITE:
                    HandleReInvite(dialogue, request);
                    return true;
                default:
                    return false;
            }
        }

        private void HandleReInvite(SIPDialogue dialogue, SIPRequest request)
        {
            if (request.Header.CSeq <= dialogue.RemoteCSeq)
            {
                _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.InternalServerError, "CSeq out of order"), false);
                return;
            }
            VoIPMediaSession? media;
            bool localHold;
            lock (_gate)
            {
                media = _media;
                localHold = _localHold;
            }
            if (media is null || !_isCallActive)
            {
                _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null), false);
                return;
            }
            dialogue.RemoteCSeq = request.Header.CSeq;
            if (request.Header.Contact.Count == 1) dialogue.RemoteTarget = request.Header.Contact[0].ContactURI.CopyOf();
            var address = request.LocalSIPEndPoint?.GetIPEndPoint().Address;
            var localDirection = localHold ? "sendonly" : "sendrecv";
            string body;
            bool? held = null;
            try
            {
                if (!string.IsNullOrEmpty(request.Body))
                {
                    var offer = SDP.ParseSDPDescription(request.Body);
                    media.SetRemoteDescription(SdpType.offer, offer);
                    body = media.CreateAnswer(address, localDirection).ToString();
                    // Older peers hold with c=0.0.0.0 (no RTP address) instead of a direction.
                    held = offer.AudioDirection is "sendonly" or "inactive" || offer.AudioEndPoint is null;
                }
                else
                {
                    body = media.CreateOffer(address, localDirection).ToString();
                    lock (_gate) _awaitingAckAnswer = true;
                }
            }
            catch (Exception ex)
            {
                _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.NotAcceptableHere, ex.Message.ReplaceLineEndings(" ")), false);
                return;
            }
            var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
            ok.Header.Contact = [LocalContact(request.LocalSIPEndPoint)];
            ok.Header.Allow = AllowedMethods;
            ok.Header.ContentType = "application/sdp";
            ok.Body = body;
            // The hold change is raised before the 200 goes out, so the peer that sees the 200
            // finds the call already in its new state.
            if (held is not null)
            {
                bool changed;
                lock (_gate)
                {
                    changed = _remoteHold != held.Value;
                    _remoteHold = held.Value;
                }
                if (changed && held.Value) RemotePutOnHold?.Invoke();
                else if (changed) RemoteTookOffHold?.Invoke();
            }
            _transport.SendResponseAsync(ok, false);
        }
    }
}

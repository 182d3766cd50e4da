/*
 * Simulates the carrier's SIP network toward an office PBX. It places test voice, fax,
 * concurrent-load and capacity calls at the PBX's registered contact, or at a fixed client address
 * when the PBX has not registered. It also routes INVITEs from the PBX to manual answering,
 * automatic fax reception, a two-leg loopback back to the PBX, fault replies or busy. Every call
 * uses its own SIPUserAgent. Each call takes a slot from the shared ChannelPool and must release
 * it exactly once, which Closed flags and held-channel booleans guard. Handlers on the transport's
 * outbound trace events rewrite the SDP and headers of every request and response. Local tones are
 * rendered as 8 kHz WAV loops and played through LinuxTonePlayer.
 */
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace HikariDenwaSimulator;

/// <summary>
/// The class is sealed and its constructor is internal, so instances are built only inside this
/// assembly. The constructor wires the transport events, so creating a second instance on the same
/// SIPTransport would apply the SDP rewriting twice.
/// </summary>
public sealed class SipCallSimulator
{
    /// <summary>
    /// Receives every user-visible progress and error line. Handlers run on whichever SIP, timer or
    /// thread-pool thread raised the message.
    /// </summary>
    public event Action<string>? OnLog;
    /// <summary>
    /// Raised with the combined IsCallActive value. NotifyCallStateChanged may raise it a second
    /// time, with false, after a 500 ms recheck.
    /// </summary>
    public event Action<bool>? OnCallStateChanged;
    /// <summary>
    /// True while any listed call is in the Ringing state, raised from NotifyInboundCallsChanged.
    /// </summary>
    public event Action<bool>? OnIncomingRingingStateChanged;
    public event Action<IReadOnlyList<InboundCallInfo>>? OnInboundCallsChanged;
    /// <summary>
    /// Arguments are the saved TIFF path, the page count reported by the fax engine, and whether
    /// reception succeeded.
    /// </summary>
    public event Action<string, int, bool>? OnFaxReceived;
    /// <summary>
    /// Raised with null when a concurrent test starts, so a display can clear its old value, and
    /// with the count of accepted legs (ringing plus answered) when dialling stops.
    /// </summary>
    public event Action<int?>? OnConcurrentTestResult;
    /// <summary>
    /// Arguments are the dialed number for display (with the stripped prefix noted), the caller
    /// number (or 非通知 when withheld), and a detail line built from From, the identity header and
    /// the prefix.
    /// </summary>
    public event Action<string, string, string>? OnIncomingCallInfo;
    private readonly SIPTransport _sipTransport;
    private readonly SIPUserAgent _userAgent;
    private readonly SIPUserAgent _faxTestUserAgent;
    private readonly SipRegistrarServer _registrar;
    private readonly ScenarioState _scenarioState;
    private readonly SimulatorConfig _config;
    /// <summary>
    /// Factory for test-call media. It returns the session together with the holdable audio
    /// endpoint, so hold tone can be switched on the same source later.
    /// </summary>
    private readonly Func<bool, (VoIPMediaSession Session, HoldableAudioEndPoint AudioSource)> _createVoiceMedia;
    private readonly Func<string, string, T30AudioBridge> _createFaxBridge;
    private readonly Func<string, string, T30AudioBridge> _createFaxReceiver;

    /// <summary>受信したFAXを保存するフォルダ名。</summary>
    public const string FaxReceiveFolderName = "受信FAX";
    /// <summary>
    /// 600000 ms is ten minutes. RelaxRtpInactivityTimeout applies it to the RTCP no-activity
    /// timeout, so a silent but still-connected test call is not ended early.
    /// </summary>
    private const int TalkRtpInactivityTimeoutMilliseconds = 600000;
    /// <summary>
    /// Used as a concurrent set of Call-IDs whose remote SDP offered no telephone-event. The byte
    /// value is ignored. Entries are added by NoteRemoteSdp and removed in EndInboundCall.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _dtmfLessCallIds = new();
    private readonly List<LoopbackSession> _loopbackSessions = new();
    private readonly object _loopbackLock = new();
    private volatile bool _concurrentTestRunning;
    /// <summary>
    /// Incremented under _loopbackLock, so loopback labels run #1, #2, … without gaps or repeats.
    /// </summary>
    private int _loopbackSequence;

    /// <summary>自局折り返し試験の最大同時本数。</summary>
    private const int MaxConcurrentLoopbacks = 8;
    /// <summary>
    /// A loopback session is two SIP calls at once: the PBX's outgoing call and the call sent back
    /// to it. So it takes and returns two channels as a unit.
    /// </summary>
    private const int LoopbackChannelCost = 2;
    /// <summary>
    /// Shared by every feature except a capacity measurement run with IgnoreContractLimit. Each
    /// TryAcquire must be matched by one Release of the same count.
    /// </summary>
    private readonly ChannelPool _channels;
    private readonly List<InboundCall> _inboundCalls = new();
    private readonly object _inboundLock = new();
    private int _inboundSequence;
    /// <summary>
    /// True only between a successful TryAcquire in PlaceTestFaxCallToPbxAsync and the first
    /// ReleaseFaxTestChannel. Several handlers call that release, so the flag keeps the channel
    /// from being returned twice.
    /// </summary>
    private bool _faxTestChannelHeld;
    /// <summary>
    /// Guards the ringtone and pseudo-ringback player fields, which NotifyInboundCallsChanged
    /// toggles from many threads. The busy-tone fields are not taken under this lock.
    /// </summary>
    private readonly object _ringtoneLock = new();
    private LinuxTonePlayer? _ringtonePlayer;
    private MemoryStream? _ringtoneStream;
    private LinuxTonePlayer? _outboundTestRingbackPlayer;
    private MemoryStream? _outboundTestRingbackStream;
    private LinuxTonePlayer? _busyTonePlayer;
    private MemoryStream? _busyToneStream;
    /// <summary>
    /// Identifies the current busy tone's 30-second auto-stop timer. A timer stops the tone only if
    /// its token is still the one stored here.
    /// </summary>
    private CancellationTokenSource? _busyToneCts;
    private const int BusyToneMaxSeconds = 30;
    private volatile bool _faxTestCallInProgress;
    /// <summary>
    /// From header used when the caller asks for a withheld number. It pairs with a "Privacy: id"
    /// header.
    /// </summary>
    internal const string AnonymousFromUri = "\"Anonymous\" <sip:anonymous@anonymous.invalid>";
    /// <summary>
    /// Dialed numbers shorter than this, and not starting with '1', are answered with 486 instead
    /// of being matched by suffix.
    /// </summary>
    private const int MinimumDigitsForLocalDial = 6;
    /// <summary>
    /// Serialises the start checks of a capacity measurement against StopCapacityCalls, and guards
    /// the leg list and its cancellation source.
    /// </summary>
    private readonly object _linuxCapacityGate = new();
    private readonly List<LinuxCapacityLeg> _linuxCapacityLegs = [];
    private CancellationTokenSource? _linuxCapacityCancellation;
    private readonly object _sessionAgentGate = new();
    /// <summary>
    /// Holds weak references, so finished agents can be collected. The list is pruned each time a
    /// new agent is created.
    /// </summary>
    private readonly List<WeakReference<SIPUserAgent>> _sessionAgents = [];
    /// <summary>
    /// Completed by StopAllCalls to wake the fax-send wait. PrepareForStart swaps in a fresh
    /// instance once it has completed.
    /// </summary>
    private TaskCompletionSource _linuxStopping = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The last value sent through OnCallStateChanged. The delayed recheck uses it to send a
    /// trailing false only once.
    /// </summary>
    private bool _lastNotifiedCallState;
    /// <summary>
    /// All local tone buffers and the WAV header use 8000 samples per second. So a buffer of 8000
    /// samples is exactly one second.
    /// </summary>
    private const int LocalToneSampleRate = 8000;

    /// <summary>
    /// Wires transport-wide SDP rewriting and the fax test agent's lifecycle events once. Both
    /// fixed agents go through CreateLinuxUserAgent, so they are tracked like the per-call agents.
    /// </summary>
    internal SipCallSimulator(
        SIPTransport sipTransport,
        ScenarioState scenarioState,
        SimulatorConfig config,
        SipRegistrarServer registrar,
        Func<bool, (VoIPMediaSession Session, HoldableAudioEndPoint AudioSource)>? createVoiceMedia = null,
        Func<string, string, T30AudioBridge>? createFaxBridge = null,
        Func<string, string, T30AudioBridge>? createFaxReceiver = null)
    {
        _createVoiceMedia = createVoiceMedia ?? (disableSource => CreateVoiceMediaSession(disableSource, RtpBindAddress(config), 0,
            message => OnLog?.Invoke(message)));
        _createFaxBridge = createFaxBridge ?? ((path, ident) => new T30AudioBridge(path, ident));
        // When no receiver factory is given, the default builds a T30AudioBridge with its third
        // argument set to true, the same form the receive path expects.
        _createFaxReceiver = createFaxReceiver ?? ((path, ident) => new T30AudioBridge(path, ident, true));
        _sipTransport = sipTransport;
        _scenarioState = scenarioState;
        _config = config;
        _registrar = registrar;
        // The capacity is passed as a delegate, so the pool reads ContractedChannelCount from the
        // config object instead of a value copied here.
        _channels = new ChannelPool(() => _config.ContractedChannelCount);
        // Reused for every network-to-PBX fax test. Only one fax test can run at a time, which
        // _faxTestCallInProgress enforces.
        _faxTestUserAgent = CreateLinuxUserAgent(sipTransport);
        _userAgent = CreateLinuxUserAgent(sipTransport);

        // Runs for every SIP request this transport sends and rewrites it in place. The order is:
        // normalise the SDP for the configured address, strip DTMF for marked calls, turn tel:
        // Contacts into sip:, then fill in the Content-Type.
        sipTransport.SIPRequestOutTraceEvent += (_, _, req) =>
        {
            if (IPAddress.TryParse(config.DhcpSimulatorAddress, out var localAddress))
            {
                // Only done when DhcpSimulatorAddress parses as an IP address. Otherwise the SDP
                // goes out unchanged apart from the later steps.
                req.Body = NormalizeOutboundSdp(req.Body, req.Header, localAddress);
            }

            // 相手のSDPにtelephone-eventが無い呼では、こちらのSDPからも外します。
            if (req.Header.CallId is { } callId && _dtmfLessCallIds.ContainsKey(callId))
            {
                // Runs after normalisation. Both steps recompute Content-Length when they change
                // the body, so the final length matches the final body.
                req.Body = StripTelephoneEvent(req.Body, req.Header);
            }

            FixTelContact(req.Header);
            EnsureSdpContentType(req.Body, req.Header);

            // Overwrites whatever Allow header the library produced on INVITEs with a fixed method
            // list.
            if (req.Method == SIPMethodsEnum.INVITE)
            {
                req.Header.Allow = "INVITE, ACK, BYE, CANCEL, PRACK, UPDATE";
            }
        };
        // Response counterpart of the request rewrite. It covers 180, 200 and other replies
        // carrying our SDP, but does not touch the Allow header.
        sipTransport.SIPResponseOutTraceEvent += (_, _, resp) =>
        {
            if (IPAddress.TryParse(config.DhcpSimulatorAddress, out var localAddress))
            {
                resp.Body = NormalizeOutboundSdp(resp.Body, resp.Header, localAddress);
            }

            if (resp.Header.CallId is { } callId && _dtmfLessCallIds.ContainsKey(callId))
            {
                resp.Body = StripTelephoneEvent(resp.Body, resp.Header);
            }

            FixTelContact(resp.Header);
            EnsureSdpContentType(resp.Body, resp.Header);
        };

        // Every INVITE from the PBX arrives through this one agent. It is used afterwards only to
        // send rejections, while answered calls get their own agent.
        _userAgent.OnIncomingCall += OnIncomingCall;

        // These three handlers stay attached for the object's lifetime. The per-attempt ringing
        // and hangup handlers are attached inside PlaceTestFaxCallToPbxAsync and removed again.
        _faxTestUserAgent.ClientCallAnswered += (_, _) =>
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] PBXが応答しました。FAX送信を開始します。");
            NotifyCallStateChanged();
        };
        // On failure the in-progress flag and channel are cleared here as well as in the send
        // method's finally. ReleaseFaxTestChannel's guard makes the second release a no-op.
        _faxTestUserAgent.ClientCallFailed += (_, err, _) =>
        {
            OnLog?.Invoke($"[網→PBX試験発信(FAX)] 失敗しました: {err}");
            _faxTestCallInProgress = false;
            ReleaseFaxTestChannel();
            NotifyCallStateChanged();
        };
        _faxTestUserAgent.OnCallHungup += _ =>
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] 通話終了");
            _faxTestCallInProgress = false;
            ReleaseFaxTestChannel();
            NotifyCallStateChanged();
        };
    }
    /// <summary>呼の状態を表示用情報に変換します。</summary>
    public IReadOnlyList<InboundCallInfo> InboundCalls
    {
        // Returns a snapshot list, so callers can iterate it while calls are added or removed.
        get { lock (_inboundLock) return _inboundCalls.Select(c => c.ToInfo()).ToList(); }
    }
    /// <summary>
    /// True when any tracked call has left the Ringing state: talking, on hold, or an answered fax.
    /// </summary>
    private bool HasInboundTalking
    {
        get { lock (_inboundLock) return _inboundCalls.Any(c => c.State != InboundCallState.Ringing); }
    }
    /// <summary>
    /// 通話中か（応答済みの呼、FAX試験発信、同時着信試験、折り返し試験のいずれかが進行中）。
    /// </summary>
    public bool IsCallActive => HasInboundTalking || _faxTestUserAgent.IsCallActive
        || _concurrentTestRunning || LoopbackSessionCount > 0;
    /// <summary>
    /// Read under the lock because loopback sessions are added and removed from SIP event threads.
    /// </summary>
    private int LoopbackSessionCount { get { lock (_loopbackLock) return _loopbackSessions.Count; } }
    /// <summary>
    /// Outbound test calls live in the same list as inbound calls, marked by Outbound.
    /// </summary>
    public bool IsVoiceTestCallInProgress { get { lock (_inboundLock) return _inboundCalls.Any(c => c.Outbound); } }
    public bool IsFaxTestCallInProgress => _faxTestCallInProgress;

    /// <summary>
    /// Lists the PBX-side numbers: the DHCP contracted number first when it is not blank, then the
    /// additional numbers in configured order. Duplicates are not removed.
    /// </summary>
    public IReadOnlyList<string> GetPbxNumbers()
    {
        var numbers = new List<string>();
        if (!string.IsNullOrWhiteSpace(_config.DhcpContractedNumber))
        {
            numbers.Add(_config.DhcpContractedNumber);
        }

        numbers.AddRange(_config.DhcpAdditionalNumbers);
        return numbers;
    }

    /// <summary>
    /// Lists the numbers the simulator itself answers: its contracted number first when not blank,
    /// then its additional numbers. Incoming INVITEs are matched against these by suffix.
    /// </summary>
    public IReadOnlyList<string> GetSimulatorNumbers()
    {
        var numbers = new List<string>();
        if (!string.IsNullOrWhiteSpace(_config.SimulatorContractedNumber))
        {
            numbers.Add(_config.SimulatorContractedNumber);
        }

        numbers.AddRange(_config.SimulatorAdditionalNumbers);
        return numbers;
    }

    /// <summary>
    /// PBXからの発信先がシミュレーター側番号か（市外局番省略を許すため末尾一致）。
    /// </summary>
    private string? MatchNetworkSideNumber(string dialedNumber)
        => MatchBySuffix(GetSimulatorNumbers(), dialedNumber);

    /// <summary>市内局番省略とみなせない短さかどうか（先頭1以外で6桁未満）。</summary>
    private static bool IsTooShortForLocalDial(string dialedNumber)
        => dialedNumber.Length > 0 && dialedNumber.Length < MinimumDigitsForLocalDial
           && dialedNumber[0] != '1';

    /// <summary>PBXからの発信先が契約者番号(自局)か（末尾一致）。</summary>
    private string? MatchPbxContractNumber(string dialedNumber)
        => MatchBySuffix(GetPbxNumbers(), dialedNumber);

    /// <summary>
    /// Returns the first configured number that ends with the dialed digits. For example, dialed
    /// 12345678 against configured 0312345678 gives 0312345678. An empty dial returns null instead
    /// of matching every number, and the first match wins when several numbers share the suffix.
    /// </summary>
    private static string? MatchBySuffix(IReadOnlyList<string> numbers, string dialedNumber)
        => string.IsNullOrEmpty(dialedNumber)
            ? null
            : numbers.FirstOrDefault(n => n.EndsWith(dialedNumber, StringComparison.Ordinal));

    /// <summary>網→PBX試験発信（フレッツ網に接続した実電話を模して）。</summary>
    public Task<bool> PlaceTestCallToPbxAsync(string calledNumber, string? callerNumber)
        => PlaceTestCallToPbxAsync(calledNumber, new OutboundCallerId(callerNumber, CallerIdPresentation.Notify));

    /// <returns>発信に成功して通話が確立したらtrue。失敗したらfalse。</returns>
    public async Task<bool> PlaceTestCallToPbxAsync(string calledNumber, OutboundCallerId caller)
    {
        // PBXがまだREGISTERしていなくても、固定アドレスを渡している環境(静的トランク相当)には
        // そのアドレスの5060へ発信を試みます。
        string targetUri;
        // Prefers the contact from the PBX's REGISTER. Otherwise it builds sip:<number>@<offered
        // address>:5060, using the contracted number as the user part when one is set, or else the
        // called number.
        if (_registrar.RegisteredContact is { } registeredContact)
        {
            targetUri = registeredContact.ToString();
        }
        else if (!string.IsNullOrWhiteSpace(_config.DhcpOfferedClientAddress))
        {
            var hostNumber = string.IsNullOrWhiteSpace(_config.DhcpContractedNumber) ? calledNumber : _config.DhcpContractedNumber;
            targetUri = $"sip:{hostNumber}@{_config.DhcpOfferedClientAddress}:5060";
            OnLog?.Invoke("[網→PBX試験発信] PBXは未REGISTERですが、固定アドレスへの発信を試みます（静的トランク想定）。");
        }
        else
        {
            OnLog?.Invoke("[網→PBX試験発信] PBXがまだREGISTERしていないため発信できません。");
            return false;
        }

        // The channel is taken before any SIP traffic. Every exit after this point reaches
        // EndInboundCall, which releases it once through ChannelHeld.
        if (!_channels.TryAcquire(1))
        {
            OnLog?.Invoke($"[網→PBX試験発信] 契約チャンネル数({_channels.Capacity}ch)を使い切っているため発信できません" +
                          $"（使用中: {_channels.InUse}ch）。");
            return false;
        }

        // A busy tone left over from an earlier rejected attempt is silenced before the new call
        // begins.
        StopBusyTone();

        var userAgent = CreateLinuxUserAgent(_sipTransport);
        // The outbound call is kept in the same list as inbound calls, so the UI, hold toggling
        // and Hangup treat it alike. Its State stays at its initial value until OnOutboundAnswered
        // changes it.
        var call = InboundCall.CreateOutbound(Interlocked.Increment(ref _inboundSequence),
            userAgent, calledNumber, caller.Anonymous ? "非通知" : caller.Number);
        // Set before the call is listed, so any path into EndInboundCall returns the channel taken
        // above.
        call.ChannelHeld = true;
        LogChannelUsage();
        // Fires on provisional responses from the PBX. RingbackStarted is what lets
        // NotifyInboundCallsChanged start the local pseudo ringback tone.
        userAgent.ClientCallRinging += (_, _) =>
        {
            call.RingbackStarted = true;
            NotifyInboundCallsChanged();
        };
        // The answer's SDP decides whether telephone-event is stripped from this call's later
        // messages, such as hold re-INVITEs.
        userAgent.ClientCallAnswered += (_, resp) =>
        {
            NoteRemoteSdp(call, resp.Header.CallId, resp.Body);
            OnOutboundAnswered(call);
        };
        // Only the response is stored. After Call returns false, IsRejectionByPbx inspects it to
        // choose between a busy tone and a no-answer message.
        userAgent.ClientCallFailed += (_, _, resp) => call.FailureResponse = resp;
        userAgent.OnCallHungup += _ =>
            EndInboundCall(call, "通話終了(相手が切断)。", false);
        // 相手(PBX側)の保留を受け取れるようにしておく（画面表示用）。
        userAgent.RemotePutOnHold += () => { call.RemoteHeld = true; OnLog?.Invoke(call.Label + " 相手(PBX側)が保留しました(sendonlyの再INVITE)。"); NotifyInboundCallsChanged(); };
        userAgent.RemoteTookOffHold += () => { call.RemoteHeld = false; OnLog?.Invoke(call.Label + " 相手(PBX側)が保留を解除しました。"); NotifyInboundCallsChanged(); };
        // The call is listed before the INVITE goes out, so ringing and answer events that arrive
        // during Call find it in the list.
        lock (_inboundLock)
        {
            _inboundCalls.Add(call);
        }
        NotifyInboundCallsChanged();

        var inviteResult = false;
        try
        {
            var domain = _config.DhcpSipDomain;
            var remoteUri = $"<sip:{calledNumber}@{domain}>";
            OnLog?.Invoke($"{call.Label} {calledNumber} 宛の着信を模擬してPBX({targetUri})へ発信します（発番号: {caller}）...");

            var (mediaSession, audioSource) = _createVoiceMedia(false);
            // Called before the INVITE, so the longer no-activity timeout is already in place
            // whether or not the session has started.
            RelaxRtpInactivityTimeout(mediaSession);
            call.TalkMedia = mediaSession;
            call.AudioSource = audioSource;

            // Anonymous callers get an anonymous From and Privacy: id. Otherwise the From carries
            // the number and P-Asserted-Identity lists it as both sip: and tel: URIs.
            var (fromUri, identityHeaders) = BuildCallerIdentity(caller, domain);
            var descriptor = new SIPCallDescriptor(targetUri, (string?)null)
            {
                To = remoteUri,
                From = fromUri,
                CustomHeaders = BuildOutboundSessionTimerHeaders([$"P-Called-Party-ID: {remoteUri}", .. identityHeaders]),
            };

            // Completes when the PBX answers or the attempt fails. A true result means the call is
            // established, and from then on its end is driven by OnCallHungup or EndInboundCall.
            inviteResult = await userAgent.Call(descriptor, mediaSession);
            if (!inviteResult)
            {
                // A final response of 400 or above, other than 487, counts as a PBX rejection and
                // starts the local busy tone. Anything else is reported as no answer.
                if (IsRejectionByPbx(call.FailureResponse))
                {
                    StartBusyTone(call.FailureResponse!);
                }
                else
                {
                    OnLog?.Invoke(call.Label + " PBXが応答しませんでした。");
                }
            }

            return inviteResult;
        }
        finally
        {
            // Runs whether Call returned false or threw. The attempt is removed, its media closed
            // and its channel freed without sending BYE or CANCEL, because the dialog never
            // formed.
            if (!inviteResult)
            {
                EndInboundCall(call, null, false);
            }
        }
    }

    /// <summary>
    /// Runs on the answering agent's event thread and moves the call out of Ringing. That change
    /// also stops the local pseudo ringback on the next notification.
    /// </summary>
    private void OnOutboundAnswered(InboundCall call)
    {
        OnLog?.Invoke(call.Label + " PBXが応答しました。通話を開始します。");

        // 呼び出し中に保留を予約していた場合は、応答後すぐに保留に入れる。
        if (call.HoldPending)
        {
            // State becomes OnHold at once, so the UI never shows Talking. The hold re-INVITE and
            // hold tone follow 300 ms later on a background task.
            call.HoldPending = false;
            call.State = InboundCallState.OnHold;
            NotifyInboundCallsChanged();
            _ = Task.Run(async () =>
            {
                await Task.Delay(300);
                try
                {
                    // The call may have been hung up during the 300 ms wait. Closed is then
                    // nonzero and nothing is sent.
                    if (call.Closed != 0)
                    {
                        return;
                    }

                    if (call.AudioSource is not null)
                    {
                        await call.AudioSource.PutOnHoldAsync();
                    }

                    if (call.Agent.IsCallActive)
                    {
                        LinuxSipSessionTimers.WithAgent(call.Agent, static agent => agent.PutOnHold());
                        OnLog?.Invoke(call.Label + " 予約していた保留に入れました(a=sendonlyの再INVITE、保留音)。");
                    }
                }
                catch (Exception ex)
                {
                    OnLog?.Invoke($"{call.Label} 予約していた保留に入れられませんでした: {ex.GetType().Name}: {ex.Message}");
                }
            });
            return;
        }

        // Normal path: no reserved hold, so the call simply becomes Talking.
        call.State = InboundCallState.Talking;
        NotifyInboundCallsChanged();
    }

    /// <summary>網→PBXのFAX試験発信。フレッツ網に接続したFAX機を模します。</summary>
    public Task<bool> PlaceTestFaxCallToPbxAsync(string calledNumber, string? callerNumber, string tiffPath, int pageCount = 1)
        => PlaceTestFaxCallToPbxAsync(calledNumber, new OutboundCallerId(callerNumber, CallerIdPresentation.Notify), tiffPath, pageCount);

    /// <summary>
    /// Returns true once the call has connected, whatever the fax result, and false when setup
    /// fails. The fax outcome itself is reported only through OnLog.
    /// </summary>
    public async Task<bool> PlaceTestFaxCallToPbxAsync(string calledNumber, OutboundCallerId caller,
        string tiffPath, int pageCount = 1)
    {
        // Accepts 1 to 50 pages. Anything else throws before any channel or SIP state is touched.
        if (pageCount is < 1 or > 50)
        {
            throw new ArgumentOutOfRangeException(nameof(pageCount));
        }

        string destination;
        if (_registrar.RegisteredContact is { } registeredContact)
        {
            destination = registeredContact.ToString();
        }
        else if (!string.IsNullOrWhiteSpace(_config.DhcpOfferedClientAddress))
        {
            var hostNumber = string.IsNullOrWhiteSpace(_config.DhcpContractedNumber) ? calledNumber : _config.DhcpContractedNumber;
            destination = $"sip:{hostNumber}@{_config.DhcpOfferedClientAddress}:5060";
            OnLog?.Invoke("[網→PBX試験発信(FAX)] PBXは未REGISTERですが、固定アドレスへの発信を試みます（静的トランク想定）。");
        }
        else
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] PBXがまだREGISTERしていないため発信できません。");
            return false;
        }

        // Checked after the destination is chosen but before the file check and channel
        // acquisition, so a refused attempt leaves no state behind.
        if (IsFaxTestCallInProgress)
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] 既に発信中/通話中です。先に「切断」で終了してください。");
            return false;
        }

        if (!File.Exists(tiffPath))
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] 送信原稿が見つかりません。原稿を選び直してください。");
            return false;
        }

        // The channel comes from the same pool as voice calls and is tracked by
        // _faxTestChannelHeld, not by an InboundCall record.
        if (!_channels.TryAcquire(1))
        {
            OnLog?.Invoke($"[網→PBX試験発信(FAX)] 契約チャンネル数({_channels.Capacity}ch)を使い切っているため発信できません" +
                          $"（使用中: {_channels.InUse}ch）。");
            return false;
        }

        // The flag is set before the bridge is created. That keeps IsFaxTestCallInProgress true
        // for the whole attempt, and the finally block clears it.
        _faxTestCallInProgress = true;
        _faxTestChannelHeld = true;
        LogChannelUsage();

        var domain = _config.DhcpSipDomain;
        var remoteUri = $"<sip:{calledNumber}@{domain}>";
        OnLog?.Invoke($"[網→PBX試験発信(FAX)] {calledNumber} 宛のFAX着信を模擬してPBX({destination})へ発信します...");

        T30AudioBridge bridge;
        try
        {
            // An empty caller number becomes null for the bridge. The receive path does the same
            // with the simulator's contracted number.
            bridge = _createFaxBridge(tiffPath, string.IsNullOrEmpty(caller.Number) ? null! : caller.Number);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[網→PBX試験発信(FAX)] FAXエンジンの初期化に失敗しました: {ex.Message}");
            _faxTestCallInProgress = false;
            ReleaseFaxTestChannel();
            NotifyCallStateChanged();
            return false;
        }
        bridge.OnDiagnostic += msg => OnLog?.Invoke("[網→PBX試験発信(FAX)] " + msg);
        // Completed by the bridge's completion event with success, completion code, pages sent and
        // bit rate. TrySetResult ignores any repeat.
        var completed = new TaskCompletionSource<(bool Success, int CompletionCode, int PagesTransmitted, int BitRate)>();
        bridge.OnFaxCompleted += (success, code, pages, bitRate) => completed.TrySetResult((success, code, pages, bitRate));

        // Ringback is started on each provisional response. The handler is attached for this
        // attempt only and removed in the finally block.
        SIPCallResponseDelegate onRinging = (_, _) => _ = bridge.StartRingbackAsync();
        _faxTestUserAgent.ClientCallRinging += onRinging;
        var mediaSession = CreateFaxMediaSession(bridge, RtpBindAddress(_config));
        var (fromUri, idHeaders) = BuildCallerIdentity(caller, domain);
        var descriptor = new SIPCallDescriptor(destination, (string?)null)
        {
            To = remoteUri,
            From = fromUri,
            CustomHeaders = BuildOutboundSessionTimerHeaders([$"P-Called-Party-ID: {remoteUri}", .. idHeaders]),
        };

        try
        {
            // Gives up ringing after 30 seconds. Ringback from the bridge is
            // stopped whether or not the PBX answered.
            var answered = await _faxTestUserAgent.Call(descriptor, mediaSession, 30);
            bridge.StopRingback();
            if (!answered)
            {
                OnLog?.Invoke("[網→PBX試験発信(FAX)] PBXが応答しませんでした。");
                return false;
            }

            OnLog?.Invoke("[網→PBX試験発信(FAX)] 通話を確立しました。FAX送信中...");
            var hungupByPeer = new TaskCompletionSource();
            Action<SIPDialogue> onHungup = _ => hungupByPeer.TrySetResult();
            _faxTestUserAgent.OnCallHungup += onHungup;
            try
            {
                // The time limit scales with pages: three minutes each, so 5 pages allow 15
                // minutes.
                var timeout = Task.Delay(TimeSpan.FromMinutes(3 * pageCount));
                // The wait ends on whichever comes first: the fax result, the time limit, the PBX
                // hanging up, or StopAllCalls completing _linuxStopping.
                var finished = await Task.WhenAny(completed.Task, timeout, hungupByPeer.Task, _linuxStopping.Task);
                if (finished == completed.Task)
                {
                    var result = completed.Task.Result;
                    OnLog?.Invoke(result.Success
                        ? $"[網→PBX試験発信(FAX)] 送信完了。{result.PagesTransmitted}ページ送信（{result.BitRate}bps）。"
                        : $"[網→PBX試験発信(FAX)] 送信失敗(completion_code={result.CompletionCode})。");
                }
                else if (finished == _linuxStopping.Task)
                {
                    OnLog?.Invoke("[網→PBX試験発信(FAX)] 終了操作により送信を中断しました。");
                }
                else if (finished == hungupByPeer.Task)
                {
                    OnLog?.Invoke("[網→PBX試験発信(FAX)] 送信中に相手が切断しました。FAX送信を中断します。");
                }
                else
                {
                    OnLog?.Invoke("[網→PBX試験発信(FAX)] タイムアウトしました。");
                }
            }
            finally
            {
                _faxTestUserAgent.OnCallHungup -= onHungup;
            }

            // Only an active dialog gets a BYE. If the PBX already hung up, IsCallActive is false
            // and nothing more is sent.
            if (_faxTestUserAgent.IsCallActive)
            {
                LinuxSipSessionTimers.WithAgent(_faxTestUserAgent, static agent => agent.Hangup());
            }

            return true;
        }
        finally
        {
            // Runs on every exit, including exceptions from Call. It unhooks the ringing handler,
            // disposes the bridge, clears the busy flag and frees the channel through the guarded
            // release.
            _faxTestUserAgent.ClientCallRinging -= onRinging;
            bridge.Dispose();
            _faxTestCallInProgress = false;
            ReleaseFaxTestChannel();
            NotifyCallStateChanged();
        }
    }

    public Task RunConcurrentCallCapacityTestAsync(string calledNumber, string? callerNumber,
        TimeSpan holdAfterBusyDuration, CancellationToken cancellationToken)
        => RunConcurrentCallCapacityTestAsync(calledNumber, new OutboundCallerId(callerNumber, CallerIdPresentation.Notify),
            holdAfterBusyDuration, cancellationToken);

    /// <summary>
    /// Dials the same number about once a second, up to 50 legs, until the PBX answers a leg with
    /// 486, the contracted channels run out, or the token is cancelled. It then counts the legs
    /// that were ringing or answered and can hold them for a while before tearing all of them down.
    /// </summary>
    public async Task RunConcurrentCallCapacityTestAsync(string calledNumber, OutboundCallerId caller,
        TimeSpan holdAfterBusyDuration, CancellationToken cancellationToken)
    {
        // Refuses to start while any call or test is active, so the count measures only this
        // test's legs. Unlike the single test calls, it also requires a registered contact and
        // never falls back to a fixed address.
        if (IsCallActive)
        {
            OnLog?.Invoke("[同時着信試験] 既に別の通話/試験が進行中のため開始できません。");
            return;
        }

        var registeredContact = _registrar.RegisteredContact;
        if (registeredContact is null)
        {
            OnLog?.Invoke("[同時着信試験] PBXがまだREGISTERしていないため発信できません。");
            return;
        }

        // Keeps IsCallActive true for the whole test. The finally block clears it after every leg
        // has been torn down.
        _concurrentTestRunning = true;
        var legs = new List<ConcurrentCallLeg>();
        var busyDetected = false;
        var acquired = 0;
        OnConcurrentTestResult?.Invoke(null);
        OnLog?.Invoke($"[同時着信試験] {calledNumber} 宛へ約1秒間隔で発信を開始します(最大50本)。");
        var targetUri = registeredContact.ToString();
        var domain = _config.DhcpSipDomain;
        var remoteUri = $"<sip:{calledNumber}@{domain}>";

        try
        {
            // Each pass takes one channel and starts one leg. busyDetected is set from the leg's
            // failure handler, so a 486 stops further dialling at the next loop check.
            while (!busyDetected && legs.Count < 50 && !cancellationToken.IsCancellationRequested)
            {
                if (!_channels.TryAcquire(1))
                {
                    OnLog?.Invoke($"[同時着信試験] 契約チャンネル数({_channels.Capacity}ch)の上限に達したため発信を停止します" +
                                  "（この本数はPBX側の上限ではなく、設定した契約チャンネル数による制限です）。");
                    break;
                }

                // Counts channels actually taken. The finally block returns exactly this many,
                // whatever state each leg reached.
                acquired++;
                var agent = CreateLinuxUserAgent(_sipTransport);
                var media = CreateConcurrentTestMediaSession(RtpBindAddress(_config));
                var leg = new ConcurrentCallLeg { Agent = agent, Media = media };
                var legNumber = legs.Count + 1;
                legs.Add(leg);

                // Only a leg still in Calling moves to Ringing. A late provisional response cannot
                // move an answered or failed leg back.
                agent.ClientCallRinging += (_, _) =>
                {
                    if (leg.State == ConcurrentCallLegState.Calling)
                    {
                        leg.State = ConcurrentCallLegState.Ringing;
                        OnLog?.Invoke($"[同時着信試験] {legNumber}本目: 呼び出し中(RBT)。");
                    }
                };
                agent.ClientCallAnswered += (_, _) =>
                {
                    leg.State = ConcurrentCallLegState.Answered;
                    OnLog?.Invoke($"[同時着信試験] {legNumber}本目: 応答(通話中)。");
                };
                // Only 486 Busy Here counts as busy. Any other failure, or a missing response,
                // marks the leg Failed and does not stop the test.
                agent.ClientCallFailed += (_, err, resp) =>
                {
                    if (resp is not null && resp.Status == SIPResponseStatusCodesEnum.BusyHere)
                    {
                        leg.State = ConcurrentCallLegState.Busy;
                        if (!busyDetected)
                        {
                            busyDetected = true;
                            OnLog?.Invoke($"[同時着信試験] {legNumber}本目: 話中(BT)を検出しました。新規発信を停止します。");
                        }
                    }
                    else
                    {
                        leg.State = ConcurrentCallLegState.Failed;
                        OnLog?.Invoke($"[同時着信試験] {legNumber}本目: 失敗({err})。");
                    }
                };

                var (fromUri, identityHeaders) = BuildCallerIdentity(caller, domain);
                var descriptor = new SIPCallDescriptor(targetUri, (string?)null)
                {
                    To = remoteUri,
                    From = fromUri,
                    CustomHeaders = BuildOutboundSessionTimerHeaders([$"P-Called-Party-ID: {remoteUri}", .. identityHeaders]),
                };
                // Started without awaiting, so the next leg is dialled one second later even while
                // earlier legs are still ringing.
                _ = PlaceConcurrentTestLegAsync(agent, descriptor, media, legNumber);

                try
                {
                    // Cancellation during the one-second gap ends dialling at once and goes on to
                    // the tally.
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // The tally is a snapshot taken when dialling stops. A leg still in Calling at that
            // moment is counted in legs.Count but not as accepted.
            var ringing = legs.Count(l => l.State == ConcurrentCallLegState.Ringing);
            var answered = legs.Count(l => l.State == ConcurrentCallLegState.Answered);
            var accepted = ringing + answered;
            OnLog?.Invoke($"[同時着信試験] 発信数: {legs.Count}本、うち受理(RBT+通話中): {accepted}本 " +
                          $"(RBT: {ringing}本、通話中: {answered}本)。");
            OnConcurrentTestResult?.Invoke(accepted);

            // Keeps all legs up for the requested time. Cancelling only shortens the hold, and the
            // legs are still torn down in the finally block.
            if (holdAfterBusyDuration > TimeSpan.Zero)
            {
                OnLog?.Invoke($"[同時着信試験] {holdAfterBusyDuration.TotalSeconds:0}秒間、現在の状態を保持します。");
                try
                {
                    await Task.Delay(holdAfterBusyDuration, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
        finally
        {
            OnLog?.Invoke("[同時着信試験] 全レグを切断します。");
            // Each leg gets a BYE if answered or a CANCEL if still ringing. Errors are swallowed
            // so every leg is reached, and its media is always closed.
            foreach (var leg in legs)
            {
                try
                {
                    try
                    {
                        if (leg.Agent.IsCallActive)
                        {
                            LinuxSipSessionTimers.WithAgent(leg.Agent, static agent => agent.Hangup());
                        }
                        else if (leg.Agent.IsCalling || leg.Agent.IsRinging)
                        {
                            leg.Agent.Cancel();
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    leg.Media.Close("concurrent-test-ended");
                }
            }

            // Releases all channels from this test in one call, only after every leg has been
            // asked to end.
            _channels.Release(acquired);
            LogChannelUsage();
            _concurrentTestRunning = false;
            OnLog?.Invoke("[同時着信試験] 終了しました。");
        }
    }

    /// <summary>
    /// Runs one leg's INVITE with a 120-second ring timeout. Exceptions are logged per leg, so a
    /// failing leg never reaches the dialling loop.
    /// </summary>
    private async Task PlaceConcurrentTestLegAsync(SIPUserAgent agent, SIPCallDescriptor callDescriptor,
        VoIPMediaSession media, int legNumber)
    {
        try
        {
            await agent.Call(callDescriptor, media, 120);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[同時着信試験] {legNumber}本目の発信中にエラーが発生しました: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// A leg's media sends a generated sine wave, so the PBX receives audio once answered, without
    /// needing a sound device.
    /// </summary>
    private static VoIPMediaSession CreateConcurrentTestMediaSession(IPAddress? bindAddress)
    {
        var audioSource = new AudioExtrasSource(new AudioEncoder(false, false),
            new AudioSourceOptions { AudioSource = AudioSourcesEnum.SineWave });
        var endPoints = new MediaEndPoints { AudioSource = audioSource };
        return new LinuxVoIPMediaSession(new VoIPMediaSessionConfig { MediaEndPoint = endPoints, BindAddress = bindAddress });
    }

    internal static IPAddress? RtpBindAddress(SimulatorConfig config)
    {
        if (!IPAddress.TryParse(config.ListenAddress, out var address)
            || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            return null;
        }

        return address;
    }

    /// <summary>
    /// Returns the user part of a tel:, sip: or sips: Request-URI, stopping at '@' or ';'. For
    /// example, sip:0312345678@host;user=phone gives 0312345678. With no match it falls back to the
    /// URI's User, and (不明) stands in for a missing URI.
    /// </summary>
    private static string ExtractDialedNumber(SIPURI? uri)
    {
        if (uri is null)
        {
            return "(不明)";
        }

        var match = Regex.Match(uri.ToString(), @"^(?:tel|sips?):([^@;]+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : uri.User ?? "(不明)";
    }

    /// <summary>
    /// Prefers the identity header over the From URI. The number ends at '@', ';', '&gt;' or
    /// whitespace, so &lt;sip:0311112222@d&gt; gives 0311112222. With no match the whole From text
    /// is returned.
    /// </summary>
    private static string ExtractCallerNumber(string fromUri, string? callerIdHeader)
    {
        var match = Regex.Match(callerIdHeader ?? fromUri, @"(?:tel|sips?):([^@;>\s]+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : fromUri;
    }

    // --- 着信対応 ---

    private async void OnIncomingCall(SIPUserAgent userAgent, SIPRequest inviteRequest)
    {
        // The scenario is read once, so a change in the middle of this call does not switch its
        // handling partway.
        var scenario = _scenarioState.Current;
        OnLog?.Invoke($"[着信] {inviteRequest.Header.From?.FromURI} から着信（シナリオ: {scenario}）");

        // DialedNumber.Parse removes any leading special prefix. All matching below uses the
        // number without it, while the display keeps the prefix.
        var dialed = DialedNumber.Parse(ExtractDialedNumber(inviteRequest.URI));
        var dialedNumber = dialed.Number;
        if (dialed.HasPrefix)
        {
            OnLog?.Invoke($"[着信] 発信番号の先頭に {dialed.PrefixDescription} が付いています。網と同様に取り除き、{dialedNumber} 宛として扱います。");
        }

        var fromUri = inviteRequest.Header.From?.FromURI?.ToString() ?? "(不明)";
        // P-Preferred-Identity wins over P-Asserted-Identity. The matching header line, including
        // its name, is used for display and for number extraction.
        var callerIdHeader =
            inviteRequest.Header.UnknownHeaders.FirstOrDefault(h => h.StartsWith("P-Preferred-Identity", StringComparison.OrdinalIgnoreCase))
            ?? inviteRequest.Header.UnknownHeaders.FirstOrDefault(h => h.StartsWith("P-Asserted-Identity", StringComparison.OrdinalIgnoreCase));
        var detail = "From: " + fromUri
                     + (callerIdHeader != null ? " / " + callerIdHeader.Trim() : "")
                     + (dialed.HasPrefix ? " / 特番 " + dialed.PrefixDescription : "");
        // A withheld-caller prefix forces 非通知 here even when a number is present in From.
        var callerNumber = dialed.CallerId == CallerIdRequest.Withhold ? "非通知" : ExtractCallerNumber(fromUri, callerIdHeader);
        var dialedDisplay = dialed.HasPrefix ? dialedNumber + "（" + dialed.Prefix + "付き）" : dialedNumber;
        OnIncomingCallInfo?.Invoke(dialedDisplay, callerNumber, detail);

        // Checked first, so a short dial is never matched by suffix against the contracted or
        // simulator numbers. A five-digit 12345 gets 486, while 117 starts with '1' and passes.
        if (IsTooShortForLocalDial(dialedNumber))
        {
            OnLog?.Invoke("[着信] " + dialedNumber + " は市内局番省略とみなすには短すぎるため話中(BT)を返します。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy Here (dial too short)");
            return;
        }

        // PBX-side numbers are tried before simulator numbers. A number in both lists is therefore
        // treated as a loopback call.
        var selfNumber = MatchPbxContractNumber(dialedNumber);
        if (selfNumber != null)
        {
            if (selfNumber != dialedNumber)
            {
                OnLog?.Invoke($"[折り返し試験] {dialedNumber}（市外局番省略）を{selfNumber}とみなします。");
            }

            await HandleSelfDialLoopbackAsync(inviteRequest, selfNumber, fromUri, callerIdHeader, dialed.CallerId);
            return;
        }

        // Only numbers in the simulator's own list are answered. Anything else gets 486 without
        // touching the channel pool.
        var simulatorNumber = MatchNetworkSideNumber(dialedNumber);
        if (simulatorNumber == null)
        {
            OnLog?.Invoke("[着信] " + dialedNumber + " はSimulator側に登録されていない番号のため話中(BT)を返します。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy Here (unregistered number)");
            return;
        }

        if (simulatorNumber != dialedNumber)
        {
            OnLog?.Invoke($"[着信] {dialedNumber}（市外局番省略）を{simulatorNumber}とみなします。");
        }

        // A fault scenario overrides the fax number. InviteNoAnswer and InviteBusy apply even to
        // the fax receive number.
        var inviteFailureScenario = scenario is FaultScenario.InviteNoAnswer or FaultScenario.InviteBusy;
        if (IsFaxReceiveNumber(simulatorNumber) && !inviteFailureScenario)
        {
            await AnswerAsFaxReceiverAsync(inviteRequest, callerNumber, simulatorNumber);
            return;
        }

        // Neither fault path takes a channel or creates an InboundCall. The call is never listed
        // and ends only when the PBX cancels or times out.
        if (inviteFailureScenario)
        {
            var serverUserAgent = _userAgent.AcceptCall(inviteRequest);
            if (scenario == FaultScenario.InviteNoAnswer)
            {
                // Sends 180 without SDP and never a final response, so the PBX sees an endless
                // ring.
                await SendRingingAsync(serverUserAgent, null);
                OnLog?.Invoke("[着信] InviteNoAnswerシナリオのため、呼び出し中のまま応答しません。");
            }
            else
            {
                OnLog?.Invoke("[着信] 486 Busy Hereを返します（InviteBusyシナリオ）。");
                serverUserAgent.Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy Here (simulated)");
            }

            return;
        }

        // Manual-answer calls take their channel here, while ringing. Returning the channel is
        // left to EndInboundCall through ChannelHeld.
        if (!_channels.TryAcquire(1))
        {
            OnLog?.Invoke($"[着信] 契約チャンネル数({_channels.Capacity}ch)を使い切っているため話中(BT)を返します" +
                          $"（使用中: {_channels.InUse}ch）。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, null);
            return;
        }

        // A fresh agent per call keeps each call's dialog separate from _userAgent, which keeps
        // taking new INVITEs.
        var agent = CreateLinuxUserAgent(_sipTransport);
        var call = new InboundCall(Interlocked.Increment(ref _inboundSequence), agent, agent.AcceptCall(inviteRequest),
            inviteRequest, scenario, callerNumber, dialedNumber) { ChannelHeld = true };
        // Recorded before the 180 goes out, so the ringing SDP is already stripped of
        // telephone-event if the PBX did not offer it.
        NoteRemoteSdp(call, inviteRequest.Header.CallId, inviteRequest.Body);
        LogChannelUsage();
        try
        {
            // A failure while setting up ringing is answered with 500, and the call is removed,
            // freeing its channel.
            await StartRingingForManualAnswerAsync(call);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{call.Label} 呼び出し処理に失敗したため、発信元へ500を返します: {ex.GetType().Name}: {ex.Message}");
            TryReject(call.ServerAgent, SIPResponseStatusCodesEnum.InternalServerError);
            EndInboundCall(call, null, false);
        }
    }

    /// <summary>
    /// Builds the 180 by hand. This allows an SDP body for early media, which the server agent's
    /// own progress call in this code does not carry.
    /// </summary>
    private Task SendRingingAsync(SIPServerUserAgent serverUserAgent, string? sdpBody)
    {
        var response = SIPResponse.GetResponse(serverUserAgent.CallRequest, SIPResponseStatusCodesEnum.Ringing, null);
        // Uses the server transaction's local tag, so the later 200 from Answer carries the same
        // To tag and continues the same early dialog.
        response.Header.To.ToTag = serverUserAgent.ClientTransaction.LocalTag;
        // With no SDP the 180 is plain ringing. With SDP it announces the early-media stream.
        if (!string.IsNullOrEmpty(sdpBody))
        {
            response.Header.ContentType = "application/sdp";
            response.Body = sdpBody;
        }

        return _sipTransport.SendResponseAsync(response, false);
    }

    /// <summary>
    /// Answers the PBX's offer with a ringback-tone media session, sends that answer in the 180,
    /// and lists the call as Ringing until the operator presses Answer.
    /// </summary>
    private async Task StartRingingForManualAnswerAsync(InboundCall call)
    {
        // The bind port is not fixed here. The port the library picks is stored in EarlyMediaPort,
        // so the talk session can try to reuse it.
        var earlyMedia = CreateEarlyMediaSession(RtpBindAddress(_config));
        SDP answerSdp;
        try
        {
            // The offer comes from the INVITE body. CreateAnswer then gives the SDP carried in the
            // 180.
            earlyMedia.SetRemoteDescription(SdpType.offer, SDP.ParseSDPDescription(call.Invite.Body));
            answerSdp = earlyMedia.CreateAnswer(null);
        }
        catch
        {
            // An offer that is missing or cannot be answered frees the early session's port
            // before the caller answers 500.
            earlyMedia.Close("invalid-offer");
            throw;
        }
        // The PBX may cancel while the early session is being built. The session is closed and the
        // call ended before any handler is attached.
        if (call.ServerAgent.IsCancelled)
        {
            earlyMedia.Close("cancelled-before-ringing");
            EndInboundCall(call, "応答前に発信元が呼を取り消しました。", false);
            return;
        }

        call.EarlyMedia = earlyMedia;
        call.EarlyMediaPort = AudioPort(answerSdp);
        // A CANCEL only ends the call while it is still Ringing. After answering, the hangup
        // handler covers the end of the call.
        call.Agent.ServerCallCancelled += (_, _) =>
        {
            if (call.State == InboundCallState.Ringing)
            {
                EndInboundCall(call, "応答前に発信元が呼を取り消しました。", false);
            }
        };
        call.Agent.OnCallHungup += _ => EndInboundCall(call, "通話終了(相手が切断)。", false);
        call.Agent.RemotePutOnHold += () => { call.RemoteHeld = true; OnLog?.Invoke(call.Label + " 相手(PBX側)が保留しました(sendonlyの再INVITE)。"); NotifyInboundCallsChanged(); };
        call.Agent.RemoteTookOffHold += () => { call.RemoteHeld = false; OnLog?.Invoke(call.Label + " 相手(PBX側)が保留を解除しました。"); NotifyInboundCallsChanged(); };
        // The call is listed before the early media starts and the 180 is sent, so an Answer press
        // cannot arrive before the call can be found.
        lock (_inboundLock)
        {
            _inboundCalls.Add(call);
        }

        NotifyInboundCallsChanged();
        // Media starts before the 180 goes out, so ringback RTP is already flowing when the PBX
        // learns the port.
        await earlyMedia.Start();
        await SendRingingAsync(call.ServerAgent, answerSdp.ToString());
        OnLog?.Invoke(call.Label + " 早期メディア(本物のRBT相当)をRTPで送信しながら呼び出し中です。「応答」ボタンで応答してください。");
    }

    private InboundCall? FindInboundCall(int id)
    {
        lock (_inboundLock) return _inboundCalls.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// Returns the label of another call that is currently Talking. Answer and resume use it to
    /// keep only one call talking at a time.
    /// </summary>
    private string? FindOtherTalkingLabel(int exceptId)
    {
        lock (_inboundLock)
        {
            return _inboundCalls.FirstOrDefault(c => c.Id != exceptId && c.State == InboundCallState.Talking)?.Label;
        }
    }

    /// <summary>
    /// Called after every state change. It publishes a snapshot, keeps the local ringtone and the
    /// local pseudo ringback in step with the list, then raises the ringing and call-state events.
    /// </summary>
    private void NotifyInboundCallsChanged()
    {
        var calls = InboundCalls;
        OnInboundCallsChanged?.Invoke(calls);
        // Counts every listed call in Ringing, outbound test calls included.
        var anyRinging = calls.Any(c => c.State == InboundCallState.Ringing);
        lock (_ringtoneLock)
        {
            if (anyRinging)
            {
                // A tone already playing is left running, so repeated notifications do not restart
                // its loop.
                if (_ringtonePlayer is null)
                {
                    StartLocalRingtone();
                }
            }
            else
            {
                StopLocalRingtone();
            }
        }

        bool outboundRinging;
        lock (_inboundLock)
        {
            // The pseudo ringback needs an outbound call that is still ringing, has had a
            // provisional response from the PBX, and has no pending hold.
            outboundRinging = _inboundCalls.Any(c => c.Outbound && c.State == InboundCallState.Ringing
                                                  && c.RingbackStarted && !c.HoldPending);
        }

        lock (_ringtoneLock)
        {
            if (outboundRinging)
            {
                if (_outboundTestRingbackPlayer is null)
                {
                    StartOutboundTestRingback();
                }
            }
            else
            {
                StopOutboundTestRingback();
            }
        }

        // Raised after both tone updates, with the same ringing flag used for the ringtone.
        OnIncomingRingingStateChanged?.Invoke(anyRinging);
        NotifyCallStateChanged();
    }

    /// <summary>
    /// Answers the first incoming Ringing call in list order, which is usually the oldest. Outbound
    /// test calls are skipped. With none ringing it completes at once.
    /// </summary>
    public Task AnswerPendingIncomingCallAsync()
    {
        InboundCall? pending;
        lock (_inboundLock)
        {
            pending = _inboundCalls.FirstOrDefault(c => c.State == InboundCallState.Ringing && !c.Outbound);
        }

        return pending is not null ? AnswerInboundCallAsync(pending.Id) : Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the ringback early media with a two-way voice session, preferring the same RTP
    /// port, and sends 200 OK. Scenario effects follow: one-way audio, or a timed drop after the
    /// answer.
    /// </summary>
    public async Task AnswerInboundCallAsync(int id)
    {
        var call = FindInboundCall(id);
        if (call is null)
        {
            OnLog?.Invoke($"[着信] #{id} は既に終了しています。");
            return;
        }

        if (call.Outbound)
        {
            OnLog?.Invoke(call.Label + " こちらから掛けている呼なので応答の操作はありません。");
            return;
        }

        if (call.State != InboundCallState.Ringing)
        {
            OnLog?.Invoke(call.Label + " 呼び出し中ではないため応答できません。");
            return;
        }

        // Only one call may be Talking. Another talking call must be put on hold first, and this
        // call stays Ringing.
        var otherTalking = FindOtherTalkingLabel(id);
        if (otherTalking != null)
        {
            OnLog?.Invoke(call.Label + " 通話中の" + otherTalking + "を先に［保留］してから応答してください。");
            return;
        }

        // Set once by Interlocked.Exchange and never reset, so a double click sends only one
        // answer.
        if (Interlocked.Exchange(ref call.Answering, 1) != 0)
        {
            return;
        }

        // The early session is closed first, so its port is free for the voice session to bind.
        var earlyMediaPort = call.EarlyMediaPort;
        call.EarlyMedia?.Close("answered");
        call.EarlyMedia = null;
        // The PBX may cancel between the answer click and this point. The call then ends without a
        // reply, because the CANCEL was already answered.
        if (call.ServerAgent.IsCancelled)
        {
            OnLog?.Invoke(call.Label + " 応答しようとしましたが、既に発信元が呼を取り消していました。");
            EndInboundCall(call, null, false);
            return;
        }

        try
        {
            // Tries the port announced in the 180 first. If binding fails, any free port is used,
            // and a device that treats the 180 SDP as final may then hear one-way audio.
            var mediaSession = CreateWithPortFallback(port =>
            {
                var (session, audioSource) = CreateVoiceMediaSession(call.Scenario == FaultScenario.CallOneWayAudio,
                    RtpBindAddress(_config), port, message => OnLog?.Invoke(call.Label + " " + message));
                RelaxRtpInactivityTimeout(session);
                call.AudioSource = audioSource;
                return session;
            }, earlyMediaPort, call.Label);
            // Checked again after creating the media, since binding can take long enough for a
            // CANCEL to arrive.
            if (IsCancelledBeforeAnswer(call.ServerAgent, mediaSession))
            {
                EndInboundCall(call, null, false);
                return;
            }

            call.TalkMedia = mediaSession;
            // Echoes the PBX's Session-Expires if present, or proposes 300 s with the server as
            // refresher.
            if (!await call.Agent.Answer(call.ServerAgent, mediaSession, BuildSessionTimerAnswerHeaders(call.Invite)))
            {
                throw new InvalidOperationException("応答(200 OK)を送信できませんでした。");
            }
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{call.Label} 応答処理に失敗したため、発信元へ500を返します: {ex.GetType().Name}: {ex.Message}");
            TryReject(call.ServerAgent, SIPResponseStatusCodesEnum.InternalServerError);
            EndInboundCall(call, null, false);
            // After sending 500 and cleaning up, the exception is rethrown. Callers of this method
            // still see the failure.
            throw;
        }

        call.State = InboundCallState.Talking;
        OnLog?.Invoke(call.Scenario == FaultScenario.CallOneWayAudio
            ? call.Label + " 応答しました。こちらからは音声を送信しません（CallOneWayAudio）。"
            : call.Label + " 応答しました。");
        NotifyInboundCallsChanged();

        // The drop delay is read from config at answer time. EndInboundCall cancels the timer
        // through DropCts, so a call already ended is not hung up again.
        if (call.Scenario == FaultScenario.CallDropAfterAnswer)
        {
            var seconds = _config.CallDropAfterAnswerSeconds;
            OnLog?.Invoke($"{call.Label} {seconds}秒後に切断します（CallDropAfterAnswer）。");
            var cts = new CancellationTokenSource();
            call.DropCts = cts;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(seconds), cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Sends the BYE only if the call is still open and the dialog active when the
                // delay ends.
                if (call.Closed == 0 && call.Agent.IsCallActive)
                {
                    OnLog?.Invoke(call.Label + " CallDropAfterAnswerシナリオにより切断しました。");
                    EndInboundCall(call, null, true);
                }
            });
        }
    }

    /// <summary>
    /// Toggles between talking and on hold for a call. For an outbound call that is still ringing,
    /// it instead sets or clears a hold to apply once the PBX answers.
    /// </summary>
    public async Task ToggleHoldInboundCallAsync(int id)
    {
        var call = FindInboundCall(id);
        if (call is null)
        {
            OnLog?.Invoke($"[着信] #{id} は既に終了しています。");
            return;
        }

        if (call.IsFax)
        {
            OnLog?.Invoke(call.Label + " FAX受信中は保留できません(中断するなら［切断］)。");
            return;
        }

        switch (call.State)
        {
            // A reserved hold is only a flag. OnOutboundAnswered acts on it after the answer, and
            // it also keeps the local pseudo ringback silent.
            case InboundCallState.Ringing when call.Outbound:
                call.HoldPending = !call.HoldPending;
                OnLog?.Invoke(call.HoldPending
                    ? call.Label + " 呼び出し中なので、相手が応答したらすぐ保留に入れます(予約)。"
                    : call.Label + " 保留の予約を取り消しました。");
                break;
            // The hold tone is started before the sendonly re-INVITE, so the PBX hears hold music
            // as soon as the hold takes effect.
            case InboundCallState.Talking:
                if (call.AudioSource is not null)
                {
                    await call.AudioSource.PutOnHoldAsync();
                }

                LinuxSipSessionTimers.WithAgent(call.Agent, static agent => agent.PutOnHold());
                call.State = InboundCallState.OnHold;
                OnLog?.Invoke(call.Label + " 保留しました(a=sendonlyの再INVITEを送り、相手へ保留音を送ります)。");
                break;
            // Resuming also obeys the one-talking-call rule. The re-INVITE is sent before the hold
            // tone stops.
            case InboundCallState.OnHold:
                var otherTalking = FindOtherTalkingLabel(id);
                if (otherTalking != null)
                {
                    OnLog?.Invoke(call.Label + " 通話中の" + otherTalking + "を先に［保留］してから再開してください。");
                    return;
                }

                LinuxSipSessionTimers.WithAgent(call.Agent, static agent => agent.TakeOffHold());
                if (call.AudioSource is not null)
                {
                    await call.AudioSource.TakeOffHoldAsync();
                }

                call.State = InboundCallState.Talking;
                OnLog?.Invoke(call.Label + " 保留を解除しました(a=sendrecvの再INVITE)。");
                break;
            default:
                OnLog?.Invoke(call.Label + " 通話中ではないため保留できません。");
                return;
        }

        NotifyInboundCallsChanged();
    }

    /// <summary>
    /// Ends the given call, sending a signal (BYE, CANCEL or 486) that depends on direction and
    /// state, as EndInboundCall decides.
    /// </summary>
    public void HangupInboundCall(int id)
    {
        var call = FindInboundCall(id);
        if (call is null)
        {
            OnLog?.Invoke($"[着信] #{id} は既に終了しています。");
            return;
        }

        OnLog?.Invoke(call.State != InboundCallState.Ringing
            ? call.Label + " 切断します。"
            : call.Outbound
                ? call.Label + " 応答前の発信を取り消します(CANCEL)。"
                : call.Label + " 応答前の着信を拒否します。");
        EndInboundCall(call, null, true);
    }

    /// <summary>
    /// Compares the full matched simulator number, not the dialed suffix, with the trimmed
    /// configured fax number. A blank setting disables fax answering.
    /// </summary>
    private bool IsFaxReceiveNumber(string number)
    {
        var faxNumber = _config.FaxReceiveNumber?.Trim();
        return !string.IsNullOrEmpty(faxNumber) && string.Equals(faxNumber, number, StringComparison.Ordinal);
    }

    /// <summary>
    /// Answers at once as a T.30 receiver, saves the fax as a TIFF, and ends the call after
    /// completion, hangup or a 150-minute limit. The call is listed as IsFax, so it cannot be held.
    /// </summary>
    private async Task AnswerAsFaxReceiverAsync(SIPRequest inviteRequest, string callerNumber, string dialedNumber)
    {
        // The channel is checked before an agent or file is created, so a busy reply leaves
        // nothing to clean up.
        if (!_channels.TryAcquire(1))
        {
            OnLog?.Invoke($"[FAX受信] 契約チャンネル数({_channels.Capacity}ch)を使い切っているため話中(BT)を返します" +
                          $"（使用中: {_channels.InUse}ch）。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, null);
            return;
        }

        var agent = CreateLinuxUserAgent(_sipTransport);
        var call = new InboundCall(Interlocked.Increment(ref _inboundSequence), agent, agent.AcceptCall(inviteRequest),
            inviteRequest, FaultScenario.Normal, callerNumber, dialedNumber) { ChannelHeld = true, IsFax = true };
        NoteRemoteSdp(call, inviteRequest.Header.CallId, inviteRequest.Body);
        LogChannelUsage();

        // The file name is the local time as yyyyMMdd-HHmmss plus the caller number with
        // characters that are not allowed in file names removed. Caller 0311112222 thus gives
        // <time>_0311112222.tif. Two faxes from one caller within the same second would share a
        // name.
        var directory = SimulatorPaths.FaxReceiveDirectory;
        var invalid = Path.GetInvalidFileNameChars();
        var safeCaller = new string(callerNumber.Where(ch => !invalid.Contains(ch)).ToArray());
        var outputPath = Path.Combine(directory, $"{DateTime.Now:yyyyMMdd-HHmmss}_{safeCaller}.tif");

        T30AudioBridge bridge;
        try
        {
            Directory.CreateDirectory(directory);
            // The directory is created inside the try, so a failure there is handled like an
            // engine failure: 500 to the PBX and the channel released.
            bridge = _createFaxReceiver(outputPath,
                string.IsNullOrEmpty(_config.SimulatorContractedNumber) ? null! : _config.SimulatorContractedNumber);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{call.Label} FAXエンジンの初期化に失敗したため、発信元へ500を返します: {ex.GetType().Name}: {ex.Message}");
            TryReject(call.ServerAgent, SIPResponseStatusCodesEnum.InternalServerError);
            EndInboundCall(call, null, false);
            return;
        }

        call.FaxBridge = bridge;
        bridge.OnDiagnostic += msg => OnLog?.Invoke(call.Label + " " + msg);
        // Continuations run asynchronously, so code after the await does not run inside the
        // bridge's completion event.
        var completed = new TaskCompletionSource<(bool Success, int CompletionCode, int Pages, int BitRate)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        bridge.OnFaxCompleted += (success, code, pages, bitRate) => completed.TrySetResult((success, code, pages, bitRate));
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Hangup and cancel both complete ended and end the call. The wait below stops early, and
        // Closed makes the later EndInboundCall a no-op.
        agent.OnCallHungup += _ =>
        {
            ended.TrySetResult();
            EndInboundCall(call, "通話終了(相手が切断)。", false);
        };
        agent.ServerCallCancelled += (_, _) =>
        {
            ended.TrySetResult();
            EndInboundCall(call, "応答前に発信元が呼を取り消しました。", false);
        };
        lock (_inboundLock)
        {
            _inboundCalls.Add(call);
        }

        NotifyInboundCallsChanged();
        OnLog?.Invoke($"{call.Label} {dialedNumber} はFAX受信番号なので、FAX機として自動応答します（発信者: {callerNumber}）。");

        try
        {
            // Fax media has no fixed port and no early media, so there is no port to reuse.
            var mediaSession = CreateFaxMediaSession(bridge, RtpBindAddress(_config));
            call.TalkMedia = mediaSession;
            // A CANCEL can arrive during setup. The fresh media session is closed, and the call
            // ends without a final response.
            if (IsCancelledBeforeAnswer(call.ServerAgent, mediaSession))
            {
                EndInboundCall(call, null, false);
                return;
            }

            await agent.Answer(call.ServerAgent, mediaSession, BuildSessionTimerAnswerHeaders(inviteRequest));
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{call.Label} 応答処理に失敗したため、発信元へ500を返します: {ex.GetType().Name}: {ex.Message}");
            TryReject(call.ServerAgent, SIPResponseStatusCodesEnum.InternalServerError);
            EndInboundCall(call, null, false);
            return;
        }

        call.State = InboundCallState.Talking;
        OnLog?.Invoke(call.Label + " 応答しました。FAX受信中... 保存先: " + outputPath);
        NotifyInboundCallsChanged();

        // 150 minutes is the longest a reception may take. The timer task is not cancelled when
        // another branch wins.
        var finished = await Task.WhenAny(completed.Task, ended.Task, Task.Delay(TimeSpan.FromMinutes(150)));
        if (finished == completed.Task)
        {
            var result = completed.Task.Result;
            if (result.Success)
            {
                OnLog?.Invoke($"{call.Label} 受信完了。{result.Pages}ページ受信（{result.BitRate}bps）。保存先: {outputPath}");
            }
            else
            {
                OnLog?.Invoke($"{call.Label} 受信失敗(completion_code={result.CompletionCode})。{result.Pages}ページ。保存先: {outputPath}");
            }

            OnFaxReceived?.Invoke(outputPath, result.Pages, result.Success);
            // Waits two seconds after a completed reception before hanging up.
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        else if (finished == ended.Task)
        {
            OnLog?.Invoke(call.Label + " 受信中に相手が切断しました。途中までのページがあれば保存先に残ります: " + outputPath);
        }
        else
        {
            OnLog?.Invoke(call.Label + " 受信がタイムアウトしました。");
        }

        // Only sends BYE if the PBX has not already ended the call, which would have set Closed.
        if (call.Closed == 0)
        {
            EndInboundCall(call, "FAX受信の呼を終了します。", true);
        }
    }

    /// <summary>
    /// Single teardown for every listed call. sendTermination picks whether the PBX is told (BYE,
    /// CANCEL or 486). Cleanup always closes media, disposes the audio and fax objects, returns the
    /// channel once, forgets the DTMF marker, logs and notifies.
    /// </summary>
    private void EndInboundCall(InboundCall call, string? reason, bool sendTermination)
    {
        // The first caller sets Closed and continues. Every later caller, including competing
        // event threads, returns here.
        if (Interlocked.Exchange(ref call.Closed, 1) != 0)
        {
            return;
        }

        // Removed from the list first, so notifications and lookups during the rest of the
        // teardown no longer see it.
        lock (_inboundLock)
        {
            _inboundCalls.Remove(call);
        }

        // Stops a pending CallDropAfterAnswer timer. Errors, such as a source already disposed,
        // are ignored.
        try
        {
            call.DropCts?.Cancel();
        }
        catch
        {
        }

        if (sendTermination)
        {
            // Answered or outbound calls get BYE, or CANCEL while the outbound attempt still
            // rings. An inbound call still ringing gets 486, unless the PBX already cancelled it.
            if (call.Outbound || call.State != InboundCallState.Ringing)
            {
                TerminateAgent(call.Agent);
            }
            else if (!call.ServerAgent.IsCancelled)
            {
                TryReject(call.ServerAgent, SIPResponseStatusCodesEnum.BusyHere, "Busy Here (rejected by operator)");
            }
        }

        // The early and talk sessions may both exist, since failures can occur mid-answer. Both
        // are closed.
        call.EarlyMedia?.Close("inbound-ended");
        call.TalkMedia?.Close("inbound-ended");
        call.AudioSource?.Dispose();
        call.FaxBridge?.Dispose();
        // ChannelHeld is cleared before the release, so the channel is returned at most once for
        // this call.
        if (call.ChannelHeld)
        {
            call.ChannelHeld = false;
            _channels.Release(1);
            LogChannelUsage();
        }

        // Drops the DTMF-stripping marker, so a later call reusing the Call-ID is not affected.
        if (call.CallId is not null)
        {
            _dtmfLessCallIds.TryRemove(call.CallId, out _);
        }

        if (reason is not null)
        {
            OnLog?.Invoke(call.Label + " " + reason);
        }

        // Always notifies, so the ringtone, ringback and call-state events reflect the removal.
        NotifyInboundCallsChanged();
    }

    /// <summary>
    /// Records the Call-ID on the call and marks it DTMF-less when the remote SDP has no
    /// telephone-event. A missing Call-ID skips both.
    /// </summary>
    private void NoteRemoteSdp(InboundCall call, string? callId, string? remoteSdp)
    {
        if (string.IsNullOrEmpty(callId))
        {
            return;
        }

        call.CallId = callId;
        // A null or empty SDP also counts as lacking telephone-event, so the call is marked.
        if (!SdpHasTelephoneEvent(remoteSdp))
        {
            _dtmfLessCallIds[callId] = 0;
            OnLog?.Invoke(call.Label + " 相手のSDPにtelephone-eventが無いので、こちらのSDPからも外します。");
        }
    }

    /// <summary>
    /// Sets the ten-minute RTCP inactivity timeout now and again when the session starts. The RTCP
    /// session may be null before start, and the null check makes the first attempt skip.
    /// </summary>
    private static void RelaxRtpInactivityTimeout(VoIPMediaSession session)
    {
        void Apply()
        {
            if (session.AudioRtcpSession is not null)
            {
                session.AudioRtcpSession.NoActivityTimeoutMilliseconds = TalkRtpInactivityTimeoutMilliseconds;
            }
        }

        Apply();
        session.OnStarted += Apply;
    }

    /// <summary>
    /// A case-insensitive substring test anywhere in the SDP, not a parse of the rtpmap lines.
    /// </summary>
    internal static bool SdpHasTelephoneEvent(string? sdp)
        => !string.IsNullOrEmpty(sdp) && sdp.Contains("telephone-event", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes every telephone-event payload type from the SDP. For example, m=audio 10000 RTP/AVP
    /// 0 101 with a=rtpmap:101 telephone-event/8000 becomes m=audio 10000 RTP/AVP 0, and the rtpmap
    /// and fmtp lines for 101 are dropped. Content-Length is updated only when the text changed.
    /// </summary>
    internal static string StripTelephoneEvent(string body, SIPHeader? header = null)
    {
        if (string.IsNullOrEmpty(body) || !body.Contains("telephone-event", StringComparison.OrdinalIgnoreCase))
        {
            return body;
        }

        // Collects the payload numbers from rtpmap lines that name telephone-event. The loop below
        // then strips each one.
        var payloadTypes = Regex.Matches(body, @"^a=rtpmap:(\d+) telephone-event/", RegexOptions.IgnoreCase | RegexOptions.Multiline)
            .Select(m => m.Groups[1].Value)
            .Distinct()
            .ToList();
        var stripped = body;
        foreach (var payloadType in payloadTypes)
        {
            // Deletes whole rtpmap and fmtp lines for that payload, including their line endings.
            stripped = Regex.Replace(stripped, @"^a=(rtpmap|fmtp):" + payloadType + @" [^\r\n]*\r?\n", string.Empty,
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // The lookahead stops the match at the end of the number, so stripping 101 leaves a
            // format such as 1010 alone. Only RTP/AVP audio lines are edited.
            stripped = Regex.Replace(stripped, @"^(m=audio \d+ RTP/AVP(?: \d+)*) " + payloadType + @"(?=( |\r|\n|$))", "$1",
                RegexOptions.Multiline);
        }

        // Content-Length counts UTF-8 bytes of the new body.
        if (header is not null && !string.Equals(stripped, body, StringComparison.Ordinal))
        {
            header.ContentLength = Encoding.UTF8.GetByteCount(stripped);
        }

        return stripped;
    }

    /// <summary>
    /// Rewrites any Contact that uses the tel: scheme to sip:, leaving the rest of the URI as it
    /// was.
    /// </summary>
    private static void FixTelContact(SIPHeader header)
    {
        if (header.Contact is null)
        {
            return;
        }

        foreach (var contact in header.Contact)
        {
            if (contact.ContactURI is not null && contact.ContactURI.Scheme == SIPSchemesEnum.tel)
            {
                contact.ContactURI.Scheme = SIPSchemesEnum.sip;
            }
        }
    }

    /// <summary>
    /// Voice session for answered and test calls. It is restricted to PCMU and wrapped so hold tone
    /// can replace the live source. A bindPort of 0 lets the library choose.
    /// </summary>
    private static (VoIPMediaSession Session, HoldableAudioEndPoint AudioSource) CreateVoiceMediaSession(
        bool disableSource, IPAddress? bindAddress, int bindPort, Action<string>? audioLog = null)
    {
        var audioEndPoint = new LinuxAudioEndPoint(new AudioEncoder(false, false), -1, -1, disableSource, false, null, audioLog);
        // Only PCMU is offered and accepted in the SDP.
        audioEndPoint.RestrictFormats(format => format.Codec == AudioCodecsEnum.PCMU);
        // The hold tone cycle is built at LocalToneSampleRate with a peak amplitude of 8000.
        var holdable = new HoldableAudioEndPoint(audioEndPoint, audioEndPoint,
            HoldTone.BuildCycleSamples(LocalToneSampleRate, 8000));
        var session = new LinuxVoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints { AudioSource = holdable, AudioSink = holdable },
            BindAddress = bindAddress,
            BindPort = bindPort,
        });
        return (session, holdable);
    }

    /// <summary>
    /// Returns the fax test channel only if it is still held. Several handlers call this, and only
    /// the first one releases.
    /// </summary>
    private void ReleaseFaxTestChannel()
    {
        if (!_faxTestChannelHeld)
        {
            return;
        }

        _faxTestChannelHeld = false;
        _channels.Release(1);
        LogChannelUsage();
    }

    /// <summary>
    /// Ends the most recently added outbound voice test call. With none listed, it stops a busy
    /// tone that is still playing.
    /// </summary>
    public void HangupVoiceTestCall()
    {
        InboundCall? call;
        lock (_inboundLock)
        {
            call = _inboundCalls.LastOrDefault(c => c.Outbound);
        }

        if (call is null)
        {
            // A busy tone can outlive its failed call, because the call was already removed from
            // the list.
            if (_busyTonePlayer is not null)
            {
                StopBusyTone();
                OnLog?.Invoke("[網→PBX試験発信] BT(話中音)を止めました。");
                return;
            }

            OnLog?.Invoke("[網→PBX試験発信] 進行中の発信はありません。");
            return;
        }

        OnLog?.Invoke(call.State == InboundCallState.Ringing
            ? call.Label + " 応答前の発信を取り消します(CANCEL)。"
            : call.Label + " 通話を切断します。");
        EndInboundCall(call, null, true);
    }

    /// <summary>
    /// BYE once the fax test call is up, CANCEL while it is still ringing. The waiting send method
    /// then observes the hangup or the failure.
    /// </summary>
    public void HangupFaxTestCall()
    {
        if (!_faxTestCallInProgress)
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] 進行中の発信はありません。");
            return;
        }

        if (_faxTestUserAgent.IsCallActive)
        {
            OnLog?.Invoke("[網→PBX試験発信(FAX)] 通話を切断します。");
            LinuxSipSessionTimers.WithAgent(_faxTestUserAgent, static agent => agent.Hangup());
            return;
        }

        OnLog?.Invoke("[網→PBX試験発信(FAX)] 応答前の発信を取り消します(CANCEL)。");
        _faxTestUserAgent.Cancel();
    }

    /// <summary>
    /// Reports the current combined state. When it is active, it rechecks after 500 ms and reports
    /// false once if everything has ended by then but the last report was true.
    /// </summary>
    private void NotifyCallStateChanged()
    {
        var active = IsCallActive;
        _lastNotifiedCallState = active;
        OnCallStateChanged?.Invoke(active);
        if (!active)
        {
            return;
        }

        // The recheck runs on the thread pool and can overlap later notifications.
        _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            if (!IsCallActive && _lastNotifiedCallState)
            {
                _lastNotifiedCallState = false;
                OnCallStateChanged?.Invoke(false);
            }
        });
    }

    /// <summary>
    /// Logs pool usage only when a positive capacity is configured.
    /// </summary>
    private void LogChannelUsage()
    {
        var capacity = _channels.Capacity;
        if (capacity > 0)
        {
            OnLog?.Invoke($"[チャンネル] 使用中 {_channels.InUse}/{capacity}ch");
        }
    }

    /// <summary>
    /// Ringtone: the warble buffer, one second on and two seconds off, looped.
    /// </summary>
    private void StartLocalRingtone()
        => StartLocalTone(ref _ringtonePlayer, ref _ringtoneStream, "着信音", BuildRingerWarbleSamples());

    private void StopLocalRingtone()
        => StopLocalTone(ref _ringtonePlayer, ref _ringtoneStream);

    /// <summary>
    /// Pseudo ringback played locally while an outbound test call rings, built at 8000 samples per
    /// second with a peak amplitude of 8000.
    /// </summary>
    private void StartOutboundTestRingback()
        => StartLocalTone(ref _outboundTestRingbackPlayer, ref _outboundTestRingbackStream, "擬似RBT",
            NttRingbackTone.BuildCycleSamples(LocalToneSampleRate, 8000));

    private void StopOutboundTestRingback()
        => StopLocalTone(ref _outboundTestRingbackPlayer, ref _outboundTestRingbackStream);

    /// <summary>
    /// Decides whether a failed test call was refused by the PBX. null gives false, and 487 (our
    /// own CANCEL) gives false. Any other status of 400 or above gives true, so 404 and 486 both
    /// start the busy tone.
    /// </summary>
    private static bool IsRejectionByPbx(SIPResponse? failureResponse)
    {
        if (failureResponse is null)
        {
            return false;
        }

        if (failureResponse.Status == SIPResponseStatusCodesEnum.RequestTerminated)
        {
            return false;
        }

        return failureResponse.StatusCode >= 400;
    }

    /// <summary>
    /// Logs the refusal with its status, starts a looping busy tone, and sets a timer that stops it
    /// after 30 seconds unless a newer tone or StopBusyTone got there first.
    /// </summary>
    private void StartBusyTone(SIPResponse failureResponse)
    {
        StopBusyTone();
        OnLog?.Invoke($"[網→PBX試験発信] PBXが受け付けませんでした({failureResponse.StatusCode} {failureResponse.ReasonPhrase})。" +
                      "実回線ならBT(話中音)になる状況です。主装置側の着信データ(着信先・着信拒否・回線閉塞)を確認してください。" +
                      $"BTを最長{BusyToneMaxSeconds}秒鳴らします(［切断］で止まります)。");
        StartLocalTone(ref _busyTonePlayer, ref _busyToneStream, "BT", BuildBusyToneSamples());
        // If the tone could not start, the player is null and no stop timer is needed.
        if (_busyTonePlayer is null)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _busyToneCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(BusyToneMaxSeconds), cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // A timer whose token was replaced by a newer tone leaves that tone alone.
            if (_busyToneCts == cts)
            {
                StopBusyTone();
                OnLog?.Invoke($"[網→PBX試験発信] BT(話中音)を{BusyToneMaxSeconds}秒鳴らして止めました。");
            }
        });
    }

    /// <summary>
    /// Clears the timer field before cancelling it. A timer that wakes now sees a different token
    /// and does nothing.
    /// </summary>
    private void StopBusyTone()
    {
        var cts = _busyToneCts;
        _busyToneCts = null;
        try
        {
            cts?.Cancel();
        }
        catch
        {
        }

        cts?.Dispose();
        StopLocalTone(ref _busyTonePlayer, ref _busyToneStream);
    }

    /// <summary>BT: 400Hzを0.5秒鳴らして0.5秒休む1秒周期。</summary>
    private static short[] BuildBusyToneSamples()
    {
        // One second at 8000 Hz: the first 4000 samples, 0.5 s, hold the tone, and the rest stay
        // zero as the silent half.
        var total = LocalToneSampleRate;
        var onSamples = 4000;
        // 40 samples are 5 ms. The tone fades in over the first 40 samples and out over the last
        // 40.
        var ramp = 40;
        var samples = new short[total];
        // At i = 20 the envelope is 0.5. At i = 3990 it is (4000 − 3990)/40 = 0.25. The peak
        // amplitude is 8000 of the 16-bit range.
        for (var i = 0; i < onSamples; i++)
        {
            var envelope = 1d;
            if (i < ramp)
            {
                envelope = (double)i / ramp;
            }
            else if (i >= onSamples - ramp)
            {
                envelope = (double)(onSamples - i) / ramp;
            }

            samples[i] = (short)(Math.Sin(2 * Math.PI * 400 * i / LocalToneSampleRate) * 8000d * envelope);
        }

        return samples;
    }

    /// <summary>
    /// Replaces whatever the given player fields hold with a new looping tone. The fields are
    /// assigned only after playback starts, so a failure leaves them null and the call carries on.
    /// </summary>
    private void StartLocalTone(ref LinuxTonePlayer? player, ref MemoryStream? stream, string logLabel, short[] toneSamples)
    {
        try
        {
            // Stops the tone in this slot first, so starting twice never leaves two players
            // looping.
            StopLocalTone(ref player, ref stream);
            var newStream = new MemoryStream(WrapPcmAsWav(toneSamples));
            var newPlayer = new LinuxTonePlayer(newStream);
            newPlayer.Load();
            newPlayer.PlayLooping();
            stream = newStream;
            player = newPlayer;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[{logLabel}] 再生に失敗しました（呼び出し自体は継続します）: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Stop errors are ignored, but disposal and clearing always happen, so the slot is reusable
    /// afterwards.
    /// </summary>
    private static void StopLocalTone(ref LinuxTonePlayer? player, ref MemoryStream? stream)
    {
        try
        {
            player?.Stop();
        }
        catch
        {
        }

        player?.Dispose();
        player = null;
        stream?.Dispose();
        stream = null;
    }

    /// <summary>着信音: 527Hz/655Hzを交互に切り替える音を1秒鳴らして2秒休む3秒周期。</summary>
    private static short[] BuildRingerWarbleSamples()
    {
        // 24000 samples are three seconds. Only the first 8000 are filled, and the rest stay zero
        // for silence.
        var total = 24000;
        var onSamples = LocalToneSampleRate;
        // 200 samples are 25 ms. Samples 0 to 199 use 527 Hz, 200 to 399 use 655 Hz, and so on.
        var switchSamples = 200;
        var samples = new short[total];
        var phase = 0d;
        for (var i = 0; i < onSamples; i++)
        {
            var frequency = i / switchSamples % 2 == 0 ? 527d : 655d;
            // The phase is accumulated rather than computed from i, so the wave stays continuous
            // when the frequency switches.
            phase += 2 * Math.PI * frequency / LocalToneSampleRate;
            if (phase > 2 * Math.PI)
            {
                phase -= 2 * Math.PI;
            }

            samples[i] = (short)(Math.Sin(phase) * 8000d);
        }

        return samples;
    }

    /// <summary>
    /// Prefixes the samples with a 44-byte RIFF/WAVE header for 16-bit mono PCM at 8000 Hz. For the
    /// one-second busy tone, 8000 samples give 16000 data bytes and a RIFF size of 16036.
    /// </summary>
    private static byte[] WrapPcmAsWav(short[] samples)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
        {
            var dataLength = samples.Length * 2;
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: 36 header bytes plus the data.
            writer.Write(36 + dataLength);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            // Format tag 1 means uncompressed PCM, followed by a channel count of 1.
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(LocalToneSampleRate);
            // Byte rate is 8000 × 2 = 16000, and block align is 2 bytes per mono 16-bit frame.
            writer.Write(LocalToneSampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataLength);
            foreach (var sample in samples)
            {
                writer.Write(sample);
            }
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Takes the PBX's call to one of its own numbers (leg 1) and places a new call back to the PBX
    /// for that number (leg 2). Ringback plays on leg 1 until leg 2 answers, then leg 1 is answered
    /// and audio is relayed between two peered RtpAudioBridge endpoints.
    /// </summary>
    private async Task HandleSelfDialLoopbackAsync(SIPRequest inviteRequest, string dialedNumber, string callerFromUri,
        string? callerIdHeader, CallerIdRequest callerIdRequest = CallerIdRequest.Default)
    {
        // A withheld-caller prefix replaces the caller details with the anonymous From and a
        // Privacy: id header.
        if (callerIdRequest == CallerIdRequest.Withhold)
        {
            callerFromUri = AnonymousFromUri;
            callerIdHeader = "Privacy: id";
        }

        // Up to eight loopbacks may run at once. Past that, 486 is sent before any channel is
        // taken.
        if (LoopbackSessionCount >= MaxConcurrentLoopbacks)
        {
            OnLog?.Invoke($"[折り返し試験] 同時上限({MaxConcurrentLoopbacks}件)に達しているため話中(BT)を返します。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy Here (loopback limit)");
            return;
        }

        var registeredContact = _registrar.RegisteredContact;
        if (registeredContact is null)
        {
            OnLog?.Invoke("[折り返し試験] PBXのREGISTER情報が見つからないため折り返しできません。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.ServiceUnavailable, null);
            return;
        }

        // Needs two free channels at once. With only one free, the PBX gets 486 and nothing is
        // held.
        if (!_channels.TryAcquire(LoopbackChannelCost))
        {
            OnLog?.Invoke($"[折り返し試験] 契約チャンネル数({_channels.Capacity}ch)に空きが無いため話中(BT)を返します" +
                          $"（使用中: {_channels.InUse}ch、折り返しには{LoopbackChannelCost}ch必要）。");
            _userAgent.AcceptCall(inviteRequest).Reject(SIPResponseStatusCodesEnum.BusyHere, null);
            return;
        }

        LogChannelUsage();
        // From here on, every failure path must reach EndLoopbackSession. The finally block does
        // that whenever the session was not established.
        var session = new LoopbackSession(CreateLinuxUserAgent(_sipTransport), CreateLinuxUserAgent(_sipTransport));
        lock (_loopbackLock)
        {
            session.Id = ++_loopbackSequence;
            _loopbackSessions.Add(session);
        }

        OnLog?.Invoke(session.Label + " " + dialedNumber + " は自局番号のため、折り返し着信としてPBXへ送り返します。");
        // A cancel or hangup on either leg tears down the whole session, which also ends the other
        // leg.
        session.Leg1Agent.ServerCallCancelled += (_, _) =>
            EndLoopbackSession(session, "発信元が応答前に呼を取り消したため、折り返し先の呼び出しも取り消しました。");
        session.Leg1Agent.OnCallHungup += _ =>
            EndLoopbackSession(session, "発信元(PBX発信側)が切断したため、折り返し先も切断しました。");
        session.Leg2Agent.OnCallHungup += _ =>
            EndLoopbackSession(session, "折り返し先(PBX着信側)が切断したため、発信元も切断しました。");
        // Captures leg 2's final status. A 486 there is passed back to leg 1, and anything else
        // ends leg 1 with 487.
        SIPResponseStatusCodesEnum? leg2FailureStatus = null;
        session.Leg2Agent.ClientCallFailed += (_, _, resp) => leg2FailureStatus = resp?.Status;

        // The server agent belongs to leg 1's own agent, not _userAgent, so its dialog events
        // reach the handlers above.
        var serverUserAgent = session.Leg1Agent.AcceptCall(inviteRequest);
        var established = false;
        try
        {
            // Ringback early media for leg 1 while leg 2 rings. Its chosen port is offered in the
            // 180 and tried again when leg 1 is answered.
            var earlyMedia = CreateEarlyMediaSession(RtpBindAddress(_config));
            SDP earlyAnswerSdp;
            try
            {
                earlyMedia.SetRemoteDescription(SdpType.offer, SDP.ParseSDPDescription(inviteRequest.Body));
                earlyAnswerSdp = earlyMedia.CreateAnswer(null);
            }
            catch
            {
                earlyMedia.Close("invalid-offer");
                throw;
            }
            // A cancel before ringing closes the early media. The finally block then ends the
            // session and returns its two channels.
            if (IsCancelledBeforeAnswer(serverUserAgent, earlyMedia))
            {
                return;
            }

            session.EarlyMedia = earlyMedia;
            await earlyMedia.Start();
            await SendRingingAsync(serverUserAgent, earlyAnswerSdp.ToString());
            OnLog?.Invoke(session.Label + " 折り返し先(PBX着信側)への発信中、呼び出し音を送出します。");

            var targetUri = registeredContact.ToString();
            var toUri = $"<sip:{dialedNumber}@{_config.DhcpSipDomain}>";
            // Leg 2 sends its own session-timer headers as the client side, plus P-Called-Party-ID
            // with the dialed number.
            var headers = BuildOutboundSessionTimerHeaders("P-Called-Party-ID: " + toUri);
            // The caller's identity header from leg 1 (or Privacy: id when withheld) is copied
            // unchanged onto leg 2.
            if (callerIdHeader != null)
            {
                headers.Add(callerIdHeader);
            }

            // Each bridge endpoint is the other's Peer. Audio received on one leg's session is
            // handed across to the other leg.
            var bridgeLeg1 = new RtpAudioBridge();
            var bridgeLeg2 = new RtpAudioBridge();
            bridgeLeg1.Peer = bridgeLeg2;
            bridgeLeg2.Peer = bridgeLeg1;
            var loopbackMedia = CreateBridgeMediaSession(bridgeLeg2, RtpBindAddress(_config));
            session.Leg2Media = loopbackMedia;
            var descriptor = new SIPCallDescriptor(targetUri, (string?)null)
            {
                To = toUri,
                From = callerFromUri,
                CustomHeaders = headers,
            };
            OnLog?.Invoke($"{session.Label} {dialedNumber} 宛でPBXへ折り返し発信します(発信者表示: {callerFromUri})。");
            // Waits up to 60 seconds for the PBX to answer leg 2. Leg 1 keeps hearing ringback
            // meanwhile.
            var answered = await session.Leg2Agent.Call(descriptor, loopbackMedia, 60);
            // Closed before answering leg 1, so its port can be bound again by leg 1's bridge
            // session.
            earlyMedia.Close("loopback-resolved");
            session.EarlyMedia = null;
            // The PBX may have cancelled leg 1 while leg 2 rang. The bridge media is closed, and
            // the finally block ends the session, leg 2 included.
            if (IsCancelledBeforeAnswer(serverUserAgent, loopbackMedia))
            {
                return;
            }

            // Leg 2 failed: a 486 is passed back as 486, and a timeout or any other failure
            // returns 487 Request Terminated to leg 1.
            if (!answered)
            {
                if (leg2FailureStatus == SIPResponseStatusCodesEnum.BusyHere)
                {
                    OnLog?.Invoke(session.Label + " 折り返し先(PBX着信側)が話中(486)のため、元の発信にも話中を返します。");
                    serverUserAgent.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
                    return;
                }

                OnLog?.Invoke(session.Label + " 折り返し先(PBX着信側)が応答しなかったため、元の発信を終了します。");
                serverUserAgent.Reject(SIPResponseStatusCodesEnum.RequestTerminated, null);
                return;
            }

            OnLog?.Invoke(session.Label + " 折り返し先が応答しました。元の発信(PBX発信側)にも応答を返します(音声はRTPレベルで直接中継します)。");
            // Tries the port announced in leg 1's 180. If that fails, it falls back to any port
            // and logs the one-way-audio risk.
            var leg1Media = CreateWithPortFallback(port => CreateBridgeMediaSession(bridgeLeg1, RtpBindAddress(_config), port),
                AudioPort(earlyAnswerSdp), session.Label);
            session.Leg1Media = leg1Media;
            if (IsCancelledBeforeAnswer(serverUserAgent, leg1Media))
            {
                return;
            }

            // Answering leg 1 is the last step. established then keeps the finally block from
            // tearing the session down; a failed answer leaves it false.
            if (!await session.Leg1Agent.Answer(serverUserAgent, leg1Media, BuildSessionTimerAnswerHeaders(inviteRequest)))
            {
                throw new InvalidOperationException("元の発信へ応答(200 OK)を送信できませんでした。");
            }
            established = true;
            OnLog?.Invoke($"{session.Label} 通話が成立しました(進行中の折り返し: {LoopbackSessionCount}件)。");
            NotifyCallStateChanged();
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{session.Label} 折り返し処理中にエラーが発生しました: {ex.GetType().Name}: {ex.Message}");
            if (!established)
            {
                TryReject(serverUserAgent, SIPResponseStatusCodesEnum.InternalServerError);
            }
        }
        finally
        {
            if (!established)
            {
                EndLoopbackSession(session, null);
            }
        }
    }

    /// <summary>
    /// Idempotent teardown of a loopback session. It frees both channels, ends both legs with BYE
    /// or CANCEL as their state requires, and closes every media session. Event handlers on both
    /// legs call it, so Closed lets only the first run do the work.
    /// </summary>
    private void EndLoopbackSession(LoopbackSession session, string? reason)
    {
        if (Interlocked.Exchange(ref session.Closed, 1) != 0)
        {
            return;
        }

        lock (_loopbackLock)
        {
            _loopbackSessions.Remove(session);
        }

        // Both channels are returned together, matching the single TryAcquire of two when the
        // session began.
        _channels.Release(LoopbackChannelCost);
        LogChannelUsage();
        TerminateAgent(session.Leg1Agent);
        TerminateAgent(session.Leg2Agent);
        session.EarlyMedia?.Close("loopback-ended");
        session.Leg1Media?.Close("loopback-ended");
        session.Leg2Media?.Close("loopback-ended");
        if (reason is not null)
        {
            OnLog?.Invoke(session.Label + " " + reason);
        }

        NotifyCallStateChanged();
    }

    /// <summary>
    /// Sends BYE for an active dialog or CANCEL for one still calling or ringing. An idle agent
    /// gets nothing, and exceptions are swallowed so teardown goes on.
    /// </summary>
    private static void TerminateAgent(SIPUserAgent agent)
    {
        try
        {
            if (agent.IsCallActive)
            {
                LinuxSipSessionTimers.WithAgent(agent, static a => a.Hangup());
            }
            else if (agent.IsCalling || agent.IsRinging)
            {
                agent.Cancel();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Session that only sends ringback tone RTP, with no sink. bindPort 0 lets the library choose.
    /// </summary>
    internal static VoIPMediaSession CreateEarlyMediaSession(IPAddress? bindAddress, int bindPort = 0)
    {
        return new LinuxVoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints { AudioSource = new RingbackToneAudioSource() },
            BindAddress = bindAddress,
            BindPort = bindPort,
        });
    }

    /// <summary>
    /// Port of the first audio m-line, or 0 when there is none. Callers pass 0 to mean no
    /// preference.
    /// </summary>
    internal static int AudioPort(SDP sdp)
        => sdp.Media.FirstOrDefault(m => m.Media == SDPMediaTypesEnum.audio)?.Port ?? 0;

    /// <summary>
    /// Calls create with the preferred port and, if that throws, once more with 0. A preferred port
    /// of 0 or less goes straight to 0. Exceptions from the fallback attempt reach the caller.
    /// </summary>
    private VoIPMediaSession CreateWithPortFallback(Func<int, VoIPMediaSession> create, int preferredPort, string logPrefix)
    {
        if (preferredPort <= 0)
        {
            return create(0);
        }

        try
        {
            return create(preferredPort);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"{logPrefix} 180で名乗ったポート{preferredPort}を確保できなかったため、別のポートで応答します" +
                          $"（180のSDPを確定扱いする端末では片通話になります）: {ex.GetType().Name}: {ex.Message}");
            return create(0);
        }
    }

    /// <summary>
    /// Sends a final rejection and logs instead of throwing when that fails, for example when a
    /// transaction has already ended.
    /// </summary>
    private void TryReject(SIPServerUserAgent serverUserAgent, SIPResponseStatusCodesEnum status, string? reasonPhrase = null)
    {
        try
        {
            serverUserAgent.Reject(status, reasonPhrase);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[着信] 最終応答({(int)status})を返せませんでした: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns true, and closes the given media, when the PBX has cancelled the pending INVITE.
    /// Callers then end the call without sending a final response.
    /// </summary>
    private bool IsCancelledBeforeAnswer(SIPServerUserAgent serverUserAgent, VoIPMediaSession mediaSession)
    {
        if (!serverUserAgent.IsCancelled)
        {
            return false;
        }

        OnLog?.Invoke("[着信] 応答準備中に相手が発信を取り消したため、応答をキャンセルしました。");
        mediaSession.Close("cancelled");
        return true;
    }

    /// <summary>
    /// Answer-side session timer headers. The PBX's Session-Expires line is echoed if present;
    /// otherwise 300 s with the server refreshing is proposed. Require: timer and Min-SE: 300 are
    /// always added.
    /// </summary>
    private static string[] BuildSessionTimerAnswerHeaders(SIPRequest inviteRequest)
    {
        var sessionExpires = inviteRequest.Header.UnknownHeaders
            .FirstOrDefault(h => h.StartsWith("Session-Expires", StringComparison.OrdinalIgnoreCase));
        return [sessionExpires ?? "Session-Expires: 300;refresher=uas", "Require: timer", "Min-SE: 300"];
    }

    /// <summary>
    /// Builds the From URI and identity headers for calls placed toward the PBX. For number
    /// 0311112222 and domain d, From is &lt;sip:0311112222@d&gt;, with P-Asserted-Identity listing
    /// both its sip: and tel: forms and Privacy: none.
    /// </summary>
    internal static (string FromUri, string[] Headers) BuildCallerIdentity(OutboundCallerId caller, string domain)
    {
        if (caller.Anonymous)
        {
            return ("\"" + caller.Presentation.DisplayName() + "\" <sip:anonymous@anonymous.invalid>", ["Privacy: id"]);
        }

        var number = caller.Number;
        return ($"<sip:{number}@{domain}>",
        [
            $"P-Asserted-Identity: \"{number}\"<sip:{number}@{domain}>,\"{number}\"<tel:{number};phone-context={domain}>",
            "Privacy: none",
        ]);
    }

    /// <summary>
    /// Client-side session-timer headers (300 s, client refreshes, Supported: timer, Min-SE: 300),
    /// followed by the extra headers in their given order.
    /// </summary>
    private static List<string> BuildOutboundSessionTimerHeaders(params string[] additionalHeaders)
    {
        var headers = new List<string> { "Session-Expires: 300;refresher=uac", "Supported: timer", "Min-SE: 300" };
        headers.AddRange(additionalHeaders);
        return headers;
    }

    /// <summary>
    /// Operator's global hang-up. Listed calls come first, and if any exist nothing else is
    /// touched. Otherwise every loopback is ended. Voice and fax test calls are not ended here; the
    /// operator is pointed to their own buttons.
    /// </summary>
    public void Hangup()
    {
        var calls = InboundCalls;
        if (calls.Count > 0)
        {
            OnLog?.Invoke($"[切断] 着信・通話{calls.Count}件をまとめて終了します。");
            foreach (var call in calls)
            {
                HangupInboundCall(call.Id);
            }

            return;
        }

        // Copied under the lock, because ending a session removes it from the list being walked.
        LoopbackSession[] loops;
        lock (_loopbackLock)
        {
            loops = _loopbackSessions.ToArray();
        }

        if (loops.Length != 0)
        {
            OnLog?.Invoke($"[切断] 進行中の折り返し発着信試験{loops.Length}件を終了します。");
            foreach (var loop in loops)
            {
                EndLoopbackSession(loop, "操作者が切断しました。");
            }

            return;
        }

        // Reached only with no listed calls and no loopbacks, so the voice test check here finds
        // none. In practice only the fax test can be named.
        var running = new List<string>();
        if (IsVoiceTestCallInProgress)
        {
            running.Add("網→PBX試験発信");
        }

        if (IsFaxTestCallInProgress)
        {
            running.Add("網→PBX試験発信(FAX)");
        }

        if (running.Count > 0)
        {
            OnLog?.Invoke("[切断] " + string.Join("・", running) + "が進行中です。それぞれの行にある専用の「切断」ボタンで終了してください。");
            return;
        }

        OnLog?.Invoke("[切断] 通話中ではありません。");
    }

    private static string NormalizeOutboundSdp(string body, SIPHeader header, IPAddress localAddress)
    {
        if (string.IsNullOrEmpty(body) || !body.Contains("m=audio", StringComparison.Ordinal))
        {
            return body;
        }

        // Only touches an o= line ending in IN IP4 127.0.0.1. Other addresses pass through
        // unchanged.
        var normalized = Regex.Replace(body, @"(?<=^o=.*IN IP4 )127\.0\.0\.1(?=\r?$)", localAddress.ToString(), RegexOptions.Multiline);
        // Inserts the ptime line directly after the m-line and always writes CRLF there.
        normalized = Regex.Replace(normalized, @"^(m=audio [^\r\n]*)\r?\n",
            m => m.Groups[1].Value + "\r\na=ptime:20\r\n", RegexOptions.Multiline);
        // Matches payload 101 only, and only when its event range is exactly 0-16.
        normalized = Regex.Replace(normalized, @"(?<=^a=fmtp:101 )0-16(?=\r?$)", "0-15", RegexOptions.Multiline);
        normalized = Regex.Replace(normalized, @"^a=mid:[^\r\n]*\r?\n", string.Empty, RegexOptions.Multiline);
        normalized = Regex.Replace(normalized, @"^a=ssrc:[^\r\n]*\r?\n", string.Empty, RegexOptions.Multiline);
        if (!string.Equals(normalized, body, StringComparison.Ordinal))
        {
            header.ContentLength = Encoding.UTF8.GetByteCount(normalized);
        }

        return normalized;
    }

    /// <summary>
    /// Sets application/sdp only when a body exists and no Content-Type has been set.
    /// </summary>
    private static void EnsureSdpContentType(string body, SIPHeader header)
    {
        if (!string.IsNullOrEmpty(body) && string.IsNullOrEmpty(header.ContentType))
        {
            header.ContentType = "application/sdp";
        }
    }

    private static VoIPMediaSession CreateMediaSession(bool disableSource, IPAddress? bindAddress, int bindPort = 0)
    {
        var audioEndPoint = new LinuxAudioEndPoint(new AudioEncoder(false, false), -1, -1, disableSource, false, null, null);
        audioEndPoint.RestrictFormats(format => format.Codec == AudioCodecsEnum.PCMU);
        return new LinuxVoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = audioEndPoint.ToMediaEndPoints(),
            BindAddress = bindAddress,
            BindPort = bindPort,
        });
    }

    /// <summary>
    /// The T.30 bridge is both the audio source and sink. There is no fixed port, because fax calls
    /// never reuse an early-media port.
    /// </summary>
    private static VoIPMediaSession CreateFaxMediaSession(T30AudioBridge bridge, IPAddress? bindAddress)
        => new LinuxVoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints { AudioSource = bridge, AudioSink = bridge },
            BindAddress = bindAddress,
        });

    /// <summary>
    /// Each loopback leg sends and receives through its bridge endpoint. bindPort lets leg 1 reuse
    /// its early-media port.
    /// </summary>
    private static VoIPMediaSession CreateBridgeMediaSession(RtpAudioBridge bridge, IPAddress? bindAddress, int bindPort = 0)
        => new LinuxVoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints { AudioSource = bridge, AudioSink = bridge },
            BindAddress = bindAddress,
            BindPort = bindPort,
        });

    public Task<CapacityResult> MeasureCapacityAsync(string destination, string? caller, CapacityOptions options,
        Action<CapacityProgress> progress, CancellationToken token)
        => MeasureCapacityAsync(destination, new OutboundCallerId(caller, CallerIdPresentation.Notify), options, progress, token);

    /// <summary>
    /// Measures how many simultaneous incoming calls the PBX accepts, using CallCapacityProbe. The
    /// factory here places one leg per request and returns null! when no channel is free. Only one
    /// measurement can run, and the shared state is reset in the finally block.
    /// </summary>
    public async Task<CapacityResult> MeasureCapacityAsync(string destination, OutboundCallerId caller, CapacityOptions options,
        Action<CapacityProgress> progress, CancellationToken token)
    {
        // Invalid options throw before any state is changed.
        options.Validate();
        // The start checks and the running flag are set under one lock, so a concurrent
        // StopCapacityCalls cannot see a half-started run.
        lock (_linuxCapacityGate)
        {
            if (_concurrentTestRunning || IsCallActive || InboundCalls.Count > 0 || IsFaxTestCallInProgress)
            {
                throw new InvalidOperationException("別の通話・試験を終了してから測定してください。");
            }

            if (_registrar.RegisteredContact is null)
            {
                throw new InvalidOperationException("実機の登録が必要です。");
            }

            if (!GetPbxNumbers().Contains(destination)
                || !caller.Anonymous && !GetSimulatorNumbers().Contains(caller.Number))
            {
                throw new ArgumentException("設定済みの実機側番号とシミュレーター側番号を選択してください。");
            }

            // Marks the run as busy, so IsCallActive is true and other tests refuse to start.
            _concurrentTestRunning = true;
            // Linked to the caller's token, so either the caller or StopCapacityCalls can cancel
            // the run.
            _linuxCapacityCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        }

        var cancel = _linuxCapacityCancellation;
        // With IgnoreContractLimit the probe draws from a separate pool, not the shared one. The
        // finally block returns the count to whichever pool was used.
        var pool = options.IgnoreContractLimit ? new ChannelPool(() => 0) : _channels;
        var acquired = 0;
        try
        {
            var contact = _registrar.RegisteredContact.ToString();
            var domain = _config.DhcpSipDomain;
            var identity = BuildCallerIdentity(caller, domain);

            void Log(string message) => OnLog?.Invoke("[着信許容数] " + message);

            // The second delegate aborts the probe when a real inbound call or a fax test appears
            // during the run.
            return await CallCapacityProbe.RunAsync(options, number =>
            {
                cancel.Token.ThrowIfCancellationRequested();
                // Returning null! when no channel is free is how the factory reports that the
                // contract limit has been reached.
                if (!pool.TryAcquire(1))
                {
                    return null!;
                }

                acquired++;
                var agent = CreateLinuxUserAgent(_sipTransport);
                var media = CreateConcurrentTestMediaSession(RtpBindAddress(_config));
                var descriptor = new SIPCallDescriptor(contact, (string?)null)
                {
                    To = $"<sip:{destination}@{domain}>",
                    From = identity.FromUri,
                    CustomHeaders = BuildOutboundSessionTimerHeaders([$"P-Called-Party-ID: <sip:{destination}@{domain}>", .. identity.Headers]),
                };
                // The leg is listed, so StopCapacityCalls can hang it up even while the probe is
                // still running.
                var leg = new LinuxCapacityLeg(number, agent, media, descriptor, Log, cancel.Token);
                lock (_linuxCapacityGate)
                {
                    _linuxCapacityLegs.Add(leg);
                }

                return leg;
            }, () => InboundCalls.Count > 0 || IsFaxTestCallInProgress, progress, cancel.Token, null);
        }
        finally
        {
            // Releases exactly the number of channels taken by the factory, even when the probe
            // throws or is cancelled.
            pool.Release(acquired);
            lock (_linuxCapacityGate)
            {
                _linuxCapacityLegs.Clear();
                _linuxCapacityCancellation = null;
                _concurrentTestRunning = false;
            }

            cancel.Dispose();
        }
    }

    /// <summary>
    /// Cancels any running measurement and stops every listed leg, collecting failures. An
    /// AggregateException is thrown only after all legs have been tried.
    /// </summary>
    private void StopCapacityCalls()
    {
        LinuxCapacityLeg[] legs;
        lock (_linuxCapacityGate)
        {
            // Cancelled and copied under the gate, so a measurement cannot add legs between the
            // two steps.
            _linuxCapacityCancellation?.Cancel();
            legs = _linuxCapacityLegs.ToArray();
        }

        var errors = new List<Exception>();
        foreach (var leg in legs)
        {
            try
            {
                leg.Stop();
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
        }

        if (errors.Count > 0)
        {
            throw new AggregateException("試験呼の停止処理を確認してください。", errors);
        }
    }

    /// <summary>
    /// Every agent the class uses is created here, so all of them are registered for
    /// SessionTimerAgents. The third argument, false, is passed to every SIPUserAgent created.
    /// </summary>
    private SIPUserAgent CreateLinuxUserAgent(SIPTransport transport)
    {
        var agent = new SIPUserAgent(transport, null, false, null);
        lock (_sessionAgentGate)
        {
            // Dead references are pruned on each creation, so the list does not grow with every
            // finished call.
            _sessionAgents.RemoveAll(reference => !reference.TryGetTarget(out _));
            _sessionAgents.Add(new WeakReference<SIPUserAgent>(agent));
        }

        return agent;
    }

    /// <summary>
    /// Snapshot of tracked agents that are still alive and have an active call.
    /// </summary>
    internal SIPUserAgent[] SessionTimerAgents()
    {
        lock (_sessionAgentGate)
        {
            return _sessionAgents
                .Select(r => r.TryGetTarget(out var agent) ? agent : null)
                .OfType<SIPUserAgent>()
                .Where(a => a.IsCallActive)
                .ToArray();
        }
    }

    /// <summary>
    /// A completed stop signal would end the next fax send at once, so a new one is created before
    /// starting again.
    /// </summary>
    internal void PrepareForStart()
    {
        if (_linuxStopping.Task.IsCompleted)
        {
            _linuxStopping = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// Best-effort shutdown. It signals stopping, ends capacity legs, listed calls, loopbacks and
    /// the fax test, and stops the busy tone. Each step runs even if an earlier one throws, and all
    /// errors are reported together at the end.
    /// </summary>
    internal void StopAllCalls()
    {
        // Completed first, so a fax send waiting on it leaves its wait and hangs up.
        _linuxStopping.TrySetResult();
        var errors = new List<Exception>();
        void BestEffort(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                errors.Add(ex);
            }
        }
        // Capacity legs are stopped before listed calls and loopbacks are ended.
        BestEffort(StopCapacityCalls);

        InboundCall[] calls;
        lock (_inboundLock)
        {
            calls = _inboundCalls.ToArray();
        }

        LoopbackSession[] loops;
        lock (_loopbackLock)
        {
            loops = _loopbackSessions.ToArray();
        }

        // Works on the copied arrays, because EndInboundCall and EndLoopbackSession remove entries
        // from the live lists.
        foreach (var call in calls) BestEffort(() => EndInboundCall(call, "シミュレーターを終了します。", true));
        foreach (var loop in loops) BestEffort(() => EndLoopbackSession(loop, "シミュレーターを終了します。"));
        BestEffort(HangupFaxTestCall);
        BestEffort(StopBusyTone);
        if (errors.Count > 0) throw new AggregateException("通話の終了処理を確認してください。", errors);
    }

    /// <summary>
    /// One leg of the concurrent test. State starts at Calling (0) and is changed only by that
    /// leg's SIP event handlers.
    /// </summary>
    private sealed class ConcurrentCallLeg
    {
        public required SIPUserAgent Agent { get; init; }
        public required VoIPMediaSession Media { get; init; }
        public ConcurrentCallLegState State { get; set; }
    }

    /// <summary>着信・試験発信の1呼分の状態。</summary>
    private sealed class InboundCall
    {
        /// <summary>
        /// Volatile fields are read and written from SIP event threads, the UI and background
        /// timers without locks.
        /// </summary>
        public volatile bool HoldPending;
        public volatile bool RingbackStarted;
        public volatile InboundCallState State;
        public volatile bool RemoteHeld;
        /// <summary>
        /// Plain int fields rather than properties, because Interlocked.Exchange needs a reference
        /// to them. Closed guards EndInboundCall and Answering guards AnswerInboundCallAsync.
        /// </summary>
        public int Closed;
        public int Answering;

        public InboundCall(
            int id, SIPUserAgent agent, SIPServerUserAgent? serverAgent, SIPRequest? invite,
            FaultScenario scenario, string callerNumber, string dialedNumber)
        {
            Id = id;
            Agent = agent;
            // For outbound test calls ServerAgent and Invite are null despite their types. Code
            // reaches them only after checking Outbound or using an inbound-only path.
            ServerAgent = serverAgent!;
            Invite = invite!;
            Scenario = scenario;
            CallerNumber = callerNumber;
            DialedNumber = dialedNumber;
        }

        /// <summary>網→PBX試験発信の呼。</summary>
        public static InboundCall CreateOutbound(
            int id, SIPUserAgent agent, string calledNumber, string callerNumber)
            => new(id, agent, null, null, FaultScenario.Normal, callerNumber, calledNumber) { Outbound = true };

        public int Id { get; }
        public SIPUserAgent Agent { get; }
        public SIPServerUserAgent ServerAgent { get; }
        public SIPRequest Invite { get; }
        public bool Outbound { get; private init; }
        public SIPResponse? FailureResponse { get; set; }
        public bool IsFax { get; init; }
        public T30AudioBridge? FaxBridge { get; set; }
        public string? CallId { get; set; }
        public FaultScenario Scenario { get; }
        public string CallerNumber { get; }
        public string DialedNumber { get; }
        public bool ChannelHeld { get; set; }
        public VoIPMediaSession? EarlyMedia { get; set; }
        public int EarlyMediaPort { get; set; }
        public VoIPMediaSession? TalkMedia { get; set; }
        public HoldableAudioEndPoint? AudioSource { get; set; }
        public CancellationTokenSource? DropCts { get; set; }

        /// <summary>
        /// The fax label wins over the outbound one. The number is the shared sequence, so inbound,
        /// outbound and fax calls never share an Id.
        /// </summary>
        public string Label => IsFax ? $"[FAX受信#{Id}]" : Outbound ? $"[網→PBX試験発信#{Id}]" : $"[着信#{Id}]";
        public InboundCallInfo ToInfo()
            => new(Id, CallerNumber, DialedNumber, State, RemoteHeld, Outbound, HoldPending, IsFax);
    }

    /// <summary>
    /// Both legs of one loopback, with their three media sessions. Closed is the Interlocked guard
    /// used by EndLoopbackSession.
    /// </summary>
    private sealed class LoopbackSession
    {
        public int Closed;

        public LoopbackSession(SIPUserAgent leg1Agent, SIPUserAgent leg2Agent)
        {
            Leg1Agent = leg1Agent;
            Leg2Agent = leg2Agent;
        }

        public int Id { get; set; }
        public SIPUserAgent Leg1Agent { get; }
        public SIPUserAgent Leg2Agent { get; }
        public VoIPMediaSession? EarlyMedia { get; set; }
        public VoIPMediaSession? Leg1Media { get; set; }
        public VoIPMediaSession? Leg2Media { get; set; }
        public string Label => $"[折り返し試験#{Id}]";
    }

    /// <summary>
    /// One capacity-probe leg. It owns its agent and media, turns SIP events into a
    /// CapacityLegState, and can be stopped once. Busy, Failed and Ended are final, so a late event
    /// cannot change a leg that has finished.
    /// </summary>
    private sealed class LinuxCapacityLeg : ICapacityProbeLeg, IAsyncDisposable
    {
        private readonly int _number;
        private readonly SIPUserAgent _agent;
        private readonly VoIPMediaSession _media;
        private readonly SIPCallDescriptor _descriptor;
        private readonly Action<string> _log;
        private readonly CancellationToken _token;
        private readonly object _gate = new();
        private Task _call = Task.CompletedTask;
        private CapacityLegState _state;
        private bool _stopped;
        private Exception? _stopFailure;
        /// <summary>
        /// Read under the same lock as Update, so a reader always sees a whole state record.
        /// </summary>
        public CapacityLegState State { get { lock (_gate) return _state; } }

        public LinuxCapacityLeg(int number, SIPUserAgent agent, VoIPMediaSession media,
            SIPCallDescriptor descriptor, Action<string> log, CancellationToken token)
        {
            _number = number;
            _agent = agent;
            _media = media;
            _descriptor = descriptor;
            _log = log;
            _token = token;
            // Every leg starts in Calling, with no status code and no detail.
            _state = new CapacityLegState(number, "Calling", null, null);

            agent.ClientCallRinging += (_, response) =>
            {
                // Only a 180 marks the leg Ringing. Other provisional responses, such as 183, are
                // ignored.
                if (response.Status == SIPResponseStatusCodesEnum.Ringing)
                {
                    Update("Ringing", 180, "呼び出し中(RBT)");
                }
            };
            agent.ClientCallAnswered += (_, response) => Update("Answered", (int)response.Status, "応答(通話中)");
            agent.ClientCallFailed += (_, error, response) =>
            {
                int? status = response is not null ? (int)response.Status : null;
                // Both 486 and 600 count as busy. Any other failure, or no response at all, is
                // Failed.
                var busy = status is 486 or 600;
                Update(busy ? "Busy" : "Failed", status, error);
            };
            agent.OnCallHungup += _ => Update("Ended", null, "実機から切断");
        }

        /// <summary>
        /// Starts the INVITE under the lock, so Stop cannot run between the checks and the
        /// assignment of _call. Starting after a stop or a cancel throws.
        /// </summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_stopped)
                {
                    throw new OperationCanceledException("開始前に測定を中止しました。");
                }

                _token.ThrowIfCancellationRequested();
                _call = CallAsync();
            }
        }

        private async Task CallAsync()
        {
            try
            {
                // Ring timeout of 120 seconds. A false result or an exception becomes Failed,
                // unless the leg has already stopped or finished.
                if (!await _agent.Call(_descriptor, _media, 120))
                {
                    Update("Failed", null, "発信が成立しませんでした。");
                }
            }
            catch (Exception ex)
            {
                Update("Failed", null, ex.Message);
            }
        }

        /// <summary>
        /// The first call sends BYE or CANCEL as needed and always closes the media. Later calls
        /// return, or rethrow the first failure wrapped in an IOException, so a failed stop is
        /// never silent.
        /// </summary>
        public void Stop()
        {
            lock (_gate)
            {
                if (_stopped)
                {
                    if (_stopFailure is not null)
                    {
                        throw new IOException("試験呼の切断処理に失敗しました。", _stopFailure);
                    }

                    return;
                }

                // Set before the SIP actions, so Update ignores events they trigger and a repeat
                // Stop returns early.
                _stopped = true;
                try
                {
                    try
                    {
                        if (_agent.IsCallActive)
                        {
                            LinuxSipSessionTimers.WithAgent(_agent, static agent => agent.Hangup());
                        }
                        else if (_agent.IsCalling || _agent.IsRinging)
                        {
                            _agent.Cancel();
                        }
                    }
                    finally
                    {
                        // The media is closed even when Hangup or Cancel throws.
                        _media.Close("capacity-test-ended");
                    }
                }
                catch (Exception ex)
                {
                    _stopFailure = ex;
                    throw;
                }
            }
        }

        /// <summary>
        /// Stops the leg and then waits up to five seconds for the INVITE task. A longer wait ends
        /// in a TimeoutException from WaitAsync.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try { Stop(); }
            finally { await _call.WaitAsync(TimeSpan.FromSeconds(5)); }
        }

        /// <summary>
        /// Replaces the state unless the leg was stopped or has reached Busy, Failed or Ended.
        /// Logging happens outside the lock, and only for updates that were applied.
        /// </summary>
        private void Update(string state, int? status, string? detail)
        {
            lock (_gate)
            {
                if (_stopped || _state.State is "Busy" or "Failed" or "Ended")
                {
                    return;
                }

                _state = new CapacityLegState(_number, state, status, detail);
            }

            _log($"{_number}本目: {state} / SIP {status?.ToString() ?? "応答なし"} {detail}");
        }
    }

    /// <summary>
    /// States for concurrent-test legs. The tally counts Ringing and Answered as accepted.
    /// </summary>
    private enum ConcurrentCallLegState
    {
        Calling = 0,
        Ringing = 1,
        Answered = 2,
        Busy = 3,
        Failed = 4,
    }
}

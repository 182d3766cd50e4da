namespace HikariDenwaSimulator;

using SIPSorcery.SIP;

/// <summary>
/// The carrier's registrar toward the PBX. It answers REGISTER on the shared transport and keeps
/// one binding per device-side number (DhcpContractedNumber, DhcpAdditionalNumbers). The fault
/// scenarios RegisterAuthFailure (403) and RegisterTimeout (no answer) apply here.
/// </summary>
public sealed class SipRegistrarServer
{
    /// <summary>Expiry granted when the REGISTER names none.</summary>
    private const int DefaultExpirySeconds = 3600;

    private readonly SIPTransport _transport;
    private readonly ScenarioState _scenario;
    private readonly SimulatorConfig _config;
    private readonly object _gate = new();
    /// <summary>Number → contact and the tick count (ms) at which the binding lapses.</summary>
    private readonly Dictionary<string, (SIPURI Contact, long ExpiresAt)> _bindings = new();

    public event Action<string>? OnLog;

    public SipRegistrarServer(SIPTransport transport, ScenarioState scenario, SimulatorConfig config)
    {
        _transport = transport;
        _scenario = scenario;
        _config = config;
        transport.SIPTransportRequestReceived += OnRequest;
    }

    /// <summary>True while any device-side number has a binding that has not expired.</summary>
    public bool IsRegistered => Current() is not null;

    /// <summary>The registered number; the contracted number wins when several are bound.</summary>
    public string? RegisteredNumber => Current()?.Number;

    /// <summary>Where calls to the PBX go: the Contact of the registered number.</summary>
    public SIPURI? RegisteredContact => Current()?.Contact;

    private (string Number, SIPURI Contact)? Current()
    {
        lock (_gate)
        {
            var now = Environment.TickCount64;
            foreach (var number in DeviceNumbers())
            {
                if (_bindings.TryGetValue(number, out var binding) && binding.ExpiresAt > now)
                {
                    return (number, binding.Contact);
                }
            }

            return null;
        }
    }

    private IEnumerable<string> DeviceNumbers()
        => new[] { _config.DhcpContractedNumber }.Concat(_config.DhcpAdditionalNumbers ?? [])
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim());

    private Task OnRequest(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request)
    {
        if (request.Method != SIPMethodsEnum.REGISTER)
        {
            return Task.CompletedTask;
        }

        var number = request.Header.To?.ToURI?.User ?? "";
        var source = remoteEndPoint.GetIPEndPoint(false);
        switch (_scenario.Current)
        {
            case FaultScenario.RegisterTimeout:
                OnLog?.Invoke($"[REGISTER] {number} ({source}) に応答しません（RegisterTimeoutシナリオ）。");
                return Task.CompletedTask;
            case FaultScenario.RegisterAuthFailure:
                lock (_gate)
                {
                    _bindings.Remove(number);
                }

                OnLog?.Invoke($"[REGISTER] {number} ({source}) に403 Forbiddenを返しました（RegisterAuthFailureシナリオ）。登録しません。");
                return _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Forbidden, null), false);
        }

        if (!DeviceNumbers().Contains(number))
        {
            OnLog?.Invoke($"[REGISTER] {number} ({source}) は実機側番号として設定されていないため404を返しました。");
            return _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.NotFound, null), false);
        }

        var contact = request.Header.Contact?.FirstOrDefault();
        var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
        if (contact?.ContactURI is null)
        {
            // A REGISTER without Contact only asks for the current binding.
            lock (_gate)
            {
                if (_bindings.TryGetValue(number, out var binding) && binding.ExpiresAt > Environment.TickCount64)
                {
                    var remaining = (int)((binding.ExpiresAt - Environment.TickCount64 + 999) / 1000);
                    response.Header.Contact = [new SIPContactHeader(null, binding.Contact)];
                    response.Header.Expires = remaining;
                }
            }

            OnLog?.Invoke($"[REGISTER] {number} の登録内容の問い合わせに200 OKを返しました。");
            return _transport.SendResponseAsync(response, false);
        }

        // The contact's own expires parameter wins over the Expires header.
        var expires = contact.Expires >= 0 ? contact.Expires : request.Header.Expires >= 0 ? request.Header.Expires : DefaultExpirySeconds;
        if (expires == 0)
        {
            lock (_gate)
            {
                _bindings.Remove(number);
            }

            response.Header.Expires = 0;
            OnLog?.Invoke($"[REGISTER] {number} の登録を解除しました（Expires: 0）。");
            return _transport.SendResponseAsync(response, false);
        }

        var contactUri = contact.ContactURI.CopyOf();
        lock (_gate)
        {
            _bindings[number] = (contactUri, Environment.TickCount64 + expires * 1000L);
        }

        response.Header.Contact = [new SIPContactHeader(null, contactUri) { Expires = expires }];
        response.Header.Expires = expires;
        OnLog?.Invoke($"[REGISTER] {number} を登録しました（Contact: {contactUri}、有効期限{expires}秒、送信元 {source}）。");
        return _transport.SendResponseAsync(response, false);
    }
}

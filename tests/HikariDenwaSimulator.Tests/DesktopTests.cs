using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace HikariDenwaSimulator.Tests;

// The Desktop program as its users run it: out/HikariDenwaSimulator.Desktop.dll started from a
// working folder holding appsettings.json, reached over HTTP on 127.0.0.1 with the token it
// publishes. The PBX side is a few raw SIP lines over UDP from 127.0.0.2.
public sealed class DesktopTests
{
    internal static readonly string Repo = FindRepo();

    private static string FindRepo()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "tools", "check.sh"))) return dir.FullName;
        throw new DirectoryNotFoundException("tools/check.sh");
    }

    [Fact]
    public async Task StartPublishesTokenAndRefusesForeignRequests()
    {
        using var desktop = new Desktop(18761, 15161);
        var check = Desktop.Run(desktop.Dir, "--check-startup", "--port=18761");
        Assert.Contains("画面ファイルを確認しました", check);
        Assert.False(File.Exists(desktop.TokenFile));

        await desktop.StartAsync();
        var unauthorized = await desktop.Send(HttpMethod.Get, "/api/state", token: false);
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
        Assert.Contains("起動メニューから開き直してください", await unauthorized.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, (await desktop.Send(HttpMethod.Post, "/api/stop", local: false)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await desktop.Send(HttpMethod.Post, "/api/stop", edit: r => r.Headers.Add("Origin", "http://evil.example"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await desktop.Send(HttpMethod.Get, "/api/state", edit: r => r.Headers.Host = "localhost:18761")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await desktop.Send(HttpMethod.Post, "/api/stop")).StatusCode);

        desktop.Stop();
        Assert.False(File.Exists(desktop.TokenFile));
    }

    [Fact]
    public async Task StateAndAbout()
    {
        using var desktop = new Desktop(18762, 15162);
        await desktop.StartAsync();
        var state = await desktop.State();
        Assert.False(state.GetProperty("Running").GetBoolean());
        Assert.Equal("Idle", state.GetProperty("Session").GetProperty("Phase").GetString());
        Assert.Equal(15162, state.GetProperty("Config").GetProperty("ListenPort").GetInt32());
        Assert.Contains("InviteBusy", state.GetProperty("Scenarios").EnumerateArray().Select(s => s.GetString()));
        var about = await (await desktop.Send(HttpMethod.Get, "/api/about")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(desktop.ProcessId, about.GetProperty("ProcessId").GetInt32());
    }

    [Fact]
    public async Task SettingsAreSavedRefusedWhileRunningAndLoadAgain()
    {
        using var desktop = new Desktop(18763, 15163);
        await desktop.StartAsync();
        var config = (await desktop.State()).GetProperty("Config").Deserialize<JsonObject>()!;
        config["ContractedChannelCount"] = 7;
        await desktop.Post("/api/settings", config);
        await desktop.Post("/api/start");
        var refused = await desktop.Send(HttpMethod.Post, "/api/settings", config);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("設定を変更する前に", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Error").GetString());
        await desktop.Post("/api/stop");

        desktop.Stop();
        Assert.Equal(7, HikariDenwaSimulator.ConfigurationCheck.Load(Path.Combine(desktop.Dir, "appsettings.json")).ContractedChannelCount);
        await desktop.StartAsync();
        var state = await desktop.State();
        Assert.Equal(7, state.GetProperty("Config").GetProperty("ContractedChannelCount").GetInt32());
        Assert.DoesNotContain(state.GetProperty("Logs").EnumerateArray(), line => line.GetString()!.Contains("設定を読み込めませんでした"));
    }

    [Fact]
    public async Task StartAndStopSipListening()
    {
        using var desktop = new Desktop(18764, 15164);
        await desktop.StartAsync();
        await desktop.Post("/api/start");
        Assert.True((await desktop.State()).GetProperty("Running").GetBoolean());
        using var pbx = new Pbx(desktop.SipPort);
        Assert.Equal(200, (await pbx.RegisterAsync()).Status);
        Assert.True((await desktop.State()).GetProperty("Registered").GetBoolean());
        await desktop.Post("/api/stop");
        Assert.False((await desktop.State()).GetProperty("Running").GetBoolean());
        pbx.Send(pbx.Request("OPTIONS", "0698765432", Pbx.Id(), 1));
        await Assert.ThrowsAnyAsync<TimeoutException>(() => pbx.ReceiveAsync(_ => true, 2));
    }

    [Fact]
    public async Task CallsAreAnsweredHeldHungUpAndPlaced()
    {
        using var desktop = new Desktop(18765, 15165);
        await desktop.StartAsync();
        var bad = await desktop.Send(HttpMethod.Post, "/api/scenario", new { Name = "Nothing" });
        Assert.Equal("シナリオが不正です。", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Error").GetString());
        await desktop.Post("/api/scenario", new { Name = "Normal" });
        await desktop.Post("/api/start");
        using var pbx = new Pbx(desktop.SipPort);
        Assert.Equal(200, (await pbx.RegisterAsync()).Status);

        var callId = Pbx.Id();
        pbx.Send(pbx.Invite(callId, "0698765432"));
        var ringing = await pbx.ReceiveAsync(m => m.Status == 180);
        var id = (await desktop.UntilAsync(s => Call(s).Contains("着信中"))).GetProperty("Calls")[0].GetProperty("Id").GetInt32();
        await desktop.Post("/api/answer", new { Id = id });
        var ok = await pbx.ReceiveAsync(m => m.Status == 200 && m.Header("CSeq").EndsWith("INVITE"));
        Assert.Contains("m=audio", ok.Body);
        pbx.Send(pbx.Ack(ok));
        await desktop.UntilAsync(s => Call(s).Contains("通話中"));

        await desktop.Post("/api/hold", new { Id = id });
        var hold = await pbx.ReceiveAsync(m => m.Method == "INVITE");
        Assert.Contains("a=sendonly", hold.Body);
        pbx.Send(Pbx.Response(hold, 200, "OK", pbx.Sdp()));
        await desktop.UntilAsync(s => Call(s).Contains("保留中"));

        await desktop.Post("/api/hangup", new { Id = id });
        var bye = await pbx.ReceiveAsync(m => m.Method == "BYE");
        Assert.Equal(callId, bye.Header("Call-ID"));
        pbx.Send(Pbx.Response(bye, 200, "OK"));
        await desktop.UntilAsync(s => s.GetProperty("Calls").GetArrayLength() == 0);

        await desktop.Post("/api/call", new { Destination = "0312345678", Caller = "0698765432", Presentation = "Anonymous" });
        var invite = await pbx.ReceiveAsync(m => m.Method == "INVITE");
        Assert.StartsWith("INVITE sip:0312345678@127.0.0.2", invite.FirstLine);
        Assert.Contains("anonymous", invite.Header("From"));
        Assert.Equal("id", invite.Header("Privacy"));
        pbx.Send(Pbx.Response(invite, 486, "Busy Here"));
        await pbx.ReceiveAsync(m => m.Method == "ACK");
        await desktop.Post("/api/stop");
    }

    [Fact]
    public async Task CapacityIsMeasuredAndStopped()
    {
        // The measurement needs the network simulation running, which needs a NIC of its own:
        // a veth pair whose far end sits in a namespace made here.
        const string ns = "hkdesk-pbx";
        Sh($"ip netns del {ns} 2>/dev/null; ip link del hkd0 2>/dev/null; ip netns add {ns} && ip link add hkd0 type veth peer name hkd1 netns {ns} && " +
           $"ip addr add 10.77.0.1/24 dev hkd0 && ip link set hkd0 up && ip -n {ns} link set hkd1 up");
        try
        {
            using var desktop = new Desktop(18766, 15166, c =>
            {
                c["NetworkInterfaceName"] = "hkd0"; c["ListenAddress"] = "10.77.0.1"; c["DhcpSimulatorAddress"] = "10.77.0.1";
                c["DhcpOfferedClientAddress"] = "10.77.0.2"; c["DhcpListenPort"] = 16767;
            });
            await desktop.StartAsync();
            await desktop.Post("/api/network/start");
            await desktop.UntilAsync(s => s.GetProperty("NetworkRunning").GetBoolean() && !s.GetProperty("NetworkBusy").GetBoolean(), 60);
            await desktop.Post("/api/start");
            using var pbx = new Pbx(desktop.SipPort, "10.77.0.1");
            Assert.Equal(200, (await pbx.RegisterAsync()).Status);

            // The PBX rings for the first two calls and is busy after them.
            var accept = 2; var invites = 0; var cancels = 0;
            using var stop = new CancellationTokenSource();
            var responder = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    Sip m;
                    try { m = await pbx.ReceiveAsync(_ => true, 1); } catch (TimeoutException) { continue; }
                    if (m.Method == "INVITE") pbx.Send(++invites <= accept ? Pbx.Response(m, 180, "Ringing") : Pbx.Response(m, 486, "Busy Here"));
                    else if (m.Method == "CANCEL") { cancels++; pbx.Send(Pbx.Response(m, 200, "OK")); pbx.Send(Pbx.Response(m, 487, "Request Terminated", method: "INVITE")); }
                    else if (m.Method == "BYE") pbx.Send(Pbx.Response(m, 200, "OK"));
                }
            });
            try
            {
                var input = new { Destination = "0312345678", Caller = "0698765432", MaxCalls = 5, HoldSeconds = 0, IgnoreContractLimit = true, Presentation = "Notify" };
                await desktop.Post("/api/capacity/start", input);
                var done = (await desktop.UntilAsync(s => !s.GetProperty("CapacityTest").GetProperty("Running").GetBoolean(), 60)).GetProperty("CapacityTest");
                var result = done.GetProperty("Result");
                Assert.Equal("Measured", result.GetProperty("Outcome").GetString());
                Assert.Equal(2, result.GetProperty("Accepted").GetInt32());
                Assert.Equal(3, result.GetProperty("BusyAt").GetInt32());
                var record = Path.Combine(desktop.Dir, "logs", done.GetProperty("ReportFile").GetString()!);
                Assert.Equal("Measured", JsonNode.Parse(File.ReadAllText(record))!["Result"]!["Outcome"]!.GetValue<string>());
                await desktop.UntilAsync(s => cancels == 2);

                accept = 100; invites = 0; cancels = 0;
                await desktop.Post("/api/capacity/start", input with { HoldSeconds = 30 });
                await desktop.UntilAsync(s => invites >= 2, 30);
                await desktop.Post("/api/capacity/stop");
                done = (await desktop.UntilAsync(s => !s.GetProperty("CapacityTest").GetProperty("Running").GetBoolean(), 60)).GetProperty("CapacityTest");
                Assert.Equal("Cancelled", done.GetProperty("Result").GetProperty("Outcome").GetString());
                await desktop.UntilAsync(s => cancels == invites);
            }
            finally { stop.Cancel(); await responder.WaitAsync(TimeSpan.FromSeconds(5)); }
            await desktop.Post("/api/stop");
            await desktop.Post("/api/network/stop");
            await desktop.UntilAsync(s => !s.GetProperty("NetworkRunning").GetBoolean() && !s.GetProperty("NetworkBusy").GetBoolean(), 30);
        }
        finally { Sh($"ip link del hkd0; ip netns del {ns}"); }
    }

    [Fact]
    public async Task ScreenOpenedByTheLauncherShowsStateAndDrivesTheProgram()
    {
        using var desktop = new Desktop(18767, 15167);
        await desktop.StartAsync();
        var profile = Directory.CreateTempSubdirectory("hikari-chromium-");
        var chromium = $"/usr/bin/chromium --headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --user-data-dir={profile.FullName}";
        try
        {
            // Without the token the page shows the program's 401 text.
            var dom = Desktop.Run(desktop.Dir, "/usr/bin/timeout", "60", "sh", "-c", $"{chromium} --virtual-time-budget=5000 --dump-dom http://127.0.0.1:18767/ 2>/dev/null");
            Assert.Contains("利用者の認証情報を確認できません。起動メニューから開き直してください。", dom);

            // The launcher opens the screen through xdg-open, which runs $BROWSER with the address.
            var launcher = new ProcessStartInfo("sh", [Path.Combine(Repo, "tools", "open-screen.sh"), "18767"]) { WorkingDirectory = desktop.Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            launcher.Environment["BROWSER"] = chromium + " --remote-debugging-port=0";
            launcher.Environment.Remove("DISPLAY"); launcher.Environment.Remove("WAYLAND_DISPLAY");
            using var browser = Process.Start(launcher)!;
            try
            {
                var portFile = Path.Combine(profile.FullName, "DevToolsActivePort");
                await Until(() => File.Exists(portFile) && File.ReadAllLines(portFile).Length > 1, "DevToolsActivePort", 30);
                using var page = await Cdp.OpenAsync(int.Parse(File.ReadAllLines(portFile)[0]));
                Assert.StartsWith($"http://127.0.0.1:18767/#{desktop.Token}", await page.EvalAsync("location.href"));
                await Until(async () => await page.EvalAsync("document.getElementById('running').textContent") == "停止中", "screen state", 15);
                Assert.Equal("Idle", await page.EvalAsync("document.getElementById('session-phase').textContent"));

                // Controls reach their endpoints; a refusal's {Error} is shown.
                await page.EvalAsync("document.getElementById('sip-start').click()");
                await Until(async () => (await desktop.State()).GetProperty("Running").GetBoolean(), "SIP start from the screen", 15);
                await page.EvalAsync("document.getElementById('scenario').value='InviteBusy'; document.getElementById('scenario-set').click()");
                await Until(async () => (await desktop.State()).GetProperty("Scenario").GetString() == "InviteBusy", "scenario from the screen", 15);
                await page.EvalAsync("document.getElementById('settings-save').click()");
                await Until(async () => (await page.EvalAsync("document.getElementById('error').textContent")).Contains("設定を変更する前に"), "error shown", 15);
                await page.EvalAsync("document.getElementById('network-plan').click()");
                await Until(async () => (await page.EvalAsync("document.getElementById('error').textContent")).Contains("試験専用NIC名"), "plan error shown", 15);
                await page.EvalAsync("document.getElementById('sip-stop').click()");
                await Until(async () => !(await desktop.State()).GetProperty("Running").GetBoolean(), "SIP stop from the screen", 15);
            }
            finally { browser.Kill(true); browser.WaitForExit(10000); }
        }
        finally { profile.Delete(true); }
    }

    private static string Call(JsonElement state) => state.GetProperty("Calls") is { } calls && calls.GetArrayLength() > 0 ? calls[0].GetProperty("Display").GetString()! : "";

    internal static void Sh(string command) => Desktop.Run(Path.GetTempPath(), "sh", "-c", command);

    internal static async Task Until(Func<Task<bool>> probe, string what, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await probe())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("待ち切れません: " + what);
            await Task.Delay(200);
        }
    }
    internal static Task Until(Func<bool> probe, string what, int seconds) => Until(() => Task.FromResult(probe()), what, seconds);
}

internal sealed class Desktop : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("hikari-desktop-").FullName;
    public readonly int Port, SipPort;
    public string Token = "";
    public int ProcessId => _process!.Id;
    public string TokenFile => Path.Combine(Dir, "logs", $"local-api-{Port}.json");
    private Process? _process;
    private readonly StringBuilder _output = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public Desktop(int port, int sipPort, Action<JsonObject>? edit = null)
    {
        Port = port; SipPort = sipPort;
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(DesktopTests.Repo, "appsettings.template.json")))!.AsObject();
        config["ListenPort"] = sipPort; config["DhcpListenPort"] = sipPort + 1000;
        edit?.Invoke(config);
        File.WriteAllText(Path.Combine(Dir, "appsettings.json"), config.ToJsonString());
    }

    private static ProcessStartInfo Info(string dir, string file, params string[] args)
    {
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["XDG_CONFIG_HOME"] = Path.Combine(DesktopTests.Repo, "stubs");
        return info;
    }

    // Runs a command to its end (at most 90 s) and returns its output.
    public static string Run(string dir, string file, params string[] args)
    {
        if (file.StartsWith("--")) { args = [Path.Combine(DesktopTests.Repo, "out", "HikariDenwaSimulator.Desktop.dll"), file, .. args]; file = "dotnet"; }
        using var process = Process.Start(Info(dir, file, args))!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(90000)) { process.Kill(true); throw new TimeoutException(file); }
        return output.Result + error.Result;
    }

    public async Task StartAsync()
    {
        _process = Process.Start(Info(Dir, "dotnet", Path.Combine(DesktopTests.Repo, "out", "HikariDenwaSimulator.Desktop.dll"), $"--port={Port}"))!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
        await DesktopTests.Until(() => File.Exists(TokenFile) || _process.HasExited, "token file", 60);
        Assert.False(_process.HasExited, _output.ToString());
        Token = JsonNode.Parse(File.ReadAllText(TokenFile))!["Token"]!.GetValue<string>();
    }

    // SIGTERM, as Ctrl+C or a service stop would; the program removes its token file on the way out.
    public void Stop()
    {
        Run(Dir, "kill", "-TERM", _process!.Id.ToString());
        Assert.True(_process.WaitForExit(30000), "終了しません");
        _process.Dispose(); _process = null;
    }

    public Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body = null, bool token = true, bool local = true, Action<HttpRequestMessage>? edit = null)
    {
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{Port}{path}");
        if (token) request.Headers.Authorization = new("Bearer", Token);
        if (local && method != HttpMethod.Get) request.Headers.Add("X-Hikari-Local", "1");
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType());
        edit?.Invoke(request);
        return _http.SendAsync(request);
    }

    public async Task Post(string path, object? body = null)
    {
        var response = await Send(HttpMethod.Post, path, body);
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }

    public async Task<JsonElement> State() => await (await Send(HttpMethod.Get, "/api/state")).Content.ReadFromJsonAsync<JsonElement>();

    public async Task<JsonElement> UntilAsync(Func<JsonElement, bool> probe, int seconds = 15)
    {
        JsonElement last = default;
        try { await DesktopTests.Until(async () => probe(last = await State()), "state", seconds); }
        catch (TimeoutException) { throw new TimeoutException("状態が変わりません: " + last); }
        return last;
    }

    public void Dispose()
    {
        _http.Dispose();
        if (_process is { HasExited: false }) { _process.Kill(true); _process.WaitForExit(10000); }
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

internal sealed record Sip(string FirstLine, string[] Headers, string Body)
{
    public string Method => FirstLine.StartsWith("SIP/2.0") ? "" : FirstLine.Split(' ')[0];
    public int Status => FirstLine.StartsWith("SIP/2.0") ? int.Parse(FirstLine.Split(' ')[1]) : 0;
    public string Header(string name) => Headers.FirstOrDefault(h => h.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..].Trim() ?? "";
}

// The PBX side: one UDP socket on 127.0.0.2 speaking plain SIP text, and an RTP socket that
// takes whatever media arrives.
internal sealed class Pbx : IDisposable
{
    private readonly UdpClient _sip = new(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
    private readonly UdpClient _rtp = new(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
    private readonly IPEndPoint _simulator;
    public int Port => ((IPEndPoint)_sip.Client.LocalEndPoint!).Port;

    public Pbx(int sipPort, string address = "127.0.0.1")
    {
        _simulator = new(IPAddress.Parse(address), sipPort);
        _ = Task.Run(async () => { try { while (true) await _rtp.ReceiveAsync(); } catch (Exception) { } });
    }

    public static string Id() => Guid.NewGuid().ToString("N")[..16];

    public string Request(string method, string user, string callId, int cseq, string? body = null, string extra = "") =>
        $"{method} sip:{(method == "REGISTER" ? "" : user + "@")}{_simulator} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.2:{Port};branch=z9hG4bK{Id()};rport\r\nMax-Forwards: 70\r\n" +
        $"From: <sip:0312345678@{_simulator.Address}>;tag={callId[..8]}\r\nTo: <sip:{user}@{_simulator.Address}>\r\nCall-ID: {callId}\r\nCSeq: {cseq} {method}\r\n" +
        $"Contact: <sip:0312345678@127.0.0.2:{Port}>\r\n{extra}" + Content(body);

    private static string Content(string? body) =>
        body is null ? "Content-Length: 0\r\n\r\n" : $"Content-Type: application/sdp\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";

    public string Sdp() => $"v=0\r\no=- 1 1 IN IP4 127.0.0.2\r\ns=-\r\nc=IN IP4 127.0.0.2\r\nt=0 0\r\nm=audio {((IPEndPoint)_rtp.Client.LocalEndPoint!).Port} RTP/AVP 0 101\r\n" +
        "a=rtpmap:0 PCMU/8000\r\na=rtpmap:101 telephone-event/8000\r\na=fmtp:101 0-16\r\na=sendrecv\r\n";

    public string Invite(string callId, string user) => Request("INVITE", user, callId, 1, Sdp());

    public static string Response(Sip request, int status, string reason, string? body = null, string? method = null)
    {
        var lines = new StringBuilder($"SIP/2.0 {status} {reason}\r\n");
        foreach (var h in request.Headers.Where(h => h.StartsWith("Via:") || h.StartsWith("From:") || h.StartsWith("Call-ID:")))
            lines.Append(h).Append("\r\n");
        var to = request.Header("To");
        lines.Append("To: ").Append(to.Contains("tag=") || status == 100 ? to : to + ";tag=pbx" + request.Header("Call-ID").GetHashCode().ToString("x")).Append("\r\n");
        var cseq = request.Header("CSeq");
        lines.Append("CSeq: ").Append(method is null ? cseq : cseq.Split(' ')[0] + " " + method).Append("\r\n");
        lines.Append("Contact: <sip:0312345678@127.0.0.2>\r\n");
        return lines + Content(body);
    }

    public string Ack(Sip ok) =>
        $"ACK {ok.Header("Contact").Split('<', '>')[1]} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.2:{Port};branch=z9hG4bK{Id()}\r\nMax-Forwards: 70\r\n" +
        $"From: {ok.Header("From")}\r\nTo: {ok.Header("To")}\r\nCall-ID: {ok.Header("Call-ID")}\r\nCSeq: {ok.Header("CSeq").Split(' ')[0]} ACK\r\nContent-Length: 0\r\n\r\n";

    public async Task<Sip> RegisterAsync()
    {
        Send(Request("REGISTER", "0312345678", Id(), 1, extra: "Expires: 3600\r\n"));
        return await ReceiveAsync(m => m.Header("CSeq").EndsWith("REGISTER") && m.Status >= 200);
    }

    public void Send(string message) => _sip.Send(Encoding.UTF8.GetBytes(message), _simulator);

    public async Task<Sip> ReceiveAsync(Func<Sip, bool> wanted, int seconds = 10)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        while (true)
        {
            UdpReceiveResult datagram;
            try { datagram = await _sip.ReceiveAsync(timeout.Token); }
            catch (OperationCanceledException) { throw new TimeoutException("SIPの受信待ちが時間切れです。"); }
            var text = Encoding.UTF8.GetString(datagram.Buffer);
            var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var lines = text[..(split < 0 ? text.Length : split)].Split("\r\n");
            var message = new Sip(lines[0], lines[1..], split < 0 ? "" : text[(split + 4)..]);
            // Requests the test is not waiting for still get their answer, as a PBX would give.
            if (wanted(message)) return message;
            if (message.Method is "OPTIONS" or "UPDATE") Send(Response(message, 200, "OK", message.Method == "UPDATE" && message.Body.Length > 0 ? Sdp() : null));
        }
    }

    public void Dispose() { _sip.Dispose(); _rtp.Dispose(); }
}

// The smallest Chrome DevTools Protocol client: one page target, Runtime.evaluate.
internal sealed class Cdp : IDisposable
{
    private readonly ClientWebSocket _socket = new();
    private int _id;

    public static async Task<Cdp> OpenAsync(int port)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        string? url = null;
        await DesktopTests.Until(async () =>
        {
            var targets = await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{port}/json/list");
            url = targets.EnumerateArray().Where(t => t.GetProperty("type").GetString() == "page").Select(t => t.GetProperty("webSocketDebuggerUrl").GetString()).FirstOrDefault();
            return url is not null;
        }, "page target", 15);
        var cdp = new Cdp();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await cdp._socket.ConnectAsync(new Uri(url!), timeout.Token);
        return cdp;
    }

    public async Task<string> EvalAsync(string expression)
    {
        var id = ++_id;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var request = JsonSerializer.SerializeToUtf8Bytes(new { id, method = "Runtime.evaluate", @params = new { expression, returnByValue = true } });
        await _socket.SendAsync(request, WebSocketMessageType.Text, true, timeout.Token);
        var buffer = new byte[1 << 20];
        while (true)
        {
            var length = 0; ValueWebSocketReceiveResult part;
            do { part = await _socket.ReceiveAsync(buffer.AsMemory(length), timeout.Token); length += part.Count; } while (!part.EndOfMessage);
            var reply = JsonDocument.Parse(buffer.AsMemory(0, length)).RootElement;
            if (reply.TryGetProperty("id", out var replyId) && replyId.GetInt32() == id)
                return reply.GetProperty("result").GetProperty("result").TryGetProperty("value", out var value) ? value.ToString() : "";
        }
    }

    public void Dispose() => _socket.Dispose();
}

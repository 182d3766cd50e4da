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

/// <summary>
/// The Desktop program as its users run it: out/HikariDenwaSimulator.Desktop.dll started from a
/// working folder holding appsettings.json, reached over HTTP on 127.0.0.1 with the token it
/// publishes. The PBX side is raw SIP over UDP from 127.0.0.2.
/// </summary>
public sealed class DesktopTests
{
    /// <summary>
    /// Resolved once, when the class is first used. Desktop.Dll, the launcher script, the config
    /// template and the stubs folder are all found relative to it.
    /// </summary>
    internal static readonly string Repo = FindRepo();

    private static string FindRepo()
    {
        // Walks upward from the test output folder to the first ancestor that holds
        // tools/check.sh. The root folder's Parent is null, which ends the loop.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "tools", "check.sh"))) return dir.FullName;
        // Reached only when no ancestor has the marker file. Because Repo is a static field
        // initializer, this failure stops every test in the class from running.
        throw new DirectoryNotFoundException("tools/check.sh");
    }

    [Fact]
    public async Task StartPublishesTokenAndRefusesForeignRequests()
    {
        // The constructor writes appsettings.json into a fresh temp folder before any process
        // runs, so the startup check below reads that file.
        using var desktop = new Desktop(18761, 15161);
        // --check-startup runs the program to completion and returns its combined stdout and
        // stderr, which must include the expected confirmation text.
        Assert.Contains("画面ファイルを確認しました", Desktop.Run(desktop.Dir, "dotnet", Desktop.Dll, "--check-startup", "--port=18761"));
        // The check run must not leave a token file behind; only the long-running start publishes
        // one.
        Assert.False(File.Exists(desktop.TokenFile));

        await desktop.StartAsync();
        // token: false leaves out the Authorization header, so the API answers 401 with a body
        // carrying the expected hint text.
        var unauthorized = await desktop.Send(HttpMethod.Get, "/api/state", token: false);
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
        Assert.Contains("起動メニューから開き直してください", await unauthorized.Content.ReadAsStringAsync());
        // local: false leaves out the X-Hikari-Local header, which Send otherwise adds to every
        // non-GET request, and the POST is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await desktop.Send(HttpMethod.Post, "/api/stop", local: false)).StatusCode);
        // A foreign Origin header makes an otherwise complete POST fail with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await desktop.Send(HttpMethod.Post, "/api/stop", edit: r => r.Headers.Add("Origin", "http://evil.example"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await desktop.Send(HttpMethod.Get, "/api/state", edit: r => r.Headers.Host = "localhost:18761")).StatusCode);
        // The same stop with every header intact succeeds, even though SIP was never started.
        Assert.Equal(HttpStatusCode.OK, (await desktop.Send(HttpMethod.Post, "/api/stop")).StatusCode);

        // Stop sends SIGTERM, and after that graceful exit the token file must be gone.
        desktop.Stop();
        Assert.False(File.Exists(desktop.TokenFile));
    }

    [Fact]
    public async Task StateAndAbout()
    {
        using var desktop = new Desktop(18762, 15162);
        await desktop.StartAsync();
        // A freshly started program reports not running, an Idle session, and the SIP port that
        // the constructor wrote into ListenPort.
        var state = await desktop.State();
        Assert.False(state.GetProperty("Running").GetBoolean());
        Assert.Equal("Idle", state.GetProperty("Session").GetProperty("Phase").GetString());
        Assert.Equal(15162, state.GetProperty("Config").GetProperty("ListenPort").GetInt32());
        // ProcessId from /api/about must equal the process this helper started, so the answers
        // come from this instance and not from something else on the port.
        var about = await (await desktop.Send(HttpMethod.Get, "/api/about")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(desktop.ProcessId, about.GetProperty("ProcessId").GetInt32());
    }

    [Fact]
    public async Task SettingsAreSavedRefusedWhileRunningAndLoadAgain()
    {
        using var desktop = new Desktop(18763, 15163);
        await desktop.StartAsync();
        // The whole Config object is sent back, so the POST carries every field with only
        // ContractedChannelCount changed.
        var config = (await desktop.State()).GetProperty("Config").Deserialize<JsonObject>()!;
        config["ContractedChannelCount"] = 7;
        await desktop.Post("/api/settings", config);
        await desktop.Post("/api/start");
        // While SIP is running the same save is refused with 400, and Refused returns the error
        // text.
        Assert.Contains("設定を変更する前に", await desktop.Refused("/api/settings", config));
        await desktop.Post("/api/stop");

        // The file is read directly after the process has exited, so the value must have been
        // written to disk and not only kept in memory.
        desktop.Stop();
        Assert.Equal(7, ConfigurationCheck.Load(Path.Combine(desktop.Dir, "appsettings.json")).ContractedChannelCount);
        // A second start in the same folder must load the saved value, and its log must not
        // contain the listed error text.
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
        using var pbx = new Pbx(desktop.SipPort);
        Assert.Equal(200, (await pbx.RegisterAsync()).Status);
        Assert.True((await desktop.State()).GetProperty("Registered").GetBoolean());
        await desktop.Post("/api/stop");
        Assert.False((await desktop.State()).GetProperty("Running").GetBoolean());
        // After stop, an OPTIONS sent to the old port gets no answer, so the 2-second receive must
        // time out.
        pbx.Send(pbx.Request("OPTIONS", "0698765432", Pbx.Id()));
        await Assert.ThrowsAsync<TimeoutException>(() => pbx.ReceiveAsync(_ => true, 2));
    }

    [Fact]
    public async Task CallsAreAnsweredHeldHungUpAndPlaced()
    {
        using var desktop = new Desktop(18765, 15165);
        await desktop.StartAsync();
        // An unknown scenario name is refused with 400 and this exact error text.
        Assert.Equal("シナリオが不正です。", await desktop.Refused("/api/scenario", new { Name = "Nothing" }));
        await desktop.Post("/api/scenario", new { Name = "Normal" });
        await desktop.Post("/api/start");
        using var pbx = new Pbx(desktop.SipPort);
        Assert.Equal(200, (await pbx.RegisterAsync()).Status);

        var callId = Pbx.Id();
        pbx.Send(pbx.Request("INVITE", "0698765432", callId, pbx.Sdp()));
        await pbx.ReceiveAsync(m => m.Status == 180);
        // The call id used by the API is taken from the first entry in Calls once its Display
        // shows the ringing text. Call returns an empty string while the list is empty, so the
        // probe keeps polling.
        var id = (await desktop.UntilAsync(s => Call(s).Contains("着信中"))).GetProperty("Calls")[0].GetProperty("Id").GetInt32();
        await desktop.Post("/api/answer", new { Id = id });
        // Only the 200 whose CSeq ends in INVITE counts. OPTIONS and UPDATE that arrive on the way
        // are answered inside ReceiveAsync and skipped.
        var ok = await pbx.ReceiveAsync(m => m.Status == 200 && m.Header("CSeq").EndsWith("INVITE"));
        Assert.Contains("m=audio", ok.Body);
        // The ACK goes to the Contact of the 200 and reuses its Call-ID, CSeq number, From and To.
        pbx.Send(pbx.Ack(ok));
        await desktop.UntilAsync(s => Call(s).Contains("通話中"));

        await desktop.Post("/api/hold", new { Id = id });
        // Hold arrives as a re-INVITE from the simulator whose SDP must be sendonly. The test
        // answers it with 200 and its own SDP.
        var hold = await pbx.ReceiveAsync(m => m.Method == "INVITE");
        Assert.Contains("a=sendonly", hold.Body);
        pbx.Send(Pbx.Response(hold, 200, "OK", pbx.Sdp()));
        await desktop.UntilAsync(s => Call(s).Contains("保留中"));

        await desktop.Post("/api/hangup", new { Id = id });
        // Hangup must send BYE on the original Call-ID, and the call list must be empty once the
        // test has answered 200.
        var bye = await pbx.ReceiveAsync(m => m.Method == "BYE");
        Assert.Equal(callId, bye.Header("Call-ID"));
        pbx.Send(Pbx.Response(bye, 200, "OK"));
        await desktop.UntilAsync(s => s.GetProperty("Calls").GetArrayLength() == 0);

        // With Anonymous presentation, the outgoing INVITE to the registered contact must carry
        // anonymous in From and Privacy: id.
        await desktop.Post("/api/call", new { Destination = "0312345678", Caller = "0698765432", Presentation = "Anonymous" });
        var invite = await pbx.ReceiveAsync(m => m.Method == "INVITE");
        Assert.StartsWith("INVITE sip:0312345678@127.0.0.2", invite.FirstLine);
        Assert.Contains("anonymous", invite.Header("From"));
        Assert.Equal("id", invite.Header("Privacy"));
        // A 486 final response must be acknowledged, so the test waits for the simulator's ACK.
        pbx.Send(Pbx.Response(invite, 486, "Busy Here"));
        await pbx.ReceiveAsync(m => m.Method == "ACK");
    }

    [Fact]
    public async Task CapacityIsMeasuredAndStopped()
    {
        // The measurement needs the network simulation running (pkexec provision), which needs a
        // NIC of its own: a veth pair whose far end sits in a namespace made here.
        const string ns = "hkdesk-pbx";
        Sh($"ip netns del {ns} 2>/dev/null; ip link del hkd0 2>/dev/null; ip netns add {ns} && ip link add hkd0 type veth peer name hkd1 netns {ns} && " +
           $"ip addr add 10.77.0.1/24 dev hkd0 && ip link set hkd0 up && ip -n {ns} link set hkd1 up");
        try
        {
            using var desktop = new Desktop(18766, 15166, c =>
            {
                c["NetworkInterfaceName"] = "hkd0"; c["ListenAddress"] = "10.77.0.1"; c["DhcpSimulatorAddress"] = "10.77.0.1"; c["DhcpOfferedClientAddress"] = "10.77.0.2";
            });
            await desktop.StartAsync();
            await desktop.Post("/api/network/start");
            // Waits up to 60 seconds until NetworkRunning is true and NetworkBusy has cleared.
            await desktop.UntilAsync(s => NetworkIs(s, true), 60);
            await desktop.Post("/api/start");
            using var pbx = new Pbx(desktop.SipPort, "10.77.0.1");
            Assert.Equal(200, (await pbx.RegisterAsync()).Status);

            // The PBX rings for the first `accept` calls and is busy after them.
            int accept = 2, invites = 0, cancels = 0;
            using var stop = new CancellationTokenSource();
            // While the responder runs it is the only reader of the pbx socket. The test body does
            // not receive on it until stop is cancelled. The counters are plain ints written here
            // and read by the polling probes below.
            var responder = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    Sip m;
                    // One-second receive windows let the loop see a cancellation within about a
                    // second.
                    try { m = await pbx.ReceiveAsync(_ => true, 1); } catch (TimeoutException) { continue; }
                    // invites is incremented before the comparison, so with accept = 2 the first
                    // and second INVITE get 180 and the third gets 486, which matches the BusyAt
                    // of 3 checked below. A CANCEL gets a 200, then a 487 whose CSeq names INVITE,
                    // as the final answer to the cancelled INVITE.
                    if (m.Method == "INVITE") pbx.Send(Pbx.Response(m, ++invites <= accept ? 180 : 486, invites <= accept ? "Ringing" : "Busy Here"));
                    else if (m.Method == "CANCEL") { cancels++; pbx.Send(Pbx.Response(m, 200, "OK")); pbx.Send(Pbx.Response(m, 487, "Request Terminated", method: "INVITE")); }
                }
            });
            try
            {
                // MaxCalls 5 with IgnoreContractLimit lets the run place more calls than the
                // contracted count. HoldSeconds 0 is used for the first run.
                var input = new { Destination = "0312345678", Caller = "0698765432", MaxCalls = 5, HoldSeconds = 0, IgnoreContractLimit = true, Presentation = "Notify" };
                await desktop.Post("/api/capacity/start", input);
                // Finished polls until CapacityTest.Running is false and returns that CapacityTest
                // object.
                var done = await Finished(desktop);
                var result = done.GetProperty("Result");
                Assert.Equal("Measured", result.GetProperty("Outcome").GetString());
                Assert.Equal(2, result.GetProperty("Accepted").GetInt32());
                Assert.Equal(3, result.GetProperty("BusyAt").GetInt32());
                // ReportFile is a name inside the logs folder, and the JSON report there must hold
                // the same Accepted count.
                var record = JsonNode.Parse(File.ReadAllText(Path.Combine(desktop.Dir, "logs", done.GetProperty("ReportFile").GetString()!)))!;
                Assert.Equal(2, record["Result"]!["Accepted"]!.GetValue<int>());
                // The two ringing test calls must each be cancelled after the measurement ends.
                await desktop.UntilAsync(s => cancels == 2);

                // A stop cancels the run and every ringing test call.
                accept = 100; invites = 0; cancels = 0;
                // input is an anonymous type, so with makes a copy that changes only HoldSeconds.
                // The raised accept keeps every INVITE ringing instead of busy.
                await desktop.Post("/api/capacity/start", input with { HoldSeconds = 30 });
                // Waits for at least two INVITEs, so the stop arrives while calls are ringing.
                await desktop.UntilAsync(s => invites >= 2, 30);
                await desktop.Post("/api/capacity/stop");
                Assert.Equal("Cancelled", (await Finished(desktop)).GetProperty("Result").GetProperty("Outcome").GetString());
                // However many INVITEs were sent, each one must be followed by a CANCEL.
                await desktop.UntilAsync(s => cancels == invites);
            }
            finally { stop.Cancel(); await responder.WaitAsync(TimeSpan.FromSeconds(5)); }
            // SIP and then the network simulation are stopped, and the test waits until the
            // network is idle before the outer finally deletes the link and the namespace.
            await desktop.Post("/api/stop");
            await desktop.Post("/api/network/stop");
            await desktop.UntilAsync(s => NetworkIs(s, false), 30);
        }
        finally { Sh($"ip link del hkd0; ip netns del {ns}"); }
    }

    [Fact]
    public async Task ScreenOpenedByTheLauncherShowsStateAndDrivesTheProgram()
    {
        using var desktop = new Desktop(18767, 15167);
        await desktop.StartAsync();
        // A fresh profile folder holds the browser's files and DevToolsActivePort apart from other
        // runs. It is deleted in the outer finally.
        var profile = Directory.CreateTempSubdirectory("hikari-chromium-");
        // Chromium keeps its own files under XDG_CONFIG_HOME, which Info points at stubs/.
        var chromium = $"env XDG_CONFIG_HOME={profile.FullName} /usr/bin/chromium --headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
            $"--disable-component-update --disable-sync --user-data-dir={profile.FullName}";
        try
        {
            // Without the token the page shows the program's 401 text.
            var dom = Desktop.Run(desktop.Dir, "timeout", "60", "sh", "-c", $"{chromium} --virtual-time-budget=5000 --dump-dom http://127.0.0.1:18767/ 2>/dev/null");
            Assert.Contains("利用者の認証情報を確認できません。起動メニューから開き直してください。", dom);

            // The launcher opens the address through xdg-open, which runs $BROWSER.
            var launcher = Desktop.Info(desktop.Dir, "sh", Path.Combine(Repo, "tools", "open-screen.sh"), "18767");
            // --remote-debugging-port=0 picks a free port, which the browser writes to
            // DevToolsActivePort in the profile folder.
            launcher.Environment["BROWSER"] = chromium + " --remote-debugging-port=0";
            launcher.Environment.Remove("DISPLAY");
            launcher.Environment.Remove("WAYLAND_DISPLAY");
            // Kill(true) in the finally ends the launcher's whole process tree, the browser
            // included.
            using var browser = Process.Start(launcher)!;
            try
            {
                var portFile = Path.Combine(profile.FullName, "DevToolsActivePort");
                // The first line of DevToolsActivePort is the port. The file is read only once it
                // has a second line, so a partly written file is not used.
                await Until(() => Task.FromResult(File.Exists(portFile) && File.ReadAllLines(portFile).Length > 1), "DevToolsActivePort", 30);
                using var page = await Cdp.OpenAsync(int.Parse(File.ReadAllLines(portFile)[0]));
                // The page target may still be about:blank when the DevTools port is published.
                await Until(async () => (await page.EvalAsync("location.href")).StartsWith($"http://127.0.0.1:18767/#{desktop.Token}"), "launcher's address", 15);
                // The page counts as rendered once its running element shows the stopped text.
                await Until(async () => await page.EvalAsync("$('running').textContent") == "停止中", "screen state", 15);
                Assert.Equal("Idle", await page.EvalAsync("$('session-phase').textContent"));

                // Controls reach their endpoints (app.js's $ is getElementById); a refusal's {Error} is shown.
                await page.EvalAsync("$('sip-start').click()");
                // Each click is confirmed on the program side through /api/state, not only in the
                // page.
                await desktop.UntilAsync(s => s.GetProperty("Running").GetBoolean());
                await page.EvalAsync("$('scenario').value = 'InviteBusy'; $('scenario-set').click()");
                await desktop.UntilAsync(s => s.GetProperty("Scenario").GetString() == "InviteBusy");
                // Saving settings while SIP runs is refused, and the page must show the refusal
                // text in its error element.
                await page.EvalAsync("$('settings-save').click()");
                await Until(async () => (await page.EvalAsync("$('error').textContent")).Contains("設定を変更する前に"), "error shown", 15);
                await page.EvalAsync("$('sip-stop').click()");
                await desktop.UntilAsync(s => !s.GetProperty("Running").GetBoolean());
            }
            finally { browser.Kill(true); browser.WaitForExit(10000); }
        }
        finally { profile.Delete(true); }
    }

    [Fact]
    public async Task FaxOriginalIsUploadedClearedSentAndReceived()
    {
        using var desktop = new Desktop(18768, 15168);
        await desktop.StartAsync();
        // The received list is an empty JSON array in a fresh folder.
        Assert.Equal("[]", await (await desktop.Send(HttpMethod.Get, "/api/fax/received")).Content.ReadAsStringAsync());
        // First a one-page PNG is uploaded and then cleared; afterwards a two-page PDF is
        // uploaded. The state must show the name and page count after each upload, and null and 0
        // after the clear.
        await Upload(desktop, "png16m", ".png", 1);
        Assert.Equal(("original.png", 1), Fax(await desktop.State()));
        await desktop.Post("/api/fax/clear");
        Assert.Equal((null, 0), Fax(await desktop.State()));
        await Upload(desktop, "pdfwrite", ".pdf", 2);

        // The PBX's registration points at the simulator's own fax number, so its own receiver answers.
        await desktop.Post("/api/start");
        using var pbx = new Pbx(desktop.SipPort);
        Assert.Equal(200, (await pbx.RegisterAsync($"sip:0698765433@127.0.0.1:{desktop.SipPort}")).Status);
        await desktop.Post("/api/fax/send", new { Destination = "0312345678", Caller = "0311112222" });
        // The transfer may take up to 90 seconds, and it counts as done when a log line with the
        // expected completion text appears.
        await desktop.UntilAsync(s => s.GetProperty("Logs").EnumerateArray().Any(l => l.GetString()!.Contains("受信完了。2ページ受信")), 90);
        var names = await (await desktop.Send(HttpMethod.Get, "/api/fax/received")).Content.ReadFromJsonAsync<string[]>();
        // Exactly one file must arrive, with a name that ends in the caller number and .tif.
        Assert.EndsWith("_0311112222.tif", Assert.Single(names!));

        var download = await desktop.Send(HttpMethod.Get, "/api/fax/received/" + names![0]);
        Assert.Equal("image/tiff", download.Content.Headers.ContentType?.MediaType);
        var tiff = Path.Combine(desktop.Dir, "download.tif");
        File.WriteAllBytes(tiff, await download.Content.ReadAsByteArrayAsync());
        // The download is written to disk so that FaxTests.LibTiff can count its pages.
        Assert.Equal(2, FaxTests.LibTiff.ReadPages(tiff).Count);
        // Asking for a .txt name must be refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await desktop.Send(HttpMethod.Get, "/api/fax/received/x.txt")).StatusCode);
        desktop.Stop(); // a graceful stop deletes the kept upload
    }

    /// <summary>Renders numbered pages from PostScript with gs (as FaxTests does) and uploads them.</summary>
    private static async Task Upload(Desktop desktop, string device, string extension, int pages)
    {
        // The PostScript draws "FAX n" on each 200 by 100 point page and ends each page with
        // showpage, so a pages value of 2 yields two pages.
        var ps = Path.Combine(desktop.Dir, "original.ps");
        File.WriteAllText(ps, "%!PS\n<< /PageSize [200 100] >> setpagedevice /Helvetica findfont 40 scalefont setfont\n" +
            string.Concat(Enumerable.Range(1, pages).Select(p => $"10 30 moveto (FAX {p}) show showpage\n")));
        var original = Path.Combine(desktop.Dir, "original" + extension);
        // At -r72 one point is one pixel, so raster output is 200 by 100 pixels per page.
        Desktop.Run(desktop.Dir, "/usr/bin/gs", "-q", "-dSAFER", "-dBATCH", "-dNOPAUSE", "-r72", "-sDEVICE=" + device, "-sOutputFile=" + original, ps);
        // The file bytes go in the form field named document, with the rendered file's name.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(original)), "document", Path.GetFileName(original) } };
        var response = await desktop.Send(HttpMethod.Post, "/api/fax/document", edit: r => r.Content = form);
        // On failure the response body becomes the assertion message.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        Assert.Equal(pages, (await desktop.State()).GetProperty("FaxPages").GetInt32());
    }

    /// <summary>
    /// Pairs the document name, null when there is none, with the page count, so a tuple comparison
    /// checks both.
    /// </summary>
    private static (string?, int) Fax(JsonElement s) => (s.GetProperty("FaxDocumentName").GetString(), s.GetProperty("FaxPages").GetInt32());

    private static async Task<JsonElement> Finished(Desktop desktop) =>
        (await desktop.UntilAsync(s => !s.GetProperty("CapacityTest").GetProperty("Running").GetBoolean(), 60)).GetProperty("CapacityTest");

    /// <summary>
    /// True only when the network flag equals the wanted value and no network change is still in
    /// progress.
    /// </summary>
    private static bool NetworkIs(JsonElement s, bool running) => s.GetProperty("NetworkRunning").GetBoolean() == running && !s.GetProperty("NetworkBusy").GetBoolean();

    /// <summary>
    /// Returns the first call's Display, or an empty string when there is no call, so Contains
    /// checks on it fail until a call appears.
    /// </summary>
    private static string Call(JsonElement state) => state.GetProperty("Calls") is var calls && calls.GetArrayLength() > 0 ? calls[0].GetProperty("Display").GetString()! : "";

    /// <summary>
    /// The commands run with the system temp folder as their working directory.
    /// </summary>
    private static void Sh(string command) => Desktop.Run(Path.GetTempPath(), "sh", "-c", command);

    /// <summary>
    /// Probes first, then checks the deadline, then sleeps 200 ms. A probe that passes at once
    /// never waits, and a 15-second limit allows about 75 probes.
    /// </summary>
    internal static async Task Until(Func<Task<bool>> probe, string what, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await probe())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("待ち切れません: " + what);
            await Task.Delay(200);
        }
    }
}

/// <summary>One Desktop program in its own temporary working folder.</summary>
internal sealed class Desktop : IDisposable
{
    public static readonly string Dll = Path.Combine(DesktopTests.Repo, "out", "HikariDenwaSimulator.Desktop.dll");
    /// <summary>
    /// Each instance creates a new temp folder when it is constructed, and Dispose deletes it.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("hikari-desktop-").FullName;
    public readonly int Port, SipPort;
    /// <summary>
    /// Empty until StartAsync reads the token file. Send puts it in the bearer header.
    /// </summary>
    public string Token = "";
    public int ProcessId => _process!.Id;
    /// <summary>
    /// The program publishes one token file per HTTP port under logs in its working folder, e.g.
    /// local-api-18761.json.
    /// </summary>
    public string TokenFile => Path.Combine(Dir, "logs", $"local-api-{Port}.json");
    private Process? _process;
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Each API request may take up to 30 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public Desktop(int port, int sipPort, Action<JsonObject>? edit = null)
    {
        Port = port; SipPort = sipPort;
        // Starts from the repository template and changes only the two ports and whatever edit
        // sets.
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(DesktopTests.Repo, "appsettings.template.json")))!.AsObject();
        // DHCP listens 1000 above the SIP port, e.g. 15161 gives 16161, so tests with different
        // SIP ports never share it.
        config["ListenPort"] = sipPort; config["DhcpListenPort"] = sipPort + 1000;
        edit?.Invoke(config);
        File.WriteAllText(Path.Combine(Dir, "appsettings.json"), config.ToJsonString());
    }

    public static ProcessStartInfo Info(string dir, string file, params string[] args)
    {
        // Both output streams are redirected so that Run and StartAsync can capture them.
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        // Every child, whether dotnet, the launcher or a shell command, gets this config home and
        // a sound file path inside its working folder.
        info.Environment["XDG_CONFIG_HOME"] = Path.Combine(DesktopTests.Repo, "stubs");
        info.Environment["HIKARI_SOUND_FILE"] = Path.Combine(dir, "sound.raw");
        return info;
    }

    /// <summary>Runs a command to its end (at most 90 s) and returns its output.</summary>
    public static string Run(string dir, string file, params string[] args)
    {
        using var process = Process.Start(Info(dir, file, args))!;
        // Both streams are drained at the same time before waiting, so a full pipe cannot stall
        // the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        // On timeout the whole process tree is killed, and the TimeoutException names the command.
        if (!process.WaitForExit(90000)) { process.Kill(true); throw new TimeoutException(file); }
        // Standard output comes before standard error in the returned text.
        return output.Result + error.Result;
    }

    public async Task StartAsync()
    {
        _process = Process.Start(Info(Dir, "dotnet", Dll, $"--port={Port}"))!;
        // Lines from both streams go into one buffer under a lock, because the two events can fire
        // on different threads.
        DataReceivedEventHandler keep = (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.OutputDataReceived += keep; _process.ErrorDataReceived += keep;
        _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
        // Waits up to 60 seconds for either the token file or the process exiting, so a failed
        // start ends the wait early.
        await DesktopTests.Until(() => Task.FromResult(File.Exists(TokenFile) || _process.HasExited), "token file", 60);
        // If the program has died, its captured output becomes the assertion message.
        Assert.False(_process.HasExited, _output.ToString());
        Token = JsonNode.Parse(File.ReadAllText(TokenFile))!["Token"]!.GetValue<string>();
    }

    /// <summary>SIGTERM, as Ctrl+C or a service stop would end it.</summary>
    public void Stop()
    {
        // kill -TERM lets the program run its own shutdown. Setting _process to null afterwards
        // makes Dispose skip the kill.
        Run(Dir, "kill", "-TERM", _process!.Id.ToString());
        Assert.True(_process.WaitForExit(30000), "終了しません");
        _process.Dispose(); _process = null;
    }

    public Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body = null, bool token = true, bool local = true, Action<HttpRequestMessage>? edit = null)
    {
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{Port}{path}");
        if (token) request.Headers.Authorization = new("Bearer", Token);
        // The local marker goes only on non-GET requests, which is what the 403 case with local:
        // false relies on.
        if (local && method != HttpMethod.Get) request.Headers.Add("X-Hikari-Local", "1");
        // The runtime type is used, so anonymous objects and JsonObject are serialized with all
        // their members.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType());
        // edit runs last, so it can override any header or the content set above.
        edit?.Invoke(request);
        return _http.SendAsync(request);
    }

    public async Task Post(string path, object? body = null)
    {
        var response = await Send(HttpMethod.Post, path, body);
        // A failure message carries the path, the numeric status and the response body.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
    }

    /// <summary>A POST that must be a 400; returns its {Error}.</summary>
    public async Task<string> Refused(string path, object body)
    {
        var response = await Send(HttpMethod.Post, path, body);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The 400 body must be a JSON object with an Error string.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Error").GetString()!;
    }

    /// <summary>
    /// The status code is not checked; the body is parsed as JSON.
    /// </summary>
    public async Task<JsonElement> State() => await (await Send(HttpMethod.Get, "/api/state")).Content.ReadFromJsonAsync<JsonElement>();

    public async Task<JsonElement> UntilAsync(Func<JsonElement, bool> probe, int seconds = 15)
    {
        JsonElement last = default;
        // last is set inside the probe, so on timeout the message shows the most recent state
        // seen.
        try { await DesktopTests.Until(async () => probe(last = await State()), "state", seconds); }
        catch (TimeoutException) { throw new TimeoutException("状態が変わりません: " + last); }
        // The returned state is the one that passed the probe.
        return last;
    }

    public void Dispose()
    {
        _http.Dispose();
        // The process tree is killed only while it still runs; after Stop, _process is null and
        // this step is skipped.
        if (_process is { HasExited: false }) { _process.Kill(true); _process.WaitForExit(10000); }
        // An IOException from deleting the folder is swallowed, so cleanup does not replace the
        // test's own result.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>
/// One parsed SIP message: the start line, the header lines, and the body after the first blank
/// line.
/// </summary>
internal sealed record Sip(string FirstLine, string[] Headers, string Body)
{
    /// <summary>
    /// Responses start with SIP/2.0 and have an empty Method, while requests have Status 0.
    /// </summary>
    public string Method => FirstLine.StartsWith("SIP/2.0") ? "" : FirstLine.Split(' ')[0];
    public int Status => FirstLine.StartsWith("SIP/2.0") ? int.Parse(FirstLine.Split(' ')[1]) : 0;
    /// <summary>
    /// Matches the first line that starts with the name and a colon, ignoring case, and returns the
    /// trimmed rest. For example, Header("CSeq") on "CSeq: 1 INVITE" gives "1 INVITE". A missing
    /// header gives an empty string.
    /// </summary>
    public string Header(string name) => Headers.FirstOrDefault(h => h.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..].Trim() ?? "";
}

/// <summary>The PBX side: a SIP socket on 127.0.0.2 and an RTP socket that takes what arrives.</summary>
internal sealed class Pbx : IDisposable
{
    private readonly UdpClient _sip = new(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)), _rtp = new(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
    private readonly IPEndPoint _simulator;
    private int Port => ((IPEndPoint)_sip.Client.LocalEndPoint!).Port;

    public Pbx(int sipPort, string address = "127.0.0.1")
    {
        _simulator = new(IPAddress.Parse(address), sipPort);
        // Whatever RTP arrives is read and discarded. Disposing the socket makes the receive
        // throw, and the catch ends the loop.
        _ = Task.Run(async () => { try { while (true) await _rtp.ReceiveAsync(); } catch (Exception) { } });
    }

    /// <summary>
    /// 16 hex characters of a new GUID. They are used as Call-IDs and branch suffixes, and Request
    /// takes the first 8 characters of a Call-ID as the From tag.
    /// </summary>
    public static string Id() => Guid.NewGuid().ToString("N")[..16];

    /// <summary>
    /// Content-Length counts UTF-8 bytes, not characters. A null body gives length 0 and no
    /// Content-Type.
    /// </summary>
    private static string Content(string? body) =>
        body is null ? "Content-Length: 0\r\n\r\n" : $"Content-Type: application/sdp\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";

    /// <summary>
    /// Each message gets a fresh branch with the z9hG4bK prefix. The Via names this SIP socket's
    /// port, so responses come back to it.
    /// </summary>
    private string Head(string method, string uri, string callId, string cseq) =>
        $"{method} {uri} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.2:{Port};branch=z9hG4bK{Id()}\r\nMax-Forwards: 70\r\nCall-ID: {callId}\r\nCSeq: {cseq} {method}\r\n";

    /// <summary>
    /// REGISTER uses the bare simulator URI, while other methods put the user before @. CSeq is
    /// always 1, and extra headers go before the content headers.
    /// </summary>
    public string Request(string method, string user, string callId, string? body = null, string extra = "") =>
        Head(method, $"sip:{(method == "REGISTER" ? "" : user + "@")}{_simulator}", callId, "1") + $"From: <sip:0312345678@{_simulator.Address}>;tag={callId[..8]}\r\n" +
        $"To: <sip:{user}@{_simulator.Address}>\r\nContact: <sip:0312345678@127.0.0.2:{Port}>\r\n{extra}" + Content(body);

    /// <summary>
    /// The ACK is sent to the URI between &lt; and &gt; in the 200's Contact and reuses the 200's
    /// CSeq number with method ACK.
    /// </summary>
    public string Ack(Sip ok) =>
        Head("ACK", ok.Header("Contact").Split('<', '>')[1], ok.Header("Call-ID"), ok.Header("CSeq").Split(' ')[0]) + $"From: {ok.Header("From")}\r\nTo: {ok.Header("To")}\r\n" + Content(null);

    /// <summary>
    /// Offers PCMU and telephone-event payload 101 on the RTP socket's port.
    /// </summary>
    public string Sdp() => $"v=0\r\no=- 1 1 IN IP4 127.0.0.2\r\ns=-\r\nc=IN IP4 127.0.0.2\r\nt=0 0\r\nm=audio {((IPEndPoint)_rtp.Client.LocalEndPoint!).Port} RTP/AVP 0 101\r\n" +
        "a=rtpmap:0 PCMU/8000\r\na=rtpmap:101 telephone-event/8000\r\na=fmtp:101 0-16\r\na=sendrecv\r\n";

    public static string Response(Sip request, int status, string reason, string? body = null, string? method = null)
    {
        var text = new StringBuilder($"SIP/2.0 {status} {reason}\r\n");
        // Via, From and Call-ID lines are copied in request order, matched case-sensitively with
        // exactly these spellings.
        foreach (var h in request.Headers.Where(h => h.StartsWith("Via:") || h.StartsWith("From:") || h.StartsWith("Call-ID:"))) text.Append(h).Append("\r\n");
        var to = request.Header("To");
        // A To header without a tag gets one built from the Call-ID's hash. String hashes are
        // randomized per process, so the tag is stable only within one run.
        text.Append($"To: {(to.Contains("tag=") ? to : to + ";tag=pbx" + request.Header("Call-ID").GetHashCode().ToString("x"))}\r\n");
        // method replaces the method in CSeq but keeps the number, e.g. "1 CANCEL" becomes "1
        // INVITE" for the 487.
        text.Append($"CSeq: {(method is null ? request.Header("CSeq") : request.Header("CSeq").Split(' ')[0] + " " + method)}\r\nContact: <sip:0312345678@127.0.0.2>\r\n");
        return text + Content(body);
    }

    public async Task<Sip> RegisterAsync(string? contact = null)
    {
        // The REGISTER is addressed to the bare simulator URI and asks for a 3600-second expiry.
        var register = Request("REGISTER", "0312345678", Id(), extra: "Expires: 3600\r\n");
        // A given contact replaces the whole default Contact URI, and the angle brackets are kept.
        Send(contact is null ? register : register.Replace($"<sip:0312345678@127.0.0.2:{Port}>", $"<{contact}>"));
        // Provisional responses below 200 are skipped; only a final REGISTER response is returned.
        return await ReceiveAsync(m => m.Header("CSeq").EndsWith("REGISTER") && m.Status >= 200);
    }

    public void Send(string message) => _sip.Send(Encoding.UTF8.GetBytes(message), _simulator);

    /// <summary>The next message `wanted` accepts; OPTIONS and UPDATE on the way are answered 200.</summary>
    public async Task<Sip> ReceiveAsync(Func<Sip, bool> wanted, int seconds = 10)
    {
        // One deadline covers the whole wait, so skipped messages do not extend it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        while (true)
        {
            UdpReceiveResult datagram;
            try { datagram = await _sip.ReceiveAsync(timeout.Token); }
            catch (OperationCanceledException) { throw new TimeoutException("SIPの受信待ちが時間切れです。"); }
            var text = Encoding.UTF8.GetString(datagram.Buffer);
            // The headers end at the first blank line. Without one, the whole datagram is treated
            // as headers and the body is empty.
            var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var lines = text[..(split < 0 ? text.Length : split)].Split("\r\n");
            var message = new Sip(lines[0], lines[1..], split < 0 ? "" : text[(split + 4)..]);
            if (wanted(message)) return message;
            // Unwanted OPTIONS get a bare 200, and an UPDATE with a body is answered with this
            // side's SDP. Other unwanted messages are dropped.
            if (message.Method is "OPTIONS" or "UPDATE") Send(Response(message, 200, "OK", message.Method == "UPDATE" && message.Body.Length > 0 ? Sdp() : null));
        }
    }

    public void Dispose() { _sip.Dispose(); _rtp.Dispose(); }
}

/// <summary>The smallest Chrome DevTools Protocol client: one page, Runtime.evaluate.</summary>
internal sealed class Cdp : IDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Increments with each evaluation, so a reply can be matched to its request.
    /// </summary>
    private int _id;

    public static async Task<Cdp> OpenAsync(int port)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        string? url = null;
        // Polls /json/list until a target of type page exists and takes its webSocketDebuggerUrl.
        // url stays null until then, which keeps Until polling.
        await DesktopTests.Until(async () => (url = (await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{port}/json/list")).EnumerateArray()
            .FirstOrDefault(t => t.GetProperty("type").GetString() == "page") is { ValueKind: JsonValueKind.Object } t ? t.GetProperty("webSocketDebuggerUrl").GetString() : null) is not null, "page", 15);
        var cdp = new Cdp();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The WebSocket connect has its own 10-second limit.
        await cdp._socket.ConnectAsync(new Uri(url!), timeout.Token);
        return cdp;
    }

    public async Task<string> EvalAsync(string expression)
    {
        // Replies carrying other ids, and messages without an id, are read and ignored until the
        // matching reply arrives.
        var id = ++_id;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // returnByValue makes the result arrive as a JSON value instead of a remote object handle.
        await _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { id, method = "Runtime.evaluate", @params = new { expression, returnByValue = true } }),
            WebSocketMessageType.Text, true, timeout.Token);
        // The reply is collected across frames into one 1 MiB buffer until EndOfMessage.
        var buffer = new byte[1 << 20];
        while (true)
        {
            var length = 0; ValueWebSocketReceiveResult part;
            do { part = await _socket.ReceiveAsync(buffer.AsMemory(length), timeout.Token); length += part.Count; } while (!part.EndOfMessage);
            var reply = JsonDocument.Parse(buffer.AsMemory(0, length)).RootElement;
            // The value sits at result.result.value, and a string comes back as its text. A result
            // without a value gives an empty string.
            if (reply.TryGetProperty("id", out var replyId) && replyId.GetInt32() == id)
                return reply.GetProperty("result").GetProperty("result").TryGetProperty("value", out var value) ? value.ToString() : "";
        }
    }

    public void Dispose() => _socket.Dispose();
}

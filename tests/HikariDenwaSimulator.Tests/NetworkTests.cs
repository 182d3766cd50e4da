/*
 * Runs the Linux root commands and the Desktop program against a real PBX network namespace and
 * checks what each leaves on the simulator's NIC. Each test builds a Pbx, which writes a settings
 * file, creates the namespace and veth pair through pbx-netns.sh and, on Dispose, runs
 * network-revert and then removes the namespace and folder. Helper starts a CLI command and queues
 * its stdout and stderr lines; Confirm answers its prompt, and Next or Phase consume lines in
 * order. Desktop starts the built Desktop, reads its token file and drives the local HTTP API,
 * polling /api/state. Most tests compare the NIC's ip -br output before and after.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace HikariDenwaSimulator.Tests;

/// <summary>
/// The network jobs, run as root: each test makes its own PBX namespace and veth pair with
/// stubs/pbx-netns.sh and removes them (after network-revert) even when it fails. The root
/// commands run as `dotnet HikariDenwaSimulator.Linux.dll`; the Desktop tests start out/ and go
/// through pkexec as the Desktop does.
/// </summary>
public sealed class NetworkTests
{
    /// <summary>
    /// The delegated prefix and length written into every settings file, in the form ip route and
    /// the plan API print it.
    /// </summary>
    private const string Prefix = "2001:db8:1200:100::/56";
    private static readonly string Root = FindRoot();
    /// <summary>
    /// GetRuntimeDirectory is the shared framework folder, such as
    /// root/shared/Microsoft.NETCore.App/version/; three levels up is the dotnet root, whose dotnet
    /// host runs both the CLI and Desktop assemblies.
    /// </summary>
    private static readonly string Dotnet = Path.GetFullPath(Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "../../..", "dotnet"));
    /// <summary>
    /// The Linux CLI assembly is expected beside the test assembly.
    /// </summary>
    private static readonly string Cli = Path.Combine(AppContext.BaseDirectory, "HikariDenwaSimulator.Linux.dll");
    /// <summary>
    /// Counter shared by every Pbx in this process; combined with the process id it keeps namespace
    /// and NIC names distinct.
    /// </summary>
    private static int _sequence;

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "pbx-netns.sh"))) dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("repo root");
        return dir;
    }

    /// <summary>Runs a command to its end (at most 60 s) and returns its exit code and output.</summary>
    private static (int Code, string Output) Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams are read concurrently before waiting, so a child that fills one pipe cannot
        // stall while the other is unread.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // After 60 seconds the process tree is killed and a TimeoutException naming the command is
        // thrown; the exit code is left to the caller to check.
        if (!process.WaitForExit(60000)) { process.Kill(true); throw new TimeoutException(file + " " + string.Join(' ', args)); }
        return (process.ExitCode, output.Result + errors.Result);
    }

    /// <summary>
    /// Evaluates the condition at least once, then every 100 ms; once more than ms milliseconds
    /// have passed without it holding, throws an xUnit failure naming what was awaited.
    /// </summary>
    private static void Until(Func<bool> condition, string what, int ms = 10000)
    {
        var deadline = Environment.TickCount64 + ms;
        while (!condition())
        {
            if (Environment.TickCount64 > deadline) throw new Xunit.Sdk.XunitException("timed out: " + what);
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// The PBX namespace with pbx0, the simulator's end Nic, and a settings file for it.
    /// </summary>
    private sealed class Pbx : IDisposable
    {
        /// <summary>
        /// Name of the PBX network namespace; Nic is the simulator-side veth end left in the main
        /// namespace.
        /// </summary>
        public string Ns { get; }
        public string Nic { get; }
        public string Folder { get; }
        public string Config => Path.Combine(Folder, "appsettings.json");

        /// <summary>
        /// linkUp decides whether the script brings the link up; edit can change the generated
        /// settings before they are written.
        /// </summary>
        public Pbx(bool linkUp, Action<JsonObject>? edit = null)
        {
            // Example: process id 70000 gives 70000 % 65536 = 4464 = 0x1170, and sequence 1 makes
            // id "11701", so names "hkpbx11701" and "hksim11701" stay well inside Linux's
            // 15-character interface name limit.
            var id = $"{Environment.ProcessId % 0x10000:x}{Interlocked.Increment(ref _sequence)}";
            (Ns, Nic) = ("hkpbx" + id, "hksim" + id);
            Folder = Directory.CreateTempSubdirectory("hikari-net-").FullName;
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "appsettings.template.json")))!.AsObject();
            foreach (var (name, value) in new (string, JsonNode)[] {
                ("ListenAddress", "10.97.0.1"), ("DhcpSimulatorAddress", "10.97.0.1"), ("DhcpOfferedClientAddress", "10.97.0.2"),
                ("DhcpHgwManagementUrl", "http://10.97.0.1/"), ("DhcpClasslessStaticRoutes", new JsonArray("10.98.0.0/16 10.97.0.1")),
                ("Dhcpv6Enabled", true), ("Dhcpv6DelegatedPrefix", "2001:db8:1200:100::"), ("Dhcpv6DelegatedPrefixLength", 56),
                ("Dhcpv6DomainSearchSuffixes", new JsonArray("example.jp")), ("RaLocalAddress", "2001:db8:97::1"),
                ("NumberInfoHostName", "numinfo.example.jp"), ("VersionInfoHostName", "version.example.jp"), ("NetworkInterfaceName", Nic) })
                json[name] = value;
            // The edit runs after the defaults, so it can replace any of them, as the bad static
            // route test does.
            edit?.Invoke(json);
            File.WriteAllText(Config, json.ToJsonString());
            // A constructor that throws is never disposed by using, so the catch tears down
            // whatever was created before rethrowing.
            try { Script(["up", Ns, Nic, .. linkUp ? new[] { "--link-up" } : []]); }
            catch { Dispose(); throw; }
            // The simulator's end gets its link-local once up; services need it settled.
            if (linkUp) Until(() => Run("ip", "-6", "-o", "addr", "show", "dev", Nic, "scope", "link").Output.Contains("fe80") &&
                !Run("ip", "-6", "-o", "addr", "show", "dev", Nic, "tentative").Output.Contains("inet6"), "link-local");
        }

        /// <summary>
        /// Runs pbx-netns.sh with the given arguments, fails the test on a nonzero exit with the
        /// output as message, and returns that output.
        /// </summary>
        public string Script(params string[] args)
        {
            var (code, output) = Run("bash", [Path.Combine(Root, "stubs", "pbx-netns.sh"), .. args]);
            Assert.True(code == 0, output);
            return output;
        }

        /// <summary>The NIC's state and addresses, as `ip -br address` prints them.</summary>
        public string State() => Run("ip", "-br", "address", "show", "dev", Nic).Output.Trim();

        /// <summary>
        /// network-revert comes first so the simulator's changes are undone while the veth still
        /// exists; the finally removes the namespace and folder even if revert times out. Neither
        /// exit code is checked.
        /// </summary>
        public void Dispose()
        {
            try { Run(Dotnet, Cli, "network-revert"); }
            finally
            {
                Run("bash", Path.Combine(Root, "stubs", "pbx-netns.sh"), "down", Ns);
                Directory.Delete(Folder, true);
            }
        }
    }

    /// <summary>A root command of HikariDenwaSimulator.Linux talking over stdin and stdout.</summary>
    private sealed class Helper : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Holds stdout lines as they arrive and stderr lines prefixed with "ERR ", both in one
        /// arrival order.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new();
        /// <summary>
        /// Every line taken off the queue, matched or not, for assertions and failure messages.
        /// </summary>
        public List<string> Seen { get; } = [];

        public Helper(params string[] args)
        {
            var start = new ProcessStartInfo(Dotnet) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Cli }.Concat(args)) start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) _lines.Add("ERR " + e.Data); };
            _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
        }

        /// <summary>
        /// Takes lines in order until one matches, waiting only for the time left before the
        /// deadline; lines skipped on the way are consumed, so a later Next never sees them.
        /// </summary>
        public string Next(Func<string, bool> match, int ms = 30000)
        {
            var deadline = Environment.TickCount64 + ms;
            while (_lines.TryTake(out var line, (int)Math.Max(0, deadline - Environment.TickCount64)))
            {
                Seen.Add(line);
                if (match(line)) return line;
            }
            throw new Xunit.Sdk.XunitException("no such line; seen:\n" + string.Join('\n', Seen));
        }

        /// <summary>
        /// Reads the next session status line, parses the JSON after the "[HIKARI-SESSION] " prefix
        /// and returns its Phase field.
        /// </summary>
        public string Phase() => JsonNode.Parse(Next(l => l.StartsWith("[HIKARI-SESSION] "))["[HIKARI-SESSION] ".Length..])!["Phase"]!.GetValue<string>();
        /// <summary>
        /// Flushing makes the child see the line at once rather than when the buffer fills.
        /// </summary>
        public void Send(string line) { _process.StandardInput.WriteLine(line); _process.StandardInput.Flush(); }
        /// <summary>
        /// Closing stdin gives the child end of input, which the session tests use as the signal to
        /// restore.
        /// </summary>
        public void Close() => _process.StandardInput.Close();

        public int Exit()
        {
            if (!_process.WaitForExit(30000)) throw new TimeoutException("helper still running");
            // After the timed wait, the untimed WaitForExit also waits for the redirected output
            // to reach its end, so no trailing line is missed.
            _process.WaitForExit();
            while (_lines.TryTake(out var line)) Seen.Add(line);
            return _process.ExitCode;
        }

        /// <summary>
        /// Kills the whole tree only if it is still running, so a helper left mid-session by a
        /// failed assertion does not outlive the test.
        /// </summary>
        public void Dispose() { if (!_process.HasExited) _process.Kill(true); _process.Dispose(); }
    }

    /// <summary>
    /// Waits for the network preparation prompt and answers it; "start" goes ahead, any other
    /// answer is the refusal case.
    /// </summary>
    private static void Confirm(Helper helper, string answer = "start")
    {
        helper.Next(l => l.StartsWith("[ネットワーク準備]"));
        helper.Send(answer);
    }

    [Fact]
    public void ProvisionGivesThePbxItsLeaseDelegatedPrefixRaAndNumberInfo()
    {
        using var pbx = new Pbx(linkUp: true);
        using (var apply = new Helper("network-apply", pbx.Config)) { Confirm(apply); Assert.Equal(0, apply.Exit()); }
        using var provision = new Helper("provision", pbx.Config);
        Confirm(provision);
        // Waits until provisioning reports it is serving before the PBX side asks for anything.
        provision.Next(l => l.Contains("[プロビジョニング]"));

        var lease = pbx.Script("dhcp4", pbx.Ns);
        // The DHCPv4 lease must carry the offered address, a one-hour lease, the server id, and
        // below it options 120, 121 and 224 from the settings.
        Assert.Contains("ip=10.97.0.2 subnet=255.255.255.0 lease=3600 serverid=10.97.0.1 domain=ntt-east.ne.jp", lease);
        Assert.Contains("option120 sipsrv=10.97.0.1", lease);
        Assert.Contains("option121 staticroutes=10.98.0.0/16 10.97.0.1", lease);
        Assert.Contains("option224 tel=0312345678,0312345679;url=http://10.97.0.1/", lease);

        Assert.Contains($"prefix={Prefix} dns=2001:db8:97::1 search=example.jp.", pbx.Script("dhcp6", pbx.Ns));
        // Field 3 of ip -o output is the address with its length: "2: pbx0 inet6 fe80::1/64 scope
        // link" yields "fe80::1/64", then "fe80::1".
        var pbxLinkLocal = Run("ip", "-n", pbx.Ns, "-6", "-o", "addr", "show", "dev", "pbx0", "scope", "link").Output.Split(' ', StringSplitOptions.RemoveEmptyEntries)[3].Split('/')[0];
        // The delegated prefix must be routed on the simulator side through the PBX's link-local
        // address.
        Until(() => Run("ip", "-6", "route", "show", Prefix, "dev", pbx.Nic).Output.Contains("via " + pbxLinkLocal), "route via the PBX");

        Assert.Matches(@"Prefix\s*:\s*2001:db8:97::/64", pbx.Script("ra", pbx.Ns));
        var info = pbx.Script("info", pbx.Ns, "2001:db8:97::1", "numinfo.example.jp", "version.example.jp");
        // The number info body lists both numbers, each ending in CRLF, after the AAAA lookup of
        // its host name.
        Assert.Matches(@"numinfo\.example\.jp AAAA 2001:db8:97::1\n0312345678\r\n0312345679\r\n", info);
        Assert.Matches(@"version\.example\.jp AAAA 2001:db8:97::1\nHikariDenwaSimulator \d", info);

        provision.Send("stop");
        Assert.Equal(0, provision.Exit());
        // After stop, no route for the delegated prefix is left in the main namespace.
        Assert.Equal("", Run("ip", "-6", "route", "show", Prefix).Output.Trim());
        // The withdrawing advertisement takes the prefix off the PBX.
        Until(() => !Run("ip", "-n", pbx.Ns, "-6", "route", "show", "2001:db8:97::/64").Output.Contains("pbx0"), "prefix withdrawn");
        // Revert is run here so the NIC state below can be checked; the Pbx's Dispose runs it
        // again.
        Run(Dotnet, Cli, "network-revert");
        // Only the kernel's link-local is left: the simulator never configured itself from its own RA.
        Assert.Matches(@"^\S+\s+UP\s+fe80::\S+/64$", pbx.State());
    }

    [Fact]
    public void NetworkApplyAndRevertLeaveTheNicAsItWas()
    {
        using var pbx = new Pbx(linkUp: true);
        var before = pbx.State();
        // The inner using disposes the apply helper before the NIC is inspected.
        using (var apply = new Helper("network-apply", pbx.Config)) { Confirm(apply); Assert.Equal(0, apply.Exit()); }
        Assert.Contains("10.97.0.1/24 2001:db8:97::1/64", pbx.State());
        var (code, output) = Run(Dotnet, Cli, "network-revert");
        Assert.True(code == 0, output);
        // Revert must restore the exact ip -br line captured before apply, address order included.
        Assert.Equal(before, pbx.State());
    }

    [Fact]
    public void NetworkApplyWithoutStartChangesNothing()
    {
        using var pbx = new Pbx(linkUp: true);
        var before = pbx.State();
        using var apply = new Helper("network-apply", pbx.Config);
        // Any answer other than "start" must make the command refuse.
        Confirm(apply, "no");
        Assert.NotEqual(0, apply.Exit());
        // Exactly one error line, carrying the failure prefix, must be printed.
        Assert.Single(apply.Seen, l => l.StartsWith("ERR 実行できませんでした: "));
        Assert.Equal(before, pbx.State());
        // No address state file may be left after the refusal.
        Assert.False(File.Exists("/var/lib/hikari-denwa-simulator/addresses.json"));
    }

    [Fact]
    public void NetworkSessionReportsEachPhaseAndRestoresTheNic()
    {
        // The link starts down, so the session first reports WaitingForLink.
        using var pbx = new Pbx(linkUp: false);
        var before = pbx.State();
        using var session = new Helper("network-session", pbx.Config);
        Confirm(session);
        // Array elements are evaluated left to right, so the three Phase calls read three
        // consecutive status lines.
        Assert.Equal(["WaitingForLink", "PreparingNetwork", "Prepared"], new[] { session.Phase(), session.Phase(), session.Phase() });
        // Only after sip-ready does the session report Ready.
        session.Send("sip-ready");
        Assert.Equal("Ready", session.Phase());
        Assert.Contains("ip=10.97.0.2", pbx.Script("dhcp4", pbx.Ns));
        // End of input ends the session, which must then restore.
        session.Close();
        Assert.Equal(["Restoring", "Restored"], new[] { session.Phase(), session.Phase() });
        Assert.Equal(0, session.Exit());
        Assert.Equal(before, pbx.State());
    }

    [Fact]
    public void NetworkSessionStdinClosedBeforeSipReadyStillRestores()
    {
        using var pbx = new Pbx(linkUp: false);
        var before = pbx.State();
        using var session = new Helper("network-session", pbx.Config);
        Confirm(session);
        // Waits for the Prepared status line by its quoted JSON value, without sending sip-ready.
        session.Next(l => l.Contains("\"Prepared\""));
        session.Close();
        Assert.Equal(["Restoring", "Restored"], new[] { session.Phase(), session.Phase() });
        Assert.Equal(0, session.Exit());
        Assert.Equal(before, pbx.State());
    }

    [Fact]
    public void ProvisionWithABadStaticRouteFailsWithOneLine()
    {
        using var pbx = new Pbx(linkUp: true, json => json["DhcpClasslessStaticRoutes"] = new JsonArray("10.98.0.0 10.97.0.1"));
        using (var apply = new Helper("network-apply", pbx.Config)) { Confirm(apply); Assert.Equal(0, apply.Exit()); }
        using var provision = new Helper("provision", pbx.Config);
        Confirm(provision);
        Assert.NotEqual(0, provision.Exit());
        // The single error line must name the faulty setting.
        Assert.Contains("DhcpClasslessStaticRoutes", Assert.Single(provision.Seen, l => l.StartsWith("ERR 実行できませんでした: ")));
    }

    [Fact]
    public void InterfacesListsEachNicWithItsAddresses()
    {
        using var pbx = new Pbx(linkUp: true);
        // Adds the address directly so the listing has an IPv4 address to print without running
        // apply.
        Run("ip", "address", "add", "10.97.0.1/24", "dev", pbx.Nic);
        var (code, output) = Run(Dotnet, Cli, "interfaces");
        Assert.Equal(0, code);
        // Each NIC is expected on one line as name, IPv4 address, then the link-local.
        Assert.Matches($@"(?m)^{pbx.Nic} 10\.97\.0\.1 fe80::\S+$", output);
        Assert.Contains("lo 127.0.0.1 ::1", output);
    }

    /// <summary>The Desktop program from out/, started in the PBX's settings folder.</summary>
    private sealed class Desktop : IDisposable
    {
        private readonly Process _process;
        private readonly HttpClient _http;

        public Desktop(Pbx pbx)
        {
            // Binding port 0 and stopping at once yields a free TCP port for the Desktop's --port
            // option.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            // The Desktop runs in the Pbx folder, which holds its settings file and where its logs
            // folder with the token file is expected.
            var start = new ProcessStartInfo(Dotnet) { WorkingDirectory = pbx.Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Root, "out", "HikariDenwaSimulator.Desktop.dll")); start.ArgumentList.Add($"--port={port}");
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, _) => { }; _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
            var tokenFile = Path.Combine(pbx.Folder, "logs", $"local-api-{port}.json");
            // A constructor that throws is never disposed, so the process is killed here if the
            // token file does not appear within 30 seconds.
            try { NetworkTests.Until(() => File.Exists(tokenFile), "token file", 30000); }
            catch { _process.Kill(true); throw; }
            _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(30) };
            // Every request carries the bearer token from the token file and the X-Hikari-Local
            // header.
            _http.DefaultRequestHeaders.Add("Authorization", "Bearer " + JsonNode.Parse(File.ReadAllText(tokenFile))!["Token"]);
            _http.DefaultRequestHeaders.Add("X-Hikari-Local", "1");
        }

        /// <summary>
        /// Blocks on the request and parses the body as JSON.
        /// </summary>
        public JsonNode Get(string path) => JsonNode.Parse(_http.GetStringAsync(path).Result)!;

        /// <summary>
        /// Fails the test on a non-success status, with the response body as message.
        /// </summary>
        public void Post(string path, string body = "")
        {
            using var response = _http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            Assert.True(response.IsSuccessStatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Polls /api/state for up to 60 seconds until the condition holds and returns that state.
        /// </summary>
        public JsonNode Until(Func<JsonNode, bool> condition, string what)
        {
            JsonNode state = Get("/api/state");
            NetworkTests.Until(() => condition(state = Get("/api/state")), what + "; logs:\n" + string.Join('\n', state["Logs"]!.AsArray()), 60000);
            return state;
        }

        public void Dispose()
        {
            // SIGTERM lets the Desktop stop and restore as on Ctrl+C.
            Run("kill", "-TERM", _process.Id.ToString());
            // Waits up to 40 seconds for the restore to finish before killing the tree.
            if (!_process.WaitForExit(40000)) _process.Kill(true);
            _http.Dispose(); _process.Dispose();
        }
    }

    [Fact]
    public void DesktopAutomaticStartAndStopGoThroughEveryPhaseAndRestoreTheNic()
    {
        using var pbx = new Pbx(linkUp: false);
        using var desktop = new Desktop(pbx);
        var before = pbx.State();
        // The session is started with the Pbx settings file as the JSON body.
        desktop.Post("/api/session/start", File.ReadAllText(pbx.Config));
        // Failed also stops the wait, so a failed session reaches the Phase assertions instead of
        // a 60-second timeout.
        desktop.Until(s => (string)s["Session"]!["Phase"]! is "Ready" or "Failed", "Ready");
        Assert.True((bool)desktop.Get("/api/state")["Running"]!);
        Assert.Contains("ip=10.97.0.2", pbx.Script("dhcp4", pbx.Ns));
        desktop.Post("/api/session/stop");
        var state = desktop.Until(s => (string)s["Session"]!["Phase"]! is "Stopped" or "Failed", "Stopped");
        Assert.Equal("Stopped", (string)state["Session"]!["Phase"]!);
        var logs = state["Logs"]!.AsArray().Select(l => (string)l!).ToList();
        // 17 is the length of "[HIKARI-SESSION] "; the JSON after it holds the Phase.
        var phases = logs.Where(l => l.Contains("[HIKARI-SESSION] ")).Select(l => (string)JsonNode.Parse(l[(l.IndexOf("[HIKARI-SESSION] ") + 17)..])!["Phase"]!);
        Assert.Equal(["WaitingForLink", "PreparingNetwork", "Prepared", "Ready", "Restoring", "Restored"], phases);
        // SIP listening starts between Prepared and Ready.
        int At(string text) => logs.FindIndex(l => l.Contains(text));
        // FindIndex returns -1 for a missing line, so a missing SIP start message or phase line
        // fails the range check.
        Assert.InRange(At("SIP待受を開始しました"), At("\"Prepared\""), At("\"Ready\""));
        Assert.Equal(before, pbx.State());
    }

    [Fact]
    public void DesktopManualNetworkOperationsApplyStartStopRevert()
    {
        using var pbx = new Pbx(linkUp: true);
        using var desktop = new Desktop(pbx);
        var before = pbx.State();
        // The plan must name this Pbx's NIC and the delegated prefix from its settings.
        var plan = desktop.Get("/api/network/plan");
        Assert.Equal(pbx.Nic, (string)plan["InterfaceName"]!);
        Assert.Equal(Prefix, (string)plan["DelegatedPrefix"]!);
        // Posts one manual operation, waits until NetworkBusy is false, then fails if any log line
        // reports a failed operation.
        void Operate(string operation)
        {
            desktop.Post("/api/network/" + operation);
            var state = desktop.Until(s => !(bool)s["NetworkBusy"]!, operation);
            Assert.DoesNotContain(state["Logs"]!.AsArray(), l => ((string)l!).Contains("操作に失敗しました"));
        }
        Operate("apply");
        Assert.Contains("10.97.0.1/24 2001:db8:97::1/64", pbx.State());
        Operate("start");
        Assert.True((bool)desktop.Get("/api/state")["NetworkRunning"]!);
        Assert.Contains($"prefix={Prefix}", pbx.Script("dhcp6", pbx.Ns));
        Operate("stop");
        Assert.False((bool)desktop.Get("/api/state")["NetworkRunning"]!);
        Operate("revert");
        Assert.Equal(before, pbx.State());
    }
}

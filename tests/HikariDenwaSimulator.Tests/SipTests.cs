using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SIPSorcery.SIP;
using Xunit;

namespace HikariDenwaSimulator.Tests;

/// <summary>
/// The SIP jobs: the simulator on 127.0.0.1 with the settings template, the PBX as raw SIP over UDP
/// from 127.0.0.2. Each test has its own ports.
/// </summary>
public sealed class SipTests
{
    /// <summary>
    /// Static initializers run in textual order before the static constructor, so Root is set by
    /// the time the constructor combines paths with it.
    /// </summary>
    private static readonly string Root = FindRoot();
    private static readonly string SoundDirectory = Path.Combine(Path.GetTempPath(), "hikari-sound-tests");
    /// <summary>
    /// The file is named by process id, so separate test processes write separate files;
    /// SoundDuring sums every file in the directory, numbered siblings included.
    /// </summary>
    private static readonly string SoundFile = Path.Combine(SoundDirectory, $"{Environment.ProcessId}.raw");

    /// <summary>
    /// The host runs inside this test process, so the variables must be in the C-level environment
    /// that libc's setenv changes.
    /// </summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Overwrite 0 leaves an XDG_CONFIG_HOME that is already set in place, while overwrite 1 always
    /// replaces HIKARI_SOUND_FILE with this process's file.
    /// </summary>
    static SipTests()
    {
        // The sound device stand-in (stubs/alsa/asoundrc) as tools/check.sh selects it; libasound
        // reads the native environment.
        setenv("XDG_CONFIG_HOME", Path.Combine(Root, "stubs"), 0);
        setenv("HIKARI_SOUND_FILE", SoundFile, 1);
        // Clearing leftovers from earlier runs keeps old files out of the directory that
        // SoundDuring sums.
        if (Directory.Exists(SoundDirectory)) Directory.Delete(SoundDirectory, true);
        Directory.CreateDirectory(SoundDirectory);
    }

    private static string FindRoot()
    {
        // Walks up from the test binaries one directory at a time until the template is found.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "appsettings.template.json"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>The template with this test's port; no fax number, as no fax engine is built here.</summary>
    private static string Config(int port, int channels = 2)
    {
        // Each call reads the template afresh, so settings never leak from one test into another.
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "appsettings.template.json")))!.AsObject();
        (json["ListenPort"], json["FaxReceiveNumber"], json["ContractedChannelCount"], json["CallDropAfterAnswerSeconds"]) = (port, "", channels, 1);
        // Naming the file by port gives each test, and each Cli, its own configuration file.
        var path = Path.Combine(Path.GetTempPath(), $"hikari-sip-{port}.json");
        File.WriteAllText(path, json.ToJsonString());
        return path;
    }

    /// <summary>
    /// The log handler is attached before Start, so lines written during start-up are caught as
    /// well.
    /// </summary>
    private static (LinuxSipHost Host, Func<string, bool> Logged) StartHost(int port, int channels = 2)
    {
        var host = new LinuxSipHost(ConfigurationCheck.Load(Config(port, channels)));
        var log = new List<string>();
        // OnLog may fire from SIP threads while the test thread searches the list, so both sides
        // take the same lock.
        host.OnLog += line => { lock (log) log.Add(line); };
        host.Start();
        // The returned predicate searches everything logged since start, so a line matched once
        // stays matched.
        return (host, text => { lock (log) return log.Any(l => l.Contains(text)); });
    }

    /// <summary>Bytes the sound device is given during ms; each opening writes its own file (name, name.0001 ...).</summary>
    private static long SoundDuring(int ms)
    {
        // Summing every file in the directory, rather than one file, also counts audio written
        // after the device is reopened into a numbered file.
        long Bytes() => Directory.GetFiles(SoundDirectory).Sum(f => new FileInfo(f).Length);
        var before = Bytes();
        Thread.Sleep(ms);
        return Bytes() - before;
    }

    /// <summary>
    /// The condition is checked before the deadline, so a condition that is already true returns at
    /// once; otherwise it is polled every 20 ms, about 250 times for the default 5000 ms.
    /// </summary>
    private static void Until(Func<bool> condition, string what, int ms = 5000)
    {
        for (var deadline = Environment.TickCount64 + ms; !condition(); Thread.Sleep(20))
            if (Environment.TickCount64 > deadline) throw new Xunit.Sdk.XunitException("timed out: " + what);
    }

    [Fact]
    public void RegistrationScenariosThroughTheSipConsole()
    {
        // The console and the PBX use ports numbered only for this test, so facts running in
        // parallel never share sockets.
        using var cli = new Cli(15101);
        using var pbx = new Pbx(15201, 15101);
        // A registration for the configured number is accepted, and the console status then shows
        // it as registered.
        Assert.StartsWith("SIP/2.0 200", pbx.Send(pbx.Register("0312345678", "r1", 1, 3600)).Expect("r1"));
        cli.Expect("status", "登録=True");
        // A number the simulator does not serve gets 404.
        Assert.StartsWith("SIP/2.0 404", pbx.Send(pbx.Register("0399999999", "r2", 1, 3600)).Expect("r2"));
        // Expires 0 with a higher CSeq unbinds the first registration.
        Assert.StartsWith("SIP/2.0 200", pbx.Send(pbx.Register("0312345678", "r1", 2, 0)).Expect("r1"));
        cli.Expect("status", "登録=False");
        // A one-second registration for the second number is used to show expiry.
        pbx.Send(pbx.Register("0312345679", "r5", 1, 1)).Expect("r5");
        cli.Expect("status", "登録=True");
        // 1100 ms is just past that one-second Expires, so the next status must show the binding
        // gone.
        Thread.Sleep(1100);
        cli.Expect("status", "登録=False");
        cli.Expect("scenario RegisterAuthFailure", "シナリオ: RegisterAuthFailure");
        Assert.StartsWith("SIP/2.0 403", pbx.Send(pbx.Register("0312345678", "r3", 1, 3600)).Expect("r3"));
        cli.Expect("status", "登録=False");
        cli.Expect("scenario RegisterTimeout", "シナリオ: RegisterTimeout");
        // Under RegisterTimeout the simulator sends no reply at all, so TryExpect returns null
        // after 1500 ms.
        Assert.Null(pbx.Send(pbx.Register("0312345678", "r4", 1, 3600)).TryExpect(m => m.Contains("r4"), 1500));
    }

    [Fact]
    public void IncomingCallRingsIsAnsweredHeldAndHungUpThroughTheSipConsole()
    {
        using var cli = new Cli(15102);
        using var pbx = new Pbx(15202, 15102);
        // The INVITE first draws 100 Trying, then a 180 that carries SDP for early media.
        pbx.Send(pbx.Invite("c1", "0698765432")).Expect("c1", "SIP/2.0 100");
        Assert.Contains("m=audio", pbx.Expect("c1", "SIP/2.0 180"));
        // Rtp with no target only listens, so these packets are the simulator's own ringback.
        Assert.True(pbx.Rtp(300) > 5, "ringback RTP");
        cli.Expect("status", "1: #1 0312345678 着信中");
        cli.Send("answer 1");
        // The 200 must require the session timer and give 300 s as both Session-Expires and
        // Min-SE.
        var ok = pbx.Expect("c1", "SIP/2.0 200");
        Assert.Matches("(?m)^Require:.*timer", ok);
        Assert.True(ok.Contains("Session-Expires: 300") && ok.Contains("Min-SE: 300"));
        // The ACK takes its To header, tag included, from the 200, and CSeq 1 matches the INVITE.
        pbx.Send(pbx.InDialog("ACK", "c1", ok, 1));
        // The PBX sends PCMU to the port named in the 200's SDP while counting what comes back.
        Assert.True(pbx.Rtp(400, Pbx.RtpPort(ok)) > 10, "RTP from the simulator");

        cli.Send("hold 1");
        // Holding from the console makes the simulator send a re-INVITE offering sendonly; the PBX
        // answers recvonly.
        var hold = pbx.Expect("c1", "INVITE ");
        Assert.Contains("a=sendonly", hold);
        pbx.Send(pbx.Reply(hold, 200, pbx.Sdp("recvonly")));
        Assert.True(pbx.Rtp(300) > 5, "hold tone RTP");
        // A second hold command resumes the call; the filter waits for the sendrecv offer rather
        // than any copy of the hold INVITE.
        cli.Send("hold 1");
        pbx.Send(pbx.Reply(pbx.Expect("c1", "INVITE ", m => m.Contains("a=sendrecv")), 200, pbx.Sdp("sendrecv")));

        // The PBX holds the call itself with CSeq 2; the "2 INVITE" filter skips repeats of the
        // earlier 200 for CSeq 1.
        pbx.Send(pbx.InDialog("INVITE", "c1", ok, 2, pbx.Sdp("sendonly"))).Expect("c1", "SIP/2.0 200", m => m.Contains("2 INVITE"));
        pbx.Send(pbx.InDialog("ACK", "c1", ok, 2));
        cli.Expect("status", "1: #1 0312345678 相手保留中");
        cli.Send("hangup 1");
        pbx.Send(pbx.Reply(pbx.Expect("c1", "BYE "), 200));

        // A second call is rejected from the console with 486. The console numbers calls as they
        // arrive, so this one is 2 and the next is 3.
        pbx.Send(pbx.Invite("c2", "0698765432")).Expect("c2", "SIP/2.0 180");
        cli.Send("hangup 2");
        // The ACK for a non-2xx final reply belongs to the INVITE transaction, so it reuses that
        // INVITE's branch, c2-1.
        pbx.Send(pbx.InDialog("ACK", "c2", pbx.Expect("c2", "SIP/2.0 486"), 1, branch: "c2-1"));
        pbx.Send(pbx.Invite("c3", "0698765432")).Expect("c3", "SIP/2.0 180");
        // CANCEL ends the ringing INVITE with 487; the 200 for the CANCEL itself is not matched
        // here.
        pbx.Send(pbx.Cancel("c3")).Expect("c3", "SIP/2.0 487");
        // Status is reissued on every poll until no line for call 3 remains.
        Until(() => cli.Expect("status", "待受=True").All(l => !l.StartsWith("3:")), "CANCEL ends the call");
    }

    [Fact]
    public void DialRulesRefuseUnknownAndShortNumbersAndStripPrefixes()
    {
        var (host, logged) = StartHost(15103);
        using var _ = host;
        using var pbx = new Pbx(15203, 15103);
        // The Expect takes any 4xx so that the assertion, not a timeout, reports a wrong code; an
        // unknown ten-digit number gets 486.
        Assert.StartsWith("SIP/2.0 486", pbx.Send(pbx.Invite("d1", "0311110000")).Expect("d1", "SIP/2.0 4"));
        Assert.StartsWith("SIP/2.0 486", pbx.Send(pbx.Invite("d2", "65432")).Expect("d2", "SIP/2.0 4"));
        Assert.True(logged("65432 は市内局番省略とみなすには短すぎる"));
        // An eight-digit number is expanded to the ten-digit 0698765432, as the asserted log line
        // states.
        pbx.Send(pbx.Invite("d3", "98765432")).Expect("d3", "SIP/2.0 180");
        Assert.True(logged("98765432（市外局番省略）を0698765432とみなします"));
        // Ending the d3 call leaves d4 as the only inbound call when Assert.Single checks.
        host.Calls.Hangup();
        // The leading 184 is stripped from the dialed number, and the caller is shown as withheld,
        // not as the P-Asserted-Identity number.
        pbx.Send(pbx.Invite("d4", "1840698765432")).Expect("d4", "SIP/2.0 180");
        var call = Assert.Single(host.Calls.InboundCalls);
        Assert.Equal(("非通知", "0698765432"), (call.CallerNumber, call.DialedNumber));
    }

    [Fact]
    public void FaultScenariosShapeTheIncomingCall()
    {
        var (host, _) = StartHost(15104);
        using var _h = host;
        using var pbx = new Pbx(15204, 15104);
        // The scenario is changed on the running host between calls, and each INVITE picks up the
        // current value.
        host.Scenario.Current = FaultScenario.InviteNoAnswer;
        pbx.Send(pbx.Invite("f1", "0698765432")).Expect("f1", "SIP/2.0 180");
        // Under InviteNoAnswer only the 180 arrives: no 2xx to 6xx reply for f1 within 1500 ms.
        Assert.Null(pbx.TryExpect(m => Pbx.CallId(m) == "f1" && Regex.IsMatch(m, "^SIP/2.0 [2-6]")));
        pbx.Send(pbx.Cancel("f1")).Expect("f1", "SIP/2.0 487");

        host.Scenario.Current = FaultScenario.InviteBusy;
        pbx.Send(pbx.Invite("f2", "0698765432")).Expect("f2", "SIP/2.0 486");

        host.Scenario.Current = FaultScenario.CallOneWayAudio;
        pbx.Send(pbx.Invite("f3", "0698765432")).Expect("f3", "SIP/2.0 180");
        // Waits for the answer task itself, for at most 5000 ms.
        host.Calls.AnswerInboundCallAsync(1).Wait(5000);
        var ok = pbx.Expect("f3", "SIP/2.0 200");
        pbx.Send(pbx.InDialog("ACK", "f3", ok, 1));
        // Under CallOneWayAudio the PBX sends for 500 ms and receives no RTP at all.
        Assert.Equal(0, pbx.Rtp(500, Pbx.RtpPort(ok)));
        // The filter on BYE picks the 200 for the BYE rather than any repeated 200 for the INVITE.
        pbx.Send(pbx.InDialog("BYE", "f3", ok, 2)).Expect("f3", "SIP/2.0 200", m => m.Contains("BYE"));
        Until(() => host.Calls.InboundCalls.Count == 0, "PBX BYE ends the call");

        host.Scenario.Current = FaultScenario.CallDropAfterAnswer;
        pbx.Send(pbx.Invite("f4", "0698765432")).Expect("f4", "SIP/2.0 180");
        host.Calls.AnswerInboundCallAsync(2).Wait(5000);
        pbx.Send(pbx.InDialog("ACK", "f4", pbx.Expect("f4", "SIP/2.0 200"), 1));
        // The simulator hangs up on its own after the configured one second; the 4000 ms wait
        // leaves room for that.
        pbx.Send(pbx.Reply(pbx.Expect("f4", "BYE ", ms: 4000), 200));
    }

    [Fact]
    public void TelephoneEventIsLeftOutForAPeerWithoutIt()
    {
        var (host, _) = StartHost(15105);
        using var _h = host;
        using var pbx = new Pbx(15205, 15105);
        // With dtmf false the offer lists only payload type 0.
        var ringing = pbx.Send(pbx.Invite("t1", "0698765432", dtmf: false)).Expect("t1", "SIP/2.0 180");
        host.Calls.AnswerPendingIncomingCallAsync().Wait(5000);
        var ok = pbx.Expect("t1", "SIP/2.0 200");
        // The regex anchors on the CR at the end of the m= line, so any payload type after 0 in
        // the answer fails it.
        Assert.All(new[] { ringing, ok }, m => Assert.Matches("(?m)^m=audio [0-9]+ RTP/AVP 0\r$", m));
        Assert.DoesNotContain("telephone-event", ringing + ok);
    }

    [Fact]
    public void ContractChannelLimitRefusesCallsAndTestCalls()
    {
        // With one contracted channel, the ringing l1 call uses up all capacity.
        var (host, logged) = StartHost(15106, channels: 1);
        using var _ = host;
        using var pbx = new Pbx(15206, 15106);
        pbx.Send(pbx.Invite("l1", "0698765432")).Expect("l1", "SIP/2.0 180");
        pbx.Send(pbx.Invite("l2", "0698765432")).Expect("l2", "SIP/2.0 486");
        pbx.Send(pbx.Register("0312345678", "lr", 1, 3600)).Expect("lr");
        // Test calls toward the PBX are held to the same limit: the task completes with false and
        // a log line.
        var refused = host.Calls.PlaceTestCallToPbxAsync("0312345678", "0698765432");
        Assert.True(refused.Wait(5000) && !refused.Result);
        Assert.True(logged("[網→PBX試験発信] 契約チャンネル数(1ch)を使い切っているため発信できません"));
    }

    [Fact]
    public void TestCallToThePbxCarriesIdentityAndPlaysRingbackThenBusyTone()
    {
        var (host, logged) = StartHost(15107);
        using var _ = host;
        using var pbx = new Pbx(15207, 15107);
        pbx.Send(pbx.Register("0312345678", "cr", 1, 3600)).Expect("cr");
        var call = host.Calls.PlaceTestCallToPbxAsync("0312345679", "0698765432");
        var invite = pbx.Expect("", "INVITE sip:0312345678@127.0.0.2:15207");
        foreach (var header in new[] { "P-Called-Party-ID: <sip:0312345679@ntt-east.ne.jp>", "P-Asserted-Identity: \"0698765432\"<sip:0698765432@", "Privacy: none", "Session-Expires: 300;refresher=uac", "Min-SE: 300" })
            Assert.Contains(header, invite);
        pbx.Send(pbx.Reply(invite, 180));
        // After the 180, ringback is written to the local sound device: more than 3000 bytes
        // within 400 ms.
        Assert.True(SoundDuring(400) > 3000, "pseudo ringback on the sound device");
        pbx.Send(pbx.Reply(invite, 200, pbx.Sdp("sendrecv")));
        Assert.True(call.Wait(5000) && call.Result);
        // An answered test call is listed among InboundCalls, and its display ends with the
        // in-call text.
        Assert.EndsWith("通話中", Assert.Single(host.Calls.InboundCalls).Display);
        host.Calls.HangupVoiceTestCall();
        pbx.Send(pbx.Reply(pbx.Expect(Pbx.CallId(invite), "BYE "), 200));

        var refused = host.Calls.PlaceTestCallToPbxAsync("0312345679", "0698765432");
        // The filter skips any repeat of the first call's INVITE, so the 486 goes to the new
        // attempt.
        pbx.Send(pbx.Reply(pbx.Expect("", "INVITE ", m => Pbx.CallId(m) != Pbx.CallId(invite)), 486));
        Assert.True(refused.Wait(5000) && !refused.Result && logged("PBXが受け付けませんでした(486"));
        Assert.True(SoundDuring(400) > 3000, "busy tone on the sound device");
        host.Calls.HangupVoiceTestCall();
        // After the hangup, at most a little leftover audio (under 1000 bytes in 300 ms) may still
        // reach the device.
        Assert.True(logged("BT(話中音)を止めました") && SoundDuring(300) < 1000, "busy tone stopped");
    }

    [Fact]
    public void SelfDialLoopsBackToThePbxAndRelaysRtp()
    {
        var (host, _) = StartHost(15108);
        using var _h = host;
        using var caller = new Pbx(15208, 15108);
        // Two Pbx objects on different ports act as the PBX's two sides: caller sends leg 1 and
        // callee receives leg 2.
        using var callee = new Pbx(15218, 15108);
        callee.Send(callee.Register("0312345678", "sr", 1, 3600)).Expect("sr");
        // The caller dials the other number. The simulator loops the call back to the contact
        // registered for 0312345678 and keeps the dialed number in the To header.
        caller.Send(caller.Invite("s1", "0312345679")).Expect("s1", "SIP/2.0 180");
        var leg2 = callee.Expect("", "INVITE ");
        Assert.Contains("To: <sip:0312345679@ntt-east.ne.jp>", leg2);
        Assert.True(caller.Rtp(300) > 5, "ringback on leg 1");
        callee.Send(callee.Reply(leg2, 200, callee.Sdp("sendrecv")));
        var ok = caller.Expect("s1", "SIP/2.0 200");
        caller.Send(caller.InDialog("ACK", "s1", ok, 1));
        // Both sides must send and count RTP at the same time, so the callee runs on a pool thread
        // while the caller runs here.
        var relayed = Task.Run(() => callee.Rtp(600, Pbx.RtpPort(leg2)));
        Assert.True(caller.Rtp(600, Pbx.RtpPort(ok)) > 5, "callee audio relayed to the caller");
        Assert.True(relayed.Result > 5, "caller audio relayed to the callee");
        // As UAS of leg 2, the callee's BYE swaps leg 2's From and To; the uas- tag matches the
        // one Reply added to the 200.
        callee.Send(callee.InDialog("BYE", Pbx.CallId(leg2), leg2, 2, uas: true));
        caller.Send(caller.Reply(caller.Expect("s1", "BYE "), 200));

        // With the 184 prefix, leg 2 is sent from anonymous with Privacy: id, and the callee's 486
        // is relayed back to leg 1.
        caller.Send(caller.Invite("s2", "1840312345679")).Expect("s2", "SIP/2.0 180");
        var anonymous = callee.Expect("", "INVITE ", m => Pbx.CallId(m) != Pbx.CallId(leg2));
        Assert.Contains("anonymous@anonymous.invalid", anonymous);
        Assert.Contains("Privacy: id", anonymous);
        callee.Send(callee.Reply(anonymous, 486));
        caller.Expect("s2", "SIP/2.0 486");
    }

    [Fact]
    public void SessionTimersAnswerUpdateRefreshAndExpire()
    {
        var (host, _) = StartHost(15109);
        using var _h = host;
        using var pbx = new Pbx(15209, 15109);
        // With the PBX as refresher at 1800 s, the 200 echoes that value and leaves the refresher
        // unchanged.
        pbx.Send(pbx.Invite("u1", "0698765432", extra: "Session-Expires: 1800;refresher=uac\n")).Expect("u1", "SIP/2.0 180");
        host.Calls.AnswerPendingIncomingCallAsync().Wait(5000);
        var ok = pbx.Expect("u1", "SIP/2.0 200");
        Assert.Contains("Session-Expires: 1800;refresher=uac", ok);
        pbx.Send(pbx.InDialog("ACK", "u1", ok, 1));
        // Responses are matched on "cseq UPDATE", so each reply pairs with its own UPDATE even
        // when several are in the backlog.
        string Update(string callId, int cseq, string extra, string body = "") =>
            pbx.Send(pbx.InDialog("UPDATE", callId, ok, cseq, body, extra)).Expect(callId, "SIP/2.0", m => m.Contains($"{cseq} UPDATE"));
        Assert.StartsWith("SIP/2.0 200", Update("u1", 2, "Session-Expires: 900;refresher=uac\n"));
        // 60 s is below the 300 s Min-SE, giving 422.
        Assert.StartsWith("SIP/2.0 422", Update("u1", 3, "Session-Expires: 60\n"));
        // An UPDATE carrying SDP is refused with 488, and a non-numeric Session-Expires with 400.
        Assert.StartsWith("SIP/2.0 488", Update("u1", 4, "", pbx.Sdp("sendrecv")));
        Assert.StartsWith("SIP/2.0 400", Update("u1", 5, "Session-Expires: soon\n"));
        // An UPDATE for an unknown Call-ID gets 481.
        Assert.StartsWith("SIP/2.0 481", Update("none", 2, ""));

        // The simulator as refresher, composed as LinuxSipHost does but on a clock the test moves:
        // UPDATE at half the interval, and a refresh the PBX refuses with 481 ends the call.
        double now = 0;
        using var transport = new SIPTransport();
        var config = ConfigurationCheck.Load(Config(15110));
        // The call simulator and the registrar each get a new ScenarioState.
        var calls = new SipCallSimulator(transport, new ScenarioState(), config, new SipRegistrarServer(transport, new ScenarioState(), config));
        // With automatic false, the timers act only on Tick, and their clock is the local variable
        // now, counted in seconds.
        using var timers = new LinuxSipSessionTimers(transport, calls.SessionTimerAgents, _ => { }, () => now, automatic: false);
        var channel = new SIPUDPChannel(IPAddress.Loopback, 15110);
        transport.AddSIPChannel(channel);
        timers.Start();
        using var pbx2 = new Pbx(15210, 15110);
        // refresher=uas with 90 s makes the simulator the side that refreshes.
        pbx2.Send(pbx2.Invite("u2", "0698765432", extra: "Session-Expires: 90;refresher=uas\n")).Expect("u2", "SIP/2.0 180");
        calls.AnswerPendingIncomingCallAsync().Wait(5000);
        pbx2.Send(pbx2.InDialog("ACK", "u2", pbx2.Expect("u2", "SIP/2.0 200"), 1));
        // 46 is just past half of 90, so this Tick sends a refresh UPDATE, in which the simulator
        // names itself uac.
        now = 46;
        timers.Tick();
        var refresh = pbx2.Expect("u2", "UPDATE ");
        Assert.Contains("Session-Expires: 90;refresher=uac", refresh);
        pbx2.Send(pbx2.Reply(refresh, 200, extra: "Session-Expires: 90;refresher=uac\nRequire: timer\n"));
        // The pause lets the simulator process the 200 before the clock moves again.
        Thread.Sleep(200);
        // 92 is again more than half an interval past the refresh at 46; the 481 reply to this
        // UPDATE makes the simulator send BYE.
        now = 92;
        timers.Tick();
        pbx2.Send(pbx2.Reply(pbx2.Expect("u2", "UPDATE "), 481));
        pbx2.Send(pbx2.Reply(pbx2.Expect("u2", "BYE "), 200));
        calls.StopAllCalls();
        channel.Close();
    }

    [Fact]
    public void CallsNoProgramReachesDoWhatTheySay()
    {
        var (host, logged) = StartHost(15111, channels: 4);
        using var _ = host;
        using var pbx = new Pbx(15211, 15111);
        // capacity starts at -1, so a later value of 1 proves the event fired.
        var (ringingStates, callStates, callLists, info, capacity) = (new List<bool>(), new List<bool>(), 0, "", (int?)-1);
        host.Calls.OnIncomingRingingStateChanged += ringingStates.Add;
        // Call state changes may come from SIP threads, so the list is locked both here and where
        // it is read.
        host.Calls.OnCallStateChanged += active => { lock (callStates) callStates.Add(active); };
        host.Calls.OnInboundCallsChanged += _ => Interlocked.Increment(ref callLists);
        host.Calls.OnIncomingCallInfo += (dialed, caller, _) => info = dialed + "/" + caller;
        host.Calls.OnConcurrentTestResult += result => capacity = result;

        pbx.Send(pbx.Invite("n1", "0698765432")).Expect("n1", "SIP/2.0 180");
        Assert.True(SoundDuring(400) > 3000, "ringtone on the sound device while the call rings");
        Assert.Equal("0698765432/0312345678", info);
        host.Calls.AnswerPendingIncomingCallAsync().Wait(5000);
        pbx.Send(pbx.InDialog("ACK", "n1", pbx.Expect("n1", "SIP/2.0 200"), 1));
        Assert.True(host.Calls.IsCallActive);
        host.Calls.Hangup();
        pbx.Send(pbx.Reply(pbx.Expect("n1", "BYE "), 200));
        // Ringing must have gone on and ended off, and the call list must have changed at least
        // three times: ringing, answered and ended.
        Assert.True(ringingStates.Contains(true) && !ringingStates[^1] && callLists >= 3);
        Until(() => { lock (callStates) return callStates.Contains(true) && !callStates[^1]; }, "call state events");

        // With no test call running, both hang-ups only log that nothing is in progress.
        host.Calls.HangupVoiceTestCall();
        host.Calls.HangupFaxTestCall();
        Assert.True(logged("[網→PBX試験発信] 進行中の発信はありません。") && logged("[網→PBX試験発信(FAX)] 進行中の発信はありません。"));

        pbx.Send(pbx.Register("0312345678", "nr", 1, 3600)).Expect("nr");
        // With a zero interval, the capacity test places calls back to back until the PBX refuses
        // one.
        var test = host.Calls.RunConcurrentCallCapacityTestAsync("0312345678", "0698765432", TimeSpan.Zero, CancellationToken.None);
        var first = pbx.Expect("", "INVITE ");
        pbx.Send(pbx.Reply(first, 180));
        // The first INVITE rings and the second is refused, so the measured capacity is 1.
        pbx.Send(pbx.Reply(pbx.Expect("", "INVITE ", m => Pbx.CallId(m) != Pbx.CallId(first), 3000), 486));
        Assert.True(test.Wait(8000));
        Assert.Equal(1, capacity);
        // The test then cancels the call still ringing.
        pbx.Expect(Pbx.CallId(first), "CANCEL ");
        Assert.False(host.Calls.IsCallActive);
    }

    /// <summary>The SIP console program (`sip &lt;config&gt;`) as its users run it.</summary>
    private sealed class Cli : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new();

        public Cli(int port)
        {
            // Runs the Linux console build that sits beside the test binaries, with its own
            // per-port config file.
            var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "HikariDenwaSimulator.Linux.dll"), "sip", Config(port)])
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // The child process gets the same sound settings as in-process hosts, so its audio
            // lands in the same files.
            info.Environment["XDG_CONFIG_HOME"] = Path.Combine(Root, "stubs");
            info.Environment["HIKARI_SOUND_FILE"] = SoundFile;
            _process = Process.Start(info)!;
            // Standard output and standard error go into one list; null Data marks the end of a
            // stream.
            DataReceivedEventHandler add = (_, e) => { if (e.Data is not null) lock (_lines) _lines.Add(e.Data); };
            _process.OutputDataReceived += add;
            _process.ErrorDataReceived += add;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Start-up may include loading the runtime, so the wait is 15 s.
            Until(() => Lines(0).Any(l => l.StartsWith("[SIP開始]")), "console start", 15000);
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while output keeps
        /// arriving.
        /// </summary>
        private string[] Lines(int start) { lock (_lines) return _lines.Skip(start).ToArray(); }

        public void Send(string command) => _process.StandardInput.WriteLine(command);

        public string[] Expect(string command, string text)
        {
            // Counting lines before sending means only output produced after this command is
            // searched.
            int start;
            lock (_lines) start = _lines.Count;
            Send(command);
            try { Until(() => Lines(start).Any(l => l.Contains(text)), text); }
            catch (Xunit.Sdk.XunitException) { throw new Xunit.Sdk.XunitException($"timed out: '{text}' after {command}; got: {string.Join(" | ", Lines(start))}"); }
            // The short pause lets the rest of the same output arrive; the test at 134 reads every
            // returned line.
            Thread.Sleep(100);
            return Lines(start);
        }

        public void Dispose()
        {
            // The console is asked to quit; if it has not exited after 8 s, its whole process tree
            // is killed.
            try { Send("quit"); if (!_process.WaitForExit(8000)) _process.Kill(true); }
            finally { _process.Dispose(); }
        }
    }

    /// <summary>The PBX: raw SIP over UDP from 127.0.0.2, with an RTP socket on port + 2.</summary>
    private sealed class Pbx : IDisposable
    {
        private static readonly IPAddress Address = IPAddress.Parse("127.0.0.2");
        private readonly UdpClient _sip, _rtp;
        private readonly int _port, _sim;
        /// <summary>
        /// Datagrams read while searching for a different match wait here until some expectation
        /// claims them.
        /// </summary>
        private readonly List<string> _backlog = new();

        public Pbx(int port, int simulatorPort)
        {
            (_port, _sim) = (port, simulatorPort);
            _sip = new UdpClient(new IPEndPoint(Address, port));
            _rtp = new UdpClient(new IPEndPoint(Address, port + 2));
        }

        /// <summary>
        /// Matching is case-insensitive and anchored at line starts; without a match the result is
        /// an empty string, so RtpPort throws on a message with no m=audio line.
        /// </summary>
        private static string Field(string message, string pattern) => Regex.Match(message, "(?im)^" + pattern).Groups[1].Value;
        public static string CallId(string message) => Field(message, @"Call-ID:\s*(\S+)");
        public static int RtpPort(string message) => int.Parse(Field(message, @"m=audio (\d+)"));
        private static string Header(string message, string name) => Field(message, name + @":\s*([^\r\n]*)");

        public Pbx Send(string message)
        {
            // Messages are written with plain newlines; the first blank line separates headers
            // from the body. Extra headers must therefore end in a newline or be empty.
            var parts = message.Replace("\r\n", "\n").Split("\n\n", 2);
            var body = parts.Length > 1 ? parts[1].Replace("\n", "\r\n") : "";
            // The head's trailing newlines are trimmed, Content-Type is added only with a body,
            // and Content-Length counts the body's UTF-8 bytes after conversion to CRLF.
            var text = parts[0].Replace("\n", "\r\n").TrimEnd() + (body.Length > 0 ? "\r\nContent-Type: application/sdp" : "")
                       + $"\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n" + body;
            _sip.Send(Encoding.UTF8.GetBytes(text), new IPEndPoint(IPAddress.Loopback, _sim));
            return this;
        }

        /// <summary>
        /// The offered port is this Pbx's RTP socket, and telephone-event 101 appears only when
        /// dtmf is true.
        /// </summary>
        public string Sdp(string direction, bool dtmf = true) =>
            $"v=0\no=pbx 1 1 IN IP4 127.0.0.2\ns=-\nc=IN IP4 127.0.0.2\nt=0 0\nm=audio {_port + 2} RTP/AVP 0{(dtmf ? " 101" : "")}\na=rtpmap:0 PCMU/8000\n"
            + (dtmf ? "a=rtpmap:101 telephone-event/8000\na=fmtp:101 0-15\n" : "") + $"a={direction}\n";

        /// <summary>
        /// The z9hG4bK prefix marks the branch as an RFC 3261 branch; the Contact names one fixed
        /// number unless Register rewrites it.
        /// </summary>
        private string Request(string method, string uri, string callId, int cseq, string from, string to, string branch, string extra = "", string body = "") =>
            $"{method} {uri} SIP/2.0\nVia: SIP/2.0/UDP 127.0.0.2:{_port};branch=z9hG4bK{branch}\nFrom: {from}\nTo: {to}\nCall-ID: {callId}\n" +
            $"CSeq: {cseq} {method}\nContact: <sip:0312345678@127.0.0.2:{_port}>\nMax-Forwards: 70\n{extra}\n{body}";

        /// <summary>
        /// The From tag is derived from the Call-ID, so every request of one call carries the same
        /// tag.
        /// </summary>
        private static string Me(string callId) => $"<sip:0312345678@ntt-east.ne.jp>;tag=pbx-{callId}";

        /// <summary>
        /// The Contact is rewritten to the registering number, binding that number to this Pbx's
        /// SIP socket.
        /// </summary>
        public string Register(string number, string callId, int cseq, int expires) =>
            Request("REGISTER", "sip:127.0.0.1", callId, cseq, Me(callId), $"<sip:{number}@ntt-east.ne.jp>", $"{callId}-{cseq}", $"Expires: {expires}\n")
                .Replace("Contact: <sip:0312345678@", $"Contact: <sip:{number}@");

        /// <summary>
        /// INVITEs always use CSeq 1 and branch callId-1; Cancel reuses that branch so the
        /// simulator matches it to the INVITE transaction.
        /// </summary>
        public string Invite(string callId, string number, bool dtmf = true, string extra = "") =>
            Request("INVITE", $"sip:{number}@127.0.0.1:{_sim}", callId, 1, Me(callId), $"<sip:{number}@ntt-east.ne.jp>", $"{callId}-1",
                "Allow: INVITE, ACK, BYE, CANCEL, UPDATE\nSupported: timer\nP-Asserted-Identity: <sip:0312345678@ntt-east.ne.jp>\n" + extra, Sdp("sendrecv", dtmf));

        public string Cancel(string callId) => Request("CANCEL", "sip:0@127.0.0.1", callId, 1, Me(callId), "<sip:0@ntt-east.ne.jp>", $"{callId}-1");

        /// <summary>A request in the dialog of the PBX's own call, or (uas) of a call the PBX took.</summary>
        public string InDialog(string method, string callId, string dialog, int cseq, string body = "", string extra = "", bool uas = false, string? branch = null) =>
            Request(method, $"sip:0@127.0.0.1:{_sim}", callId, cseq, uas ? $"{Header(dialog, "To")};tag=uas-{callId}" : Me(callId),
                uas ? Header(dialog, "From") : Header(dialog, "To"), branch ?? $"{callId}-{method}{cseq}", extra, body);

        /// <summary>
        /// Via, From, To, Call-ID and CSeq are copied from the request's head. A missing To tag
        /// becomes uas-callId, the tag InDialog later uses as UAS.
        /// </summary>
        public string Reply(string request, int status, string body = "", string extra = "")
        {
            var copied = request.Replace("\r\n", "\n").Split("\n\n")[0].Split('\n').Where(l => Regex.IsMatch(l, "^(Via|From|To|Call-ID|CSeq):"))
                .Select(l => l.StartsWith("To:") && !l.Contains(";tag=") ? $"{l};tag=uas-{CallId(request)}" : l);
            return $"SIP/2.0 {status} {(status == 200 ? "OK" : "Reason")}\n{string.Join("\n", copied)}\nContact: <sip:0312345678@127.0.0.2:{_port}>\n" +
                   $"Allow: INVITE, ACK, BYE, CANCEL, UPDATE\n{extra}\n{body}";
        }

        /// <summary>
        /// The backlog is searched first, then the socket is polled for at most 50 ms at a time.
        /// Each datagram joins the backlog and is checked on the next pass, and a match is removed
        /// so it is never returned twice.
        /// </summary>
        public string? TryExpect(Func<string, bool> match, int ms = 1500)
        {
            for (var deadline = Environment.TickCount64 + ms; ;)
            {
                lock (_backlog)
                {
                    var found = _backlog.FirstOrDefault(match);
                    if (found is not null) { _backlog.Remove(found); return found; }
                }
                var left = deadline - Environment.TickCount64;
                if (left <= 0) return null;
                // Poll takes microseconds, hence the factor of 1000.
                if (!_sip.Client.Poll((int)Math.Min(left, 50) * 1000, SelectMode.SelectRead)) continue;
                IPEndPoint? from = null;
                lock (_backlog) _backlog.Add(Encoding.UTF8.GetString(_sip.Receive(ref from)));
            }
        }

        /// <summary>
        /// An empty callId matches any Call-ID; the failure message lists each backlog entry's
        /// first line and Call-ID.
        /// </summary>
        public string Expect(string callId, string start = "SIP/2.0", Func<string, bool>? also = null, int ms = 5000) =>
            TryExpect(m => (callId == "" || CallId(m) == callId) && m.StartsWith(start) && (also?.Invoke(m) ?? true), ms)
            ?? throw new Xunit.Sdk.XunitException($"no '{start}' for {callId}; backlog: {string.Join(" | ", _backlog.Select(m => m.Split('\r')[0] + " " + CallId(m)))}");

        /// <summary>Counts RTP packets received during ms (earlier ones dropped), sending PCMU every 20 ms to sendTo when given.</summary>
        public int Rtp(int ms, int sendTo = 0)
        {
            // Packets queued before this call are drained so they are not counted.
            IPEndPoint? from = null;
            while (_rtp.Available > 0) _rtp.Receive(ref from);
            // 12 header bytes plus 160 bytes of payload, which is 20 ms of 8 kHz PCMU. 0x80 is RTP
            // version 2, and payload type 0 is PCMU.
            var packet = new byte[172];
            packet[0] = 0x80;
            var (count, now) = (0, Environment.TickCount64);
            long deadline = now + ms, nextSend = now;
            for (ushort seq = 0; now < deadline; now = Environment.TickCount64)
            {
                if (sendTo > 0 && now >= nextSend)
                {
                    (packet[2], packet[3], nextSend) = ((byte)(seq >> 8), (byte)seq++, nextSend + 20);
                    _rtp.Send(packet, new IPEndPoint(IPAddress.Loopback, sendTo));
                }
                // Waits until the next send, or 50 ms when only listening, but never past the
                // deadline and never less than 1 ms.
                var wait = Math.Max(1, Math.Min(sendTo > 0 ? nextSend - now : 50, deadline - now));
                // Any datagram of at least an RTP header's 12 bytes counts as a packet.
                if (_rtp.Client.Poll((int)wait * 1000, SelectMode.SelectRead) && _rtp.Receive(ref from).Length >= 12) count++;
            }
            return count;
        }

        /// <summary>
        /// Closing both sockets frees the ports for later tests.
        /// </summary>
        public void Dispose() { _sip.Dispose(); _rtp.Dispose(); }
    }
}

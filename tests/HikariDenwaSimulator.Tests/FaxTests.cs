/*
 * Exercises fax preparation and a full send-and-receive loop against real external tools. Render
 * writes a small PostScript original and has Ghostscript turn it into PDF, PNG, JPEG, BMP or TIFF.
 * FaxDocumentConverter.PrepareAsync converts that into a fax TIFF, and LibTiff reads each page
 * back through libtiff to check size, resolution, compression and a count of dark pixels. The
 * loopback test starts LinuxSipHost, registers a raw SIP contact aimed at the host's own fax
 * number, sends a fax call and compares the sent pages with the received file. Each test instance
 * owns a temporary folder that Dispose deletes with its contents.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using HikariDenwaSimulator;
using Xunit;

namespace HikariDenwaSimulator.Tests;

/// <summary>
/// Fax jobs through the real converter, the real SIP host and libfaxsend: originals are rendered
/// by Ghostscript from PostScript written here, so no binary test data is kept.
/// </summary>
public sealed class FaxTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test renders into its own folder; Render
    /// reuses the fixed names original.ps and original plus extension inside it, overwriting
    /// earlier output.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("fax-test-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Each case renders the given page count through one Ghostscript device; the formats that can
    /// hold several pages (PDF, TIFF) get two, the single-image ones get one.
    /// </summary>
    [Theory]
    [InlineData("pdfwrite", ".pdf", 2)]
    [InlineData("png16m", ".png", 1)]
    [InlineData("jpeg", ".jpg", 1)]
    [InlineData("bmp16m", ".bmp", 1)]
    [InlineData("tiff24nc", ".tif", 2)]
    public async Task PrepareAsyncTurnsEachKindIntoG3FaxPages(string device, string extension, int pages)
    {
        var source = Render(device, extension, pages);

        using var document = await FaxDocumentConverter.PrepareAsync(source);

        Assert.Equal(pages, document.PageCount);
        var read = LibTiff.ReadPages(document.TiffPath);
        Assert.Equal(pages, read.Count);
        Assert.All(read, page =>
        {
            // Every page must come out 1728 by 2292 pixels at 204 by 196 dpi with TIFF compression
            // 3 (CCITT Group 3), whatever the source format was.
            Assert.Equal((1728u, 2292u, 204f, 196f, 3u), (page.Width, page.Height, page.XResolution, page.YResolution, page.Compression));
            // The dark-pixel count must show that text was drawn, yet stay at most a quarter of
            // the page: 1728 * 2292 / 4 = 990144 pixels.
            Assert.InRange(page.BlackPixels, 1000, 1728 * 2292 / 4);
        });
    }

    [Fact]
    public async Task PrepareAsyncRefusesOtherKindsAndMoreThan50Pages()
    {
        // Only the GIF signature bytes are written; no valid image is needed, because the
        // converter is expected to refuse the kind.
        var gif = Path.Combine(_directory, "original.gif");
        File.WriteAllBytes(gif, Encoding.ASCII.GetBytes("GIF89a"));
        await Assert.ThrowsAsync<NotSupportedException>(() => FaxDocumentConverter.PrepareAsync(gif));

        // The refused conversion leaves no temporary folder behind.
        var temporary = Path.Combine(Path.GetTempPath(), "HikariDenwaSimulator");
        string[] Folders() => Directory.Exists(temporary) ? Directory.GetDirectories(temporary) : [];
        var before = Folders();
        // MaximumPages + 1 pages at 20 dpi exceed the limit by exactly one while keeping the
        // render tiny: a 200-point-wide page is about 56 pixels across.
        var tooLong = Render("tiffg3", ".tif", FaxDocumentConverter.MaximumPages + 1, "-r20");
        await Assert.ThrowsAsync<InvalidDataException>(() => FaxDocumentConverter.PrepareAsync(tooLong));
        // The temporary root must list exactly the same subfolders, in the same order, as before
        // the refused conversion.
        Assert.Equal(before, Folders());
    }

    [Fact]
    public async Task FaxSentToTheOwnReceiverArrivesInTheReceiveFolder()
    {
        var config = LoadTemplate();
        config.ListenAddress = "127.0.0.51";
        config.ListenPort = FreeUdpPort(config.ListenAddress);
        var logs = new List<string>();
        using var host = new LinuxSipHost(config);
        host.OnLog += message => { lock (logs) logs.Add(message); };
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // OnFaxReceived.
        var received = new TaskCompletionSource<(string Path, int Pages, bool Success)>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Calls.OnFaxReceived += (path, pages, success) => received.TrySetResult((path, pages, success));
        host.Start();

        // The PBX's registration points its Contact at the simulator's own fax number.
        await RegisterAsync(config, $"sip:{config.FaxReceiveNumber}@{config.ListenAddress}:{config.ListenPort}");

        using var document = await FaxDocumentConverter.PrepareAsync(Render("pdfwrite", ".pdf", 2));
        var sent = LibTiff.ReadPages(document.TiffPath);
        // The result only says whether the call connected; the received file arrives separately
        // through OnFaxReceived, so both are checked below.
        var connected = await host.Calls.PlaceTestFaxCallToPbxAsync(config.DhcpContractedNumber, "0311112222",
            document.TiffPath, document.PageCount);

        var log = string.Join(Environment.NewLine, logs);
        Assert.True(connected, log);
        // Waits at most 10 seconds for the receive event; if the delay finishes first, WhenAny
        // returns the delay task and Assert.Same fails.
        Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10_000)));
        var (path, pages, success) = await received.Task;
        try
        {
            Assert.True(success, log);
            Assert.Equal(2, pages);
            Assert.Equal(SimulatorPaths.FaxReceiveDirectory, Path.GetDirectoryName(path));
            Assert.Contains("送信完了。2ページ送信", log);
            var got = LibTiff.ReadPages(path);
            // Sent and received pages must match one for one in size and dark-pixel count, so a
            // page lost or altered on the way fails here.
            Assert.Equal(sent.Select(p => (p.Width, p.Height, p.BlackPixels)), got.Select(p => (p.Width, p.Height, p.BlackPixels)));
        }
        finally
        {
            File.Delete(path);
            // The receive folder is removed only when this test's file was its last entry, so
            // other received faxes stay in place.
            if (!Directory.EnumerateFileSystemEntries(SimulatorPaths.FaxReceiveDirectory).Any()) Directory.Delete(SimulatorPaths.FaxReceiveDirectory);
        }
    }

    /// <summary>Writes a PostScript original of numbered pages and renders it with gs.</summary>
    private string Render(string device, string extension, int pages, string resolution = "-r72")
    {
        // A 200 by 100 point page with 40-point Helvetica; each showpage appended below ends one
        // numbered page, so the page count equals the loop count.
        var script = new StringBuilder("%!PS\n<< /PageSize [200 100] >> setpagedevice /Helvetica findfont 40 scalefont setfont\n");
        for (var page = 1; page <= pages; page++)
            script.Append($"10 30 moveto (FAX {page}) show showpage\n");
        var ps = Path.Combine(_directory, "original.ps");
        File.WriteAllText(ps, script.ToString());
        var output = Path.Combine(_directory, "original" + extension);
        // -dBATCH and -dNOPAUSE let gs run unattended and exit after the file; the resolution
        // argument defaults to 72 dpi.
        using var gs = Process.Start("/usr/bin/gs",
            ["-q", "-dSAFER", "-dBATCH", "-dNOPAUSE", resolution, "-sDEVICE=" + device, "-sOutputFile=" + output, ps])!;
        gs.WaitForExit();
        // A nonzero Ghostscript exit fails the test here instead of showing up later as a
        // converter error.
        Assert.Equal(0, gs.ExitCode);
        return output;
    }

    /// <summary>
    /// Walks up from the test output folder until appsettings.template.json is found; at the
    /// filesystem root Parent is null and the loop throws NullReferenceException.
    /// </summary>
    private static SimulatorConfig LoadTemplate()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "appsettings.template.json"))) directory = directory.Parent!;
        return ConfigurationCheck.Load(Path.Combine(directory.FullName, "appsettings.template.json"));
    }

    private static int FreeUdpPort(string address)
    {
        // Binding port 0 lets the OS choose a free UDP port; disposing the probe releases it so
        // the host can bind it afterwards.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>A PBX's REGISTER sent as raw SIP over UDP; waits for the 200 OK.</summary>
    private static async Task RegisterAsync(SimulatorConfig config, string contact)
    {
        // Replies come back to this ephemeral loopback port, which the Via header below
        // advertises.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var local = (IPEndPoint)udp.Client.LocalEndPoint!;
        var aor = $"sip:{config.DhcpContractedNumber}@{config.DhcpSipDomain}";
        // Fresh GUIDs make the branch, From tag and Call-ID unique for each registration; the
        // caller's URI goes into Contact unchanged.
        var request = $"REGISTER sip:{config.DhcpSipDomain} SIP/2.0\r\n" +
                      $"Via: SIP/2.0/UDP {local};branch=z9hG4bK{Guid.NewGuid():N}\r\n" +
                      "Max-Forwards: 70\r\n" +
                      $"From: <{aor}>;tag={Guid.NewGuid():N}\r\n" +
                      $"To: <{aor}>\r\n" +
                      $"Call-ID: {Guid.NewGuid():N}@{local.Address}\r\n" +
                      "CSeq: 1 REGISTER\r\n" +
                      $"Contact: <{contact}>\r\n" +
                      "Expires: 3600\r\n" +
                      "Content-Length: 0\r\n\r\n";
        var bytes = Encoding.ASCII.GetBytes(request);
        await udp.SendAsync(bytes, new IPEndPoint(IPAddress.Parse(config.ListenAddress), config.ListenPort));
        // If no final reply arrives within 5 seconds, ReceiveAsync is cancelled and throws,
        // failing the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        while (true)
        {
            var reply = Encoding.ASCII.GetString((await udp.ReceiveAsync(timeout.Token)).Buffer);
            // Provisional 1xx responses are skipped; the first final response must be 200, and any
            // other code fails the assertion.
            if (reply.StartsWith("SIP/2.0 1")) continue;
            Assert.StartsWith("SIP/2.0 200", reply);
            return;
        }
    }

    /// <summary>Reads each page of a TIFF through libtiff: size, resolution, compression, black pixels.</summary>
    internal static class LibTiff
    {
        private const string Lib = "libtiff.so.6";
        [DllImport(Lib)] private static extern nint TIFFOpen(string path, string mode);
        [DllImport(Lib)] private static extern void TIFFClose(nint tiff);
        [DllImport(Lib)] private static extern int TIFFReadDirectory(nint tiff);
        [DllImport(Lib)] private static extern int TIFFGetField(nint tiff, uint tag, out uint value);
        /// <summary>
        /// TIFFGetField is variadic and writes through a pointer of the tag's type, so entry-point
        /// aliases bind it with ushort and float out parameters.
        /// </summary>
        [DllImport(Lib, EntryPoint = "TIFFGetField")] private static extern int GetShort(nint tiff, uint tag, out ushort value);
        [DllImport(Lib, EntryPoint = "TIFFGetField")] private static extern int GetFloat(nint tiff, uint tag, out float value);
        [DllImport(Lib)] private static extern int TIFFReadRGBAImage(nint tiff, uint width, uint height, [Out] uint[] raster, int stop);

        public static List<(uint Width, uint Height, float XResolution, float YResolution, uint Compression, int BlackPixels)> ReadPages(string path)
        {
            var tiff = TIFFOpen(path, "r");
            // A zero handle means libtiff could not open the file.
            Assert.NotEqual(0, tiff);
            var pages = new List<(uint, uint, float, float, uint, int)>();
            try
            {
                // After TIFFOpen the first directory is current; TIFFReadDirectory advances to the
                // next page and returns 0 after the last, so each page is read once.
                do
                {
                    // Standard TIFF tags: 256 ImageWidth, 257 ImageLength, 259 Compression
                    // (16-bit), 282 and 283 XResolution and YResolution (float). Return values are
                    // not checked.
                    TIFFGetField(tiff, 256, out uint width);
                    TIFFGetField(tiff, 257, out uint height);
                    GetShort(tiff, 259, out ushort compression);
                    GetFloat(tiff, 282, out float x);
                    GetFloat(tiff, 283, out float y);
                    var raster = new uint[width * height];
                    // TIFFReadRGBAImage decodes any compression into packed 32-bit pixels; a stop
                    // value of 1 ends at the first error, and a zero return fails the assertion.
                    Assert.NotEqual(0, TIFFReadRGBAImage(tiff, width, height, raster, 1));
                    // The low byte of each packed pixel is red; a value below 128 counts the pixel
                    // as black, which is enough for bilevel fax pages.
                    pages.Add((width, height, x, y, compression, raster.Count(pixel => (pixel & 0xff) < 128)));
                } while (TIFFReadDirectory(tiff) != 0);
            }
            finally { TIFFClose(tiff); }
            return pages;
        }
    }
}

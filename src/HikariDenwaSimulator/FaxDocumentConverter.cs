/*
 * Turns a PDF, PNG, JPEG, BMP or TIFF document into a temporary multi-page fax TIFF: 1728x2292
 * pixels per page, 1-bit, CCITT Group 3 at 204x196 dpi. PrepareAsync creates a private temporary
 * directory and sends PDFs through Ghostscript to an intermediate TIFF. Every source then goes
 * through ConvertImages, which decodes each page to RGBA and hands it to WritePage to scale,
 * centre and threshold it. The result is a PreparedFaxDocument whose Dispose removes the file and
 * directory; on failure, the partial output and directory are deleted instead.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace HikariDenwaSimulator;

/// <summary>
/// Owns the converted TIFF and the temporary directory that holds it; disposing deletes both.
/// </summary>
public sealed class PreparedFaxDocument(string sourcePath, string tiffPath, int pageCount) : IDisposable
{
    public string SourcePath { get; } = sourcePath;
    public string TiffPath { get; } = tiffPath;
    public int PageCount { get; } = pageCount;

    public void Dispose()
    {
        // The file goes first because Directory.Delete without recursion needs an empty directory;
        // I/O and permission errors are swallowed so Dispose does not throw them.
        try
        {
            File.Delete(TiffPath);
            Directory.Delete(Path.GetDirectoryName(TiffPath)!);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

public static class FaxDocumentConverter
{
    public const int PageWidth = 1728, PageHeight = 2292;
    /// <summary>
    /// Checked on the finished TIFF and, for TIFF sources, on the input page count as well.
    /// </summary>
    public const int MaximumPages = 50;
    public static bool IsSupported(string path)
        => Extensions.Contains(Path.GetExtension(path));

    public static async Task<PreparedFaxDocument> PrepareAsync(
        string sourcePath, CancellationToken token = default)
    {
        sourcePath = Path.GetFullPath(sourcePath);
        if (!IsSupported(sourcePath))
            throw new NotSupportedException("PDF・PNG・JPEG・BMP・TIFFの原稿を選択してください。");
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("原稿が見つかりません。", sourcePath);
        token.ThrowIfCancellationRequested();

        // A GUID-named subdirectory per call keeps concurrent conversions apart; on Linux it is
        // narrowed to owner-only access.
        string directory = Path.Combine(Path.GetTempPath(),
            "HikariDenwaSimulator", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        if (OperatingSystem.IsLinux())
            File.SetUnixFileMode(directory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string output = Path.Combine(directory, "document.tif");
        try
        {
            if (Path.GetExtension(sourcePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                string rendered = Path.Combine(directory, "rendered.tif");
                try
                {
                    // The Ghostscript output is read back as TIFF input, so PDF pages get the same
                    // scaling and thresholding as images.
                    await ConvertPdfAsync(sourcePath, rendered, token);
                    await Task.Run(() => ConvertImages(rendered, output, token), token);
                }
                finally { if (File.Exists(rendered)) File.Delete(rendered); }
            }
            else await Task.Run(() => ConvertImages(sourcePath, output, token), token);

            // Counted on the finished file, so a 51-page Ghostscript result is rejected here.
            int pages = TiffPages(output);
            if (pages is < 1 or > MaximumPages)
                throw new InvalidDataException($"FAX原稿は1～{MaximumPages}ページにしてください。");
            return new PreparedFaxDocument(sourcePath, output, pages);
        }
        catch
        {
            // rendered.tif is already removed by the inner finally, so deleting the output leaves
            // the directory empty for the non-recursive delete.
            if (File.Exists(output)) File.Delete(output);
            Directory.Delete(directory);
            throw;
        }
    }

    /// <summary>
    /// Runs Ghostscript on the PDF at fax resolution and page size; each argument goes into
    /// ArgumentList separately, so paths with spaces need no quoting.
    /// </summary>
    private static async Task ConvertPdfAsync(string source, string output, CancellationToken token)
    {
        var info = new ProcessStartInfo("/usr/bin/gs")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        string[] arguments = [
            "-dSAFER", "-dBATCH", "-dNOPAUSE", "-dQUIET", "-dFIXEDMEDIA", "-dPDFFitPage",
            "-sDEVICE=tiffg3", "-r204x196", "-g1728x2292",
            $"-dLastPage={MaximumPages + 1}",
            $"-sOutputFile={output}", source
        ];
        foreach (string argument in arguments) info.ArgumentList.Add(argument);

        // Caller cancellation and a 3-minute limit share one token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        using var process = Process.Start(info)
            ?? throw new IOException("PDF変換用のGhostscriptを起動できません。");
        // Both pipes are drained before waiting, so the process cannot stall on a full output
        // buffer.
        Task<string> standardOutput = process.StandardOutput.ReadToEndAsync();
        Task<string> standardError = process.StandardError.ReadToEndAsync();
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (Exception failure)
        {
            // On cancellation or timeout, the whole process tree is killed and reaped, then the
            // original exception is rethrown with its stack trace.
            if (!process.HasExited) process.Kill(true);
            await process.WaitForExitAsync(CancellationToken.None);
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        await standardOutput;
        string error = await standardError;
        // The standard error text is added to the exception message.
        if (process.ExitCode != 0)
            throw new InvalidDataException("PDFを変換できませんでした: " + error.Trim());
    }

    /// <summary>
    /// Each TIFF directory is one page; the handle is closed even if the count throws.
    /// </summary>
    public static int TiffPages(string path)
    {
        nint tiff = Tiff.Open(path, "r");
        try { return checked((int)Tiff.TIFFNumberOfDirectories(tiff)); }
        finally { Tiff.TIFFClose(tiff); }
    }

    /// <summary>
    /// Writes one output page per input page; TIFF sources are read page by page with libtiff, and
    /// any other file is decoded once as a single RGBA image.
    /// </summary>
    private static void ConvertImages(string source, string output, CancellationToken token)
    {
        nint destination = Tiff.Open(output, "w");
        try
        {
            string extension = Path.GetExtension(source).ToLowerInvariant();
            if (extension is ".tif" or ".tiff")
            {
                nint input = Tiff.Open(source, "r");
                try
                {
                    uint pages = Tiff.TIFFNumberOfDirectories(input);
                    if (pages is < 1 or > MaximumPages)
                        throw new InvalidDataException("TIFF原稿のページ数が上限を超えています。");
                    for (uint page = 0; page < pages; page++)
                    {
                        token.ThrowIfCancellationRequested();
                        Tiff.Check(Tiff.TIFFSetDirectory(input, page));
                        Tiff.Check(Tiff.TIFFGetField(input, Tiff.TIFFTAG_IMAGEWIDTH, out uint width));
                        Tiff.Check(Tiff.TIFFGetField(input, Tiff.TIFFTAG_IMAGELENGTH, out uint height));
                        CheckSize(width, height);
                        // The cast to int fits because CheckSize capped width*height at
                        // 40,000,000.
                        var raster = new uint[checked((int)(width * height))];
                        // libtiff packs raster pixels with red in the low byte, then green and
                        // blue, with alpha in the high byte; the luma formula in WritePage expects
                        // this layout.
                        Tiff.Check(Tiff.TIFFReadRGBAImageOriented(
                            input, width, height, raster, (int)Tiff.ORIENTATION_TOPLEFT, 1));
                        // Missing or non-positive resolution tags fall back to 96 dpi.
                        float dpiX = 96, dpiY = 96;
                        if (Tiff.GetFloat(input, Tiff.TIFFTAG_XRESOLUTION, out float xResolution) != 0 && xResolution > 0) dpiX = xResolution;
                        if (Tiff.GetFloat(input, Tiff.TIFFTAG_YRESOLUTION, out float yResolution) != 0 && yResolution > 0) dpiY = yResolution;
                        // Unit 3 is centimetres in TIFF, so e.g. 80 px/cm becomes 203.2 dpi.
                        if (Tiff.GetShort(input, Tiff.TIFFTAG_RESOLUTIONUNIT, out ushort unit) != 0 && unit == 3)
                        {
                            dpiX *= 2.54f;
                            dpiY *= 2.54f;
                        }
                        WritePage(destination, checked((int)width), checked((int)height),
                            (x, y) => raster[(y * (int)width) + x], token, dpiX, dpiY);
                    }
                }
                finally { Tiff.TIFFClose(input); }
                return;
            }

            var image = LinuxRasterDecoder.Read(source);
            WritePage(destination, image.Width, image.Height, (x, y) =>
            {
                // Four bytes per pixel, in R, G, B, A order.
                int offset = ((y * image.Width) + x) * 4;
                byte alpha = image.Rgba[offset + 3];
                // Blends each channel over white: alpha 255 keeps the component and alpha 0 gives
                // 255; a 0 component at alpha 128 gives (0 + 255*127)/255 = 127.
                static uint Composite(byte component, ref byte alpha) =>
                    (uint)((component * alpha + 255 * (255 - alpha)) / 255);
                return Composite(image.Rgba[offset], ref alpha)
                    | Composite(image.Rgba[offset + 1], ref alpha) << 8
                    | Composite(image.Rgba[offset + 2], ref alpha) << 16
                    | 0xff00_0000u;
            }, token);
        }
        finally { Tiff.TIFFClose(destination); }
    }

    private static void CheckSize(uint width, uint height)
    {
        // Multiplied as ulong, so 70000 x 70000 cannot wrap before the 40,000,000-pixel test.
        ulong pixels = (ulong)width * height;
        if (width == 0 || height == 0 || pixels > 40_000_000)
            throw new InvalidDataException("画像サイズが不正、または大きすぎます。");
    }

    /// <summary>
    /// Renders one source image as the next output page. It fits the image inside the margins while
    /// keeping its physical aspect ratio, centres it, and writes 1-bit rows in which dark pixels
    /// become black.
    /// </summary>
    private static void WritePage(nint destination, int width, int height,
        Func<int, int, uint> pixel, CancellationToken token,
        double dpiX = 96, double dpiY = 96)
    {
        const double xRes = 204, yRes = 196;
        const double marginX = 40.15748031496063;
        const double marginY = 38.58267716535433;
        // The same header for every page: one 1728x2292 strip, 1-bit MinIsWhite, Group 3
        // compression with no options, top-left orientation, and resolution unit 2 (inches).
        foreach ((uint tag, uint value) in new[]
        {
            (Tiff.TIFFTAG_IMAGEWIDTH, (uint)PageWidth),
            (Tiff.TIFFTAG_IMAGELENGTH, (uint)PageHeight),
            (Tiff.TIFFTAG_BITSPERSAMPLE, 1u),
            (Tiff.TIFFTAG_COMPRESSION, Tiff.COMPRESSION_CCITTFAX3),
            (Tiff.TIFFTAG_PHOTOMETRIC, Tiff.PHOTOMETRIC_MINISWHITE),
            (Tiff.TIFFTAG_FILLORDER, 1u),
            (Tiff.TIFFTAG_ORIENTATION, Tiff.ORIENTATION_TOPLEFT),
            (Tiff.TIFFTAG_SAMPLESPERPIXEL, 1u),
            (Tiff.TIFFTAG_ROWSPERSTRIP, (uint)PageHeight),
            (Tiff.TIFFTAG_PLANARCONFIG, 1u),
            (Tiff.TIFFTAG_GROUP3OPTIONS, 0u),
            (Tiff.TIFFTAG_RESOLUTIONUNIT, 2u)
        })
            Tiff.Check(Tiff.SetUInt(destination, tag, value));
        Tiff.Check(Tiff.SetDouble(destination, Tiff.TIFFTAG_XRESOLUTION, xRes));
        Tiff.Check(Tiff.SetDouble(destination, Tiff.TIFFTAG_YRESOLUTION, yRes));

        double availableWidth = PageWidth - marginX * 2;
        double availableHeight = PageHeight - marginY * 2;
        // Source size in output pixels at the source's own dpi; e.g. 1700x2200 at 200 dpi gives
        // 1734x2156.
        double sourceWidth = width / dpiX * xRes;
        double sourceHeight = height / dpiY * yRes;
        // Continuing the example, the available area is about 1647.7x2214.8, so scale = min(0.950,
        // 1.027) = 0.950, giving 1648x2049 pixels placed at left 40, top 121.
        double scale = Math.Min(availableWidth / sourceWidth, availableHeight / sourceHeight);
        int scaledWidth = Math.Max(1, (int)Math.Round(width / dpiX * scale * xRes));
        int scaledHeight = Math.Max(1, (int)Math.Round(height / dpiY * scale * yRes));
        int left = (PageWidth - scaledWidth) / 2, top = (PageHeight - scaledHeight) / 2;
        // 1728 pixels at 8 per byte; cleared for every row so blank rows stay white.
        byte[] row = new byte[216];
        for (int y = 0; y < PageHeight; y++)
        {
            token.ThrowIfCancellationRequested();
            Array.Clear(row);
            if (y >= top && y < top + scaledHeight)
                for (int x = left; x < left + scaledWidth; x++)
                {
                    // Nearest-neighbour sampling, clamped to the last source pixel.
                    int sourceX = Math.Min(width - 1, (x - left) * width / scaledWidth);
                    int sourceY = Math.Min(height - 1, (y - top) * height / scaledHeight);
                    uint color = pixel(sourceX, sourceY);
                    // Integer luma with 299/587/114 weights on red, green and blue. Values below
                    // 128 set the bit, which is black under MinIsWhite, and the leftmost pixel
                    // sits in the high bit.
                    uint luma = (299 * (color & 0xff) + 587 * (color >> 8 & 0xff) + 114 * (color >> 16 & 0xff)) / 1000;
                    if (luma < 128) row[x / 8] |= (byte)(0x80 >> x % 8);
                }
            if (Tiff.TIFFWriteScanline(destination, row, (uint)y) < 0)
                throw new IOException("TIFFの書き込みに失敗しました。");
        }
        // Closing the directory makes the next WritePage call start a new page.
        Tiff.Check(Tiff.TIFFWriteDirectory(destination));
    }

    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"
    };

    /// <summary>
    /// Minimal libtiff bindings; the tag constants are the standard TIFF tag numbers.
    /// </summary>
    private static class Tiff
    {
        private const string Lib = "libtiff.so.6";

        public const uint TIFFTAG_IMAGEWIDTH = 256;
        public const uint TIFFTAG_IMAGELENGTH = 257;
        public const uint TIFFTAG_BITSPERSAMPLE = 258;
        public const uint TIFFTAG_COMPRESSION = 259;
        public const uint TIFFTAG_PHOTOMETRIC = 262;
        public const uint TIFFTAG_FILLORDER = 266;
        public const uint TIFFTAG_ORIENTATION = 274;
        public const uint TIFFTAG_SAMPLESPERPIXEL = 277;
        public const uint TIFFTAG_ROWSPERSTRIP = 278;
        public const uint TIFFTAG_XRESOLUTION = 282;
        public const uint TIFFTAG_YRESOLUTION = 283;
        public const uint TIFFTAG_PLANARCONFIG = 284;
        public const uint TIFFTAG_GROUP3OPTIONS = 292;
        public const uint TIFFTAG_RESOLUTIONUNIT = 296;
        public const uint COMPRESSION_CCITTFAX3 = 3;
        public const uint PHOTOMETRIC_MINISWHITE = 0;
        public const uint ORIENTATION_TOPLEFT = 1;

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern nint TIFFOpen([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string mode);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void TIFFClose(nint handle);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint TIFFNumberOfDirectories(nint handle);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int TIFFSetDirectory(nint handle, uint directory);
        /// <summary>
        /// The field setters are bound to entry points in the hikari_tiff library, with one binding
        /// for each value type.
        /// </summary>
        [DllImport("hikari_tiff", EntryPoint = "hikari_tiff_set_uint", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetUInt(nint handle, uint tag, uint value);
        [DllImport("hikari_tiff", EntryPoint = "hikari_tiff_set_double", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetDouble(nint handle, uint tag, double value);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int TIFFGetField(nint handle, uint tag, out uint value);
        /// <summary>
        /// The same TIFFGetField entry point is bound again with float and ushort out parameters
        /// for the resolution tags.
        /// </summary>
        [DllImport(Lib, EntryPoint = "TIFFGetField", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetFloat(nint handle, uint tag, out float value);
        [DllImport(Lib, EntryPoint = "TIFFGetField", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetShort(nint handle, uint tag, out ushort value);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int TIFFWriteScanline(nint handle, byte[] row, uint index, uint sample = 0);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int TIFFWriteDirectory(nint handle);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int TIFFReadRGBAImageOriented(
            nint handle, uint width, uint height, [Out] uint[] pixels,
            int orientation, int stopOnError);

        /// <summary>
        /// Turns a null handle into an exception, so callers never hold 0.
        /// </summary>
        public static nint Open(string path, string mode)
            => TIFFOpen(path, mode) is not 0 and var value
                ? value : throw new InvalidDataException("TIFFファイルを開けません。");
        /// <summary>
        /// The libtiff calls passed here report failure as 0; TIFFWriteScanline is checked
        /// separately for negative results.
        /// </summary>
        public static void Check(int result)
        {
            if (result == 0) throw new InvalidDataException("TIFF処理に失敗しました。");
        }
    }
}

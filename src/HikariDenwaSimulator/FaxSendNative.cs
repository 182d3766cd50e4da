/*
 * Declares the managed entry points of the native faxsend library. One create function builds a
 * sender from a TIFF path and the other builds a receiver that writes to a TIFF path; each returns
 * an opaque handle. That handle is the first argument to every other function: registering
 * completion, frame and phase B/D callbacks with a user-data pointer, setting modem and
 * compression masks, and exchanging 16-bit audio samples through rx and tx. faxsend_free releases
 * the handle.
 */
using System.Runtime.InteropServices;
using SIPSorceryMedia.Abstractions;

namespace HikariDenwaSimulator;

/// <summary>
/// Raw P/Invoke declarations for the native faxsend library's C API.
/// </summary>
/// <remarks>
/// Cdecl calling convention is used; delegates for callbacks must be kept alive for their lifetime.
/// </remarks>
internal static class FaxSendNative
{
    /// <summary>
    /// A bare name, so the runtime's native library probing adds the platform prefix and extension
    /// when it loads the library.
    /// </summary>
    private const string DllName = "faxsend";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CompletionCallback(IntPtr userData, int completionCode, int pagesTx, int bitRate);

    /// <summary>
    /// msg is an unmanaged pointer to len bytes and can be read with Marshal.Copy. incoming is an
    /// int flag, not a bool.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FrameCallback(IntPtr userData, int incoming, IntPtr msg, int len);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PhaseCallback(IntPtr userData, int resultCode);

    /// <summary>
    /// CharSet.Ansi marshals both strings as null-terminated single-byte strings, so characters
    /// outside the ANSI code page may not survive in paths or idents.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern IntPtr faxsend_create(string tiffPath, string localIdent);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern IntPtr faxsend_create_receiver(string tiffOutPath, string localIdent);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_completion_callback(IntPtr handle, CompletionCallback callback, IntPtr userData);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_frame_callback(IntPtr handle, FrameCallback callback, IntPtr userData);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_phase_b_callback(IntPtr handle, PhaseCallback callback, IntPtr userData);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_phase_d_callback(IntPtr handle, PhaseCallback callback, IntPtr userData);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_supported_modems(IntPtr handle, int supportedModems);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_supported_compressions(IntPtr handle, int supportedCompressions);

    /// <summary>
    /// A short[] is blittable, so the array is pinned for the duration of the call and the native
    /// side reads up to count samples from it in place.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int faxsend_rx(IntPtr handle, short[] samples, int count);

    /// <summary>
    /// outBuffer is pinned in the same way, so samples the native side writes into it are visible
    /// in managed code without a copy back.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int faxsend_tx(IntPtr handle, short[] outBuffer, int maxCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_free(IntPtr handle);
}

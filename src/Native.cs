/*
 * Declares the entry points of the native gdesk_client library: a control channel and a viewer
 * channel, each opened with callbacks and a context pointer and returning a handle that the
 * matching send and close calls take. Strings go out as UTF-8, and Utf8 reads strings the library
 * returns.
 */
using System.Runtime.InteropServices;

namespace GalviTo;

internal static class Native
{
    private const string Library = "gdesk_client";

    /// <summary>
    /// Delegates passed to the library must stay referenced on the managed side while it may still
    /// call them, or the garbage collector can reclaim them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void JsonCallback(IntPtr context, IntPtr json);

    /// <summary>
    /// Carries the same arguments that MonitorSurface.Accept takes, plus the monitor number.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FrameCallback(IntPtr context, uint monitor, IntPtr bgra, int width, int height, int stride);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr gdesk_version();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr gdesk_control_open(JsonCallback callback, IntPtr context);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gdesk_control_send(
        IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gdesk_control_close(IntPtr handle);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr gdesk_viewer_open(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string pipe,
        FrameCallback frames,
        JsonCallback events,
        IntPtr context);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gdesk_viewer_send(
        IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gdesk_viewer_close(IntPtr handle);

    /// <summary>
    /// A null pointer yields an empty string.
    /// </summary>
    public static string Utf8(IntPtr pointer) => Marshal.PtrToStringUTF8(pointer) ?? string.Empty;
}

using System.Runtime.InteropServices;

namespace GalviTo;

/// <summary>
/// A low-level keyboard hook on the UI thread that hands every key to the session and swallows
/// it, so that keys such as Alt+Tab and the Windows key reach only the remote computer.
/// </summary>
internal sealed class KeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const uint LLKHF_EXTENDED = 0x01;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VkCode, ScanCode, Flags, Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    private readonly Action<ushort, bool, bool> _onKey;
    /// <summary>Kept in a field so the GC cannot collect it while Windows still calls it.</summary>
    private readonly HookProc _proc;
    private nint _hook;

    /// <param name="onKey">Scan code, extended, down.</param>
    public KeyboardHook(Action<ushort, bool, bool> onKey)
    {
        _onKey = onKey;
        _proc = Callback;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
    }

    private nint Callback(int code, nint wParam, nint lParam)
    {
        // A negative code must go on to the next hook untouched.
        if (code < 0) return CallNextHookEx(_hook, code, wParam, lParam);
        var key = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
        _onKey((ushort)key.ScanCode, (key.Flags & LLKHF_EXTENDED) != 0,
            (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN);
        // Nonzero swallows the key.
        return 1;
    }

    public void Dispose()
    {
        if (_hook == nint.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
    }
}

using System.Runtime.InteropServices;

namespace Mivatix.DESC.Client.Platforms.Windows;

internal static class NativeMethods
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern nint FindWindow(string? lpClassName, string? lpWindowName);

    /// <summary>
    /// Brings an already-running instance of the app window to the foreground.
    /// </summary>
    public static void BringExistingInstanceToFront()
    {
        // Matched by exact window title with any class. When no window has that title, nothing
        // happens.
        nint hwnd = FindWindow(null, "DESC Uploader");
        if (hwnd != nint.Zero)
        {
            // The return value is ignored; Windows may refuse to change the foreground window.
            SetForegroundWindow(hwnd);
        }
    }
}

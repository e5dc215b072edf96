using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ModelLibrary.App.Native;

/// <summary>
/// Flashes a window's taskbar button until the user brings the window to the front.
/// </summary>
internal static class WindowAttention
{
    private const uint FlashAll = 0x3;
    private const uint FlashUntilForeground = 0xC;

    internal static void Flash(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var info = new FlashWindowInfo
        {
            Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
            Handle = handle,
            Flags = FlashAll | FlashUntilForeground
        };
        FlashWindowEx(ref info);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashWindowInfo
    {
        public uint Size;
        public IntPtr Handle;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashWindowInfo info);
}

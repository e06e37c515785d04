using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BrineNor.Windows;

/// <summary>
/// Borderless fullscreen over the monitor that holds the window, and the exact way back. Bounds
/// are read in device pixels from Win32; a failing Win32 call throws Win32Exception.
/// </summary>
public sealed class WindowPresentation(Window window)
{
    /// <summary>
    /// The state, chrome and normal bounds before Enter; a maximized window keeps its normal
    /// bounds in RestoreBounds, so both come back on Exit.
    /// </summary>
    private (WindowState State, WindowStyle Style, ResizeMode Resize, Rect Normal)? saved;

    public void Enter()
    {
        saved ??= (window.WindowState, window.WindowStyle, window.ResizeMode,
            window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds);
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowState = WindowState.Normal;
        Refit();
    }

    public void Exit()
    {
        if (saved is not { } previous) return;
        saved = null;
        window.WindowStyle = previous.Style;
        window.ResizeMode = previous.Resize;
        window.WindowState = WindowState.Normal;
        window.Left = previous.Normal.Left;
        window.Top = previous.Normal.Top;
        window.Width = previous.Normal.Width;
        window.Height = previous.Normal.Height;
        window.WindowState = previous.State;
    }

    /// <summary>
    /// Places the window over its monitor again, e.g. after a display or DPI change.
    /// </summary>
    public void Refit()
    {
        var monitor = MonitorBounds();
        if (!SetWindowPos(Handle, 0, (int)monitor.X, (int)monitor.Y, (int)monitor.Width, (int)monitor.Height, NoZOrder | FrameChanged)) throw new Win32Exception();
    }

    public Rect MonitorBounds()
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        var monitor = MonitorFromWindow(Handle, DefaultToNearest);
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info)) throw new Win32Exception();
        return info.Monitor.ToRect();
    }

    public Rect CurrentBounds()
    {
        if (!GetWindowRect(Handle, out var bounds)) throw new Win32Exception();
        return bounds.ToRect();
    }

    private nint Handle => new WindowInteropHelper(window).Handle;

    private const uint DefaultToNearest = 2;
    private const uint NoZOrder = 0x0004;
    private const uint FrameChanged = 0x0020;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
        public readonly Rect ToRect() => new(Left, Top, Right - Left, Bottom - Top);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(nint window, out NativeRect rect);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SelreNia.Services;

/// <summary>
/// The displays as Windows numbers them (\\.\DISPLAY2 is 2) with their bounds, so "Identify" and
/// the monitor lists show the numbers of the Windows display settings. Elsewhere the list is empty
/// and the caller numbers the screens in order.
/// </summary>
public static class WindowsDisplayInfo
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);

    public static List<(int number, int x, int y, int w, int h)> GetDisplays()
    {
        var list = new List<(int number, int x, int y, int w, int h)>();
        if (!OperatingSystem.IsWindows()) return list;
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            // The device name ends in the display's number, e.g. \\.\DISPLAY2.
            if (GetMonitorInfo(monitor, ref info)
                && int.TryParse(info.Device.TrimStart('\\', '.').Replace("DISPLAY", ""), out int number))
                list.Add((number, info.Monitor.Left, info.Monitor.Top,
                    info.Monitor.Right - info.Monitor.Left, info.Monitor.Bottom - info.Monitor.Top));
            return true;
        }, IntPtr.Zero);
        return list;
    }
}

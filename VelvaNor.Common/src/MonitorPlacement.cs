using System.Runtime.InteropServices;

namespace VelvaNor.Common;

/// <summary>
/// Display-monitor geometry and placement policy, shared by the kiosk (lock, member prompt — always
/// on a non-primary "Toolkit" monitor) and Canteen (onscreen keyboard — always on the opposite
/// monitor).
/// </summary>
public record MonitorInfo(string Device, int X, int Y, int Width, int Height, bool Primary)
{
    /// <summary>
    /// Right and bottom edges are exclusive, so two adjacent monitors never both claim a boundary
    /// pixel.
    /// </summary>
    public bool Contains(int px, int py)
        => px >= X && px < X + Width && py >= Y && py < Y + Height;
}

public static class ToolkitMonitor
{
    /// <summary>
    /// The configured NON-primary monitor when it exists AND is valid (a configured primary is
    /// ignored as a misconfiguration); otherwise the lowest-name non-primary monitor. May be null.
    /// </summary>
    public static MonitorInfo? Pick(IReadOnlyList<MonitorInfo> monitors, string? configuredDevice)
    {
        if (!string.IsNullOrWhiteSpace(configuredDevice))
        {
            // The configured name is trimmed and matched case-insensitively against device names.
            var chosen = monitors.FirstOrDefault(m => string.Equals(m.Device, configuredDevice.Trim(), StringComparison.OrdinalIgnoreCase));
            // A configured device that is missing or primary falls through to the fallback instead
            // of returning null.
            if (chosen is not null && !chosen.Primary) return chosen;
        }
        // Ordering by name keeps the choice stable whatever the enumeration order. This is null
        // when only the primary is attached.
        return monitors.Where(m => !m.Primary).OrderBy(m => m.Device, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
    }
}

/// <summary>
/// Enumerate the attached displays in real (unscaled) pixels. Enumeration runs inside a
/// Per-Monitor-V2 DPI context so the rects are physical pixels even when the calling thread is
/// not DPI-aware and a monitor is scaled.
/// </summary>
public static class MonitorLayout
{
    private delegate bool MonitorEnumProc(nint hMon, nint hdc, nint rect, nint data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public int L, T, R, B;        // rcMonitor
        public int WL, WT, WR, WB;    // rcWork
        public uint Flags;            // MONITORINFOF_PRIMARY = 1
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc cb, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint hMon, ref MONITORINFOEX mi);

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint ctx);

    internal static readonly nint PerMonitorV2 = new(-4);   // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2

    /// <summary>Run <paramref name="body"/> in a Per-Monitor-V2 context so GDI/WPF monitor APIs report real pixels.</summary>
    internal static T WithRealPixels<T>(Func<T> body)
    {
        nint previous = nint.Zero;
        // If the call fails or returns zero, the context was not changed, and previous stays zero
        // so nothing is restored.
        try { previous = SetThreadDpiAwarenessContext(PerMonitorV2); } catch { /* pre-Win10-1607: best effort */ }
        try { return body(); }
        finally
        {
            // The caller's previous context is restored so the thread is not left Per-Monitor-V2
            // after the call.
            if (previous != nint.Zero)
                try { SetThreadDpiAwarenessContext(previous); } catch { }
        }
    }

    public static List<MonitorInfo> Current()
        => WithRealPixels(() =>
        {
            var monitors = new List<MonitorInfo>();
            EnumDisplayMonitors(nint.Zero, nint.Zero, (h, _, _, _) =>
            {
                // cbSize must equal the extended struct size, including the 32-character device
                // name, for GetMonitorInfo to fill in Device.
                var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                if (GetMonitorInfo(h, ref mi))
                    monitors.Add(new MonitorInfo(mi.Device, mi.L, mi.T, mi.R - mi.L, mi.B - mi.T, (mi.Flags & 1) != 0));
                return true;
            }, nint.Zero);
            return monitors;
        });
}

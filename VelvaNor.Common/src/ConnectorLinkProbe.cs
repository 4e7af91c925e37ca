using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VelvaNor.Common;

/// <summary>
/// Which of the three processes are running and which of the two links between them are up.
/// </summary>
public record LinkSnapshot(
    bool GsProRunning,
    bool ConnectorRunning,
    bool LauncherRunning,
    bool LauncherLink,
    bool GsProLink,
    string? Error = null)
{
    public bool AllRunning => GsProRunning && ConnectorRunning && LauncherRunning;

    public bool Healthy => LauncherLink && GsProLink;

    public string Missing => (!LauncherLink, !GsProLink) switch
    {
        (true, true) => "Uneekor Launcher is not connected to GSPconnect and GSPconnect is not connected to GSPro",
        (true, false) => "Uneekor Launcher is not connected to GSPconnect",
        (false, true) => "GSPconnect is not connected to GSPro",
        _ => ""
    };

    public override string ToString() =>
        Error is not null
            ? "error: " + Error
            : $"GSPro={(GsProRunning ? "up" : "down")} GSPconnect={(ConnectorRunning ? "up" : "down")} " +
              $"UneekorLauncher={(LauncherRunning ? "up" : "down")} " +
              $"launcher->connector={(LauncherLink ? "linked" : "MISSING")} connector->GSPro={(GsProLink ? "linked" : "MISSING")}";
}

/// <summary>
/// One TCP row of the whole machine's table — enough to know which process owns a socket
/// and where it connects. State is the MIB_TCP_STATE number; 2 is Listen, 5 is Established.
/// </summary>
public readonly record struct TcpEntry(int Pid, int State, int LocalPort, int RemotePort)
{
    public const int Listen = 2;
    public const int Established = 5;
}

/// <summary>
/// Meters how much of the GSPro ↔ GSPconnect ↔ Uneekor Launcher link is actually up, to
/// catch the chain coming up half-broken.
///
/// Every process can be alive and every port listening while the chain is still broken;
/// the only difference is whether the data sockets between the processes are established.
/// This reads the machine's TCP table, which needs no elevation, and matches its rows to
/// the three processes.
/// </summary>
public static class ConnectorLinkProbe
{
    public const string GsProProcess = "GSPro";
    public const string ConnectorProcess = "GSPconnect";
    public const string LauncherProcess = "UneekorLauncher";

    // GetExtendedTcpTable(TCP_TABLE_OWNER_PID_ALL) rows are fixed-size, with every
    // port held in network byte order in the low 16 bits.
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const uint ErrorInsufficientBuffer = 122;
    private const int Row4Size = 24; // dwState, localAddr, localPort, remoteAddr, remotePort, dwOwningPid
    private const int Row6Size = 56; // ucLocalAddr[16], dwLocalScopeId, dwLocalPort, ucRemoteAddr[16], dwRemoteScopeId, dwRemotePort, dwState, dwOwningPid

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

    /// <summary>
    /// Both link edges, read on whatever interval the caller picks. Never throws: a probe
    /// that cannot see is its own answer, not an exception the watchdog's timer has to catch.
    /// </summary>
    public static LinkSnapshot Probe()
    {
        try
        {
            var gsPro = Pids(GsProProcess);
            var connector = Pids(ConnectorProcess);
            var launcher = Pids(LauncherProcess);

            var (gsProRunning, connectorRunning, launcherRunning) =
                (gsPro.Count > 0, connector.Count > 0, launcher.Count > 0);

            // Asked before reading two whole TCP tables: the link cannot be healthy
            // without all three processes, so this is where most ticks end.
            if (!gsProRunning || !connectorRunning || !launcherRunning)
                return new LinkSnapshot(gsProRunning, connectorRunning, launcherRunning, false, false);

            var rows = new List<TcpEntry>();
            var failure = ReadTable(AfInet, into: rows);
            // Both families land in one list, so a listener found in either table can match an
            // established row from either.
            var failure6 = ReadTable(AfInet6, into: rows);
            // One family refusing (IPv6 may be turned off) is not a failure; only when
            // neither table can be read is this an error.
            if (failure is not null && failure6 is not null)
                return new LinkSnapshot(true, true, true, false, false, "IPv4: " + failure + "; IPv6: " + failure6);

            var (launcherLink, gsProLink) = Match(rows, gsPro, connector, launcher);
            return new LinkSnapshot(true, true, true, launcherLink, gsProLink);
        }
        catch (Exception e)
        {
            // The policy discards any snapshot carrying Error, so the false running flags here
            // never reach its start/stop tracking.
            return new LinkSnapshot(false, false, false, false, false, e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Just the matching, with the tables handed in. Separate so it can be tested against a
    /// recorded table rather than the live box.
    ///
    /// The launcher link is an established launcher row whose remote port is one GSPconnect
    /// listens on. The GSPro link is an established GSPconnect row whose remote port is one
    /// GSPro listens on.
    /// </summary>
    public static (bool LauncherLink, bool GsProLink) Match(
        IEnumerable<TcpEntry> rows, ISet<int> gsProPids, ISet<int> connectorPids, ISet<int> launcherPids)
    {
        // Materialised because it is walked twice.
        var rowList = rows as IReadOnlyCollection<TcpEntry> ?? rows.ToList();

        // Ports GSPconnect and GSPro are listening on.
        var connectorListenerPorts = new HashSet<int>();
        var gsProListenerPorts = new HashSet<int>();
        // Every listener is collected before any established row is checked, so the order of rows
        // in the table doesn't matter.
        foreach (var e in rowList)
        {
            if (e.State != TcpEntry.Listen) continue;
            if (connectorPids.Contains(e.Pid)) connectorListenerPorts.Add(e.LocalPort);
            if (gsProPids.Contains(e.Pid)) gsProListenerPorts.Add(e.LocalPort);
        }

        bool launcher = false, gsPro = false;
        foreach (var e in rowList)
        {
            if (e.State != TcpEntry.Established) continue;
            if (launcherPids.Contains(e.Pid) && connectorListenerPorts.Contains(e.RemotePort))
                launcher = true;
            if (connectorPids.Contains(e.Pid) && gsProListenerPorts.Contains(e.RemotePort))
                gsPro = true;
        }
        return (launcher, gsPro);
    }

    private static HashSet<int> Pids(string name)
    {
        var pids = new HashSet<int>();
        foreach (var p in Process.GetProcessesByName(name))
        {
            // Reading Id can throw for a process that has exited since the list was taken. That
            // process is then simply not counted. Dispose runs either way.
            try { pids.Add(p.Id); } catch { } finally { p.Dispose(); }
        }
        return pids;
    }

    /// <summary>
    /// Asks with zero for the size, pads what it says back, and goes around again when the
    /// table grew between the two calls.
    /// </summary>
    private static string? ReadTable(int family, List<TcpEntry> into)
    {
        int size = 0;
        for (int attempt = 0; attempt < 4; attempt++)
        {
            // With a null buffer the call reports ErrorInsufficientBuffer and writes the needed
            // size into size.
            uint r = GetExtendedTcpTable(nint.Zero, ref size, false, family, TcpTableOwnerPidAll, 0);
            if (r != 0 && r != ErrorInsufficientBuffer) return $"GetExtendedTcpTable size query returned {r}";
            // No size means no table, and an empty table is not treated as an error.
            if (size <= 0) return null;

            // The padding absorbs rows added between the two calls. 4096 bytes is about 170 IPv4
            // rows or 73 IPv6 rows.
            size += 4096;
            nint buffer = Marshal.AllocHGlobal(size);
            try
            {
                r = GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidAll, 0);
                // finally frees this buffer, and the next attempt asks for the size again.
                if (r == ErrorInsufficientBuffer) continue; // grew while we were allocating
                if (r != 0) return $"GetExtendedTcpTable returned {r}";

                int count = Marshal.ReadInt32(buffer);
                int rowSize = family == AfInet ? Row4Size : Row6Size;
                // Widened to long so a bogus count cannot overflow into a check that passes.
                if (4L + (long)count * rowSize > size)
                    return $"table says {count} rows but the buffer is {size} bytes";

                for (int i = 0; i < count; i++)
                {
                    // The first 4 bytes hold the row count.
                    nint row = buffer + 4 + i * rowSize;
                    // IPv4 offsets: state 0, local port 8, remote port 16, pid 20. In IPv6 rows,
                    // the 16-byte address plus scope id put the local port at 20, then the remote
                    // port at 44, state at 48 and pid at 52.
                    if (family == AfInet)
                        into.Add(new TcpEntry(
                            Pid: Marshal.ReadInt32(row, 20),
                            State: Marshal.ReadInt32(row, 0),
                            LocalPort: Port(Marshal.ReadInt32(row, 8)),
                            RemotePort: Port(Marshal.ReadInt32(row, 16))));
                    else
                        into.Add(new TcpEntry(
                            Pid: Marshal.ReadInt32(row, 52),
                            State: Marshal.ReadInt32(row, 48),
                            LocalPort: Port(Marshal.ReadInt32(row, 20)),
                            RemotePort: Port(Marshal.ReadInt32(row, 44))));
                }
                return null;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // Gives up after four tries, each starting again from a fresh size query.
        return "the TCP table kept growing while it was read";
    }

    // Stored big-endian in the low 16 bits, e.g. 2271 comes back as 0xDF08.
    private static int Port(int raw) => ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);
}

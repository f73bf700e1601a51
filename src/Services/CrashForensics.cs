using System.Management;
using System.Runtime.InteropServices;

namespace DeskProfiles.Services;

/// <summary>
/// Traces of how each session ended. A session marker beside diagnostics.log (build, start, pid)
/// is written at start and marked clean by QuitApp; a marker still unmarked at the next start
/// means the previous session crashed, hung or was killed. A watchdog thread logs UI-thread
/// freezes that end without a crash.
/// </summary>
public static class CrashForensics
{
    const string CleanLine = "fin=propre";

    static string MarkerFile => Path.Combine(Path.GetDirectoryName(DiagLog.FilePath)!, "session.marker");

    // Verdict on the previous session, set by OnStartup for the diagnostics report.
    static string? _previousSession;
    static long _lastUiTick;

    /// <summary>Build signature: version, architecture and the executable's build time.</summary>
    static string BuildSignature()
    {
        string stamp = "?";
        try
        {
            if (Environment.ProcessPath is { } exe && File.Exists(exe))
                stamp = File.GetLastWriteTimeUtc(exe).ToString("yyyy-MM-dd HH:mm:ss") + "Z";
        }
        catch { }
        return $"{ContactService.AppVersion} {ContactService.Arch} exe={stamp}";
    }

    public static void OnStartup()
    {
        try
        {
            var lines = File.Exists(MarkerFile) ? File.ReadAllLines(MarkerFile) : null;
            _previousSession = Describe(lines);
            if (lines is { Length: > 0 } && !lines.Contains(CleanLine))
            {
                DiagLog.Write("session précédente terminée SANS sortie propre (plantage, gel ou arrêt forcé) : " + string.Join(" ", lines));
                DateTime since = File.GetLastWriteTime(MarkerFile).AddDays(-1);
                foreach (var e in AppEvents(since, 8))
                    DiagLog.Write("  journal Windows : " + e);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerFile)!);
            File.WriteAllLines(MarkerFile, new[]
            {
                "build=" + BuildSignature(),
                "début=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "pid=" + Environment.ProcessId,
            });
        }
        catch (Exception ex) { DiagLog.Write("session : marqueur non écrit " + ex.GetType().Name + ": " + ex.Message); }
    }

    public static void MarkCleanExit()
    {
        try { File.AppendAllLines(MarkerFile, new[] { CleanLine }); }
        catch { }
    }

    /// <summary>The last session as its marker tells it (before this one's, once started).</summary>
    public static string DescribeMarker() => _previousSession ?? DescribeMarkerFile();

    static string DescribeMarkerFile()
    {
        try { return Describe(File.Exists(MarkerFile) ? File.ReadAllLines(MarkerFile) : null); }
        catch (Exception ex) { return "illisible (" + ex.GetType().Name + ")"; }
    }

    /// <summary>Lines of a marker (null: no marker) as a verdict.</summary>
    static string Describe(string[]? lines)
    {
        if (lines == null) return "aucune trace (premier démarrage)";
        string facts = string.Join(" ", lines.Where(l => l != CleanLine));
        return facts + (lines.Contains(CleanLine) ? " → fin propre" : " → fin NON propre (plantage, gel ou arrêt forcé)");
    }

    public static string Shorten(string line)
    {
        if (string.IsNullOrEmpty(line)) return "(aucune)";
        line = line.Replace("\r", " ").Replace("\n", " ");
        return line.Length <= 160 ? line : line.Substring(0, 160) + "…";
    }

    [DllImport("kernel32.dll")]
    static extern bool QueryUnbiasedInterruptTime(out ulong unbiasedTime);

    /// <summary>Milliseconds the machine has been awake (sleep not counted); -1 where unknown.</summary>
    static long AwakeTick()
    {
        try { return QueryUnbiasedInterruptTime(out ulong t) ? (long)(t / 10_000UL) : -1L; }
        catch { return -1L; }
    }

    /// <summary>
    /// Posts a heartbeat to the UI thread about once a second; the background thread compares the
    /// last answer with the clock (UiFreezeDetector) and logs freezes, their end and sleep gaps.
    /// </summary>
    public static void StartUiWatchdog(Action<Action> postToUi)
    {
        long start = Environment.TickCount64;
        Interlocked.Exchange(ref _lastUiTick, start);
        var detector = new UiFreezeDetector(start, AwakeTick());
        new Thread(() =>
        {
            while (true)
            {
                try { postToUi(() => Interlocked.Exchange(ref _lastUiTick, Environment.TickCount64)); }
                catch { }
                Thread.Sleep(1000);
                var messages = detector.Check(Environment.TickCount64, AwakeTick(), Interlocked.Read(ref _lastUiTick),
                                              DateTime.Now, DiagLog.LastLine ?? string.Empty, out long sleepShiftMs);
                if (sleepShiftMs > 0) Interlocked.Add(ref _lastUiTick, sleepShiftMs);
                foreach (var message in messages)
                    DiagLog.Write(message);
            }
        })
        { IsBackground = true, Name = "DeskProfiles UI watchdog" }.Start();
    }

    /// <summary>
    /// This app's crashes and hangs in the Windows Application log since <paramref name="since"/>,
    /// newest first, at most <paramref name="max"/>; empty where the log cannot be read.
    /// </summary>
    public static List<string> AppEvents(DateTime since, int max)
    {
        var events = new List<string>();
        try
        {
            string from = ManagementDateTimeConverter.ToDmtfDateTime(since);
            using var searcher = new ManagementObjectSearcher(
                "SELECT TimeGenerated, SourceName, EventCode, Message FROM Win32_NTLogEvent " +
                "WHERE Logfile='Application' AND TimeGenerated >= '" + from + "' AND " +
                "(SourceName='Application Error' OR SourceName='Application Hang' OR SourceName='.NET Runtime' OR SourceName='Windows Error Reporting')");
            foreach (ManagementObject e in searcher.Get())
            {
                string message = e["Message"]?.ToString() ?? "";
                if (!message.Contains("DeskProfiles", StringComparison.OrdinalIgnoreCase)) continue;
                string when = ManagementDateTimeConverter.ToDateTime(e["TimeGenerated"]?.ToString() ?? from).ToString("yyyy-MM-dd HH:mm:ss");
                events.Add($"{when} {e["SourceName"]} ({e["EventCode"]}) : {Shorten(message)}");
            }
        }
        catch { return new List<string>(); }
        return events.OrderByDescending(e => e).Take(max).ToList();
    }
}

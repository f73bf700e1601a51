using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DeskProfiles.Services;

/// <summary>
/// Anonymous usage telemetry.
///
/// Every event carries the app build (app_version/arch/os_build), the common
/// parameters supplied by the caller and the event's own parameters. No
/// persistent identifier is generated or sent.
///
/// Events are queued in telemetry.json and sent best-effort in the background;
/// the app never blocks on this and ignores all failures.
///
/// The published build reports to ProductionEndpoint, a dev build sends
/// nothing; DESKPROFILES_PING_URL overrides either way.
/// </summary>
public sealed class TelemetryService
{
    public const string ProductionEndpoint = "https://ping-collector.example/ping.php";

    public static string? Endpoint
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("DESKPROFILES_PING_URL");
            // A blank or whitespace-only variable is ignored and does not turn sending off.
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            return DiagLog.IsDevBuildApp ? null : ProductionEndpoint;
        }
    }
    /// <summary>
    /// One shared client for all sends. A response slower than 6 s surfaces as an exception and is
    /// treated as retryable.
    /// </summary>
    private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
    private const int MaxPending = 30;
    private const int MaxRetries = 5;

    private readonly object gate = new();
    private readonly Func<bool> enabled;
    private readonly Func<Dictionary<string, string>> commonParams;
    private int flushing;

    public TelemetryService(Func<bool> enabled, Func<Dictionary<string, string>> commonParams)
    {
        this.enabled = enabled;
        this.commonParams = commonParams;
        // The state is loaded once here. Later changes to the file by another process are not seen
        // by this instance.
        state = Load();
    }

    public static string AppVersion
    {
        get
        {
            try
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v is null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { return "?"; }
        }
    }
    internal static string Arch => System.Runtime.InteropServices.RuntimeInformation
        .ProcessArchitecture.ToString().ToLowerInvariant();
    private static string OsBuild => Environment.OSVersion.Version.Build.ToString();

    // "Has this counter already been reported from this machine?"
    // Markers live in HKCU, one DWORD per event name, where 1 = reported.
    // A capped event whose marker is set is still tallied locally, but no
    // longer queued for sending.
    internal static string markerKeyPath = "Software\\DeskProfiles\\Telemetry";
    public static bool MarkerSet(string name)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(markerKeyPath);
            // Only a nonzero DWORD counts as set. A missing key, another value kind or a registry
            // error reads as not set.
            return k?.GetValue(name) is int v && v != 0;
        }
        catch { return false; }
    }
    private static void SetMarker(string name)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(markerKeyPath);
            k?.SetValue(name, 1, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>
    /// Every telemetry marker set on this machine, sorted by name.
    /// </summary>
    public static IReadOnlyList<string> MarkersSet()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(markerKeyPath);
            if (k is null) return Array.Empty<string>();
            return k.GetValueNames()
                .Where(n => k.GetValue(n) is int v && v != 0)
                .OrderBy(n => n)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>One-line telemetry state, for the diagnostics bubble.</summary>
    public string DescribeForDiagnostics()
    {
        lock (gate)
        {
            // "-" means no startup has been recorded yet, so fresh/legacy is not yet known.
            string fresh = state.FirstSeenUtc is null ? "-" : (state.FreshInstall ? "fresh" : "legacy");
            return $"enabled={enabled()} sending={(Endpoint != null ? "on" : "off")} install={fresh} " +
                   $"first-seen={state.FirstSeenUtc:yyyy-MM-dd} pending={state.Pending.Count} " +
                   $"counts=[{string.Join(", ", state.Counts.Select(kv => $"{kv.Key}={kv.Value}"))}] " +
                   $"témoins=[{string.Join(", ", MarkersSet())}]";
        }
    }

    /// <summary>
    /// Telemetry state read straight from disk rather than from a live
    /// instance, so another process's writes are visible too.
    /// </summary>
    public static string DescribeStoredState()
    {
        // This reads the file each call instead of using a live instance's state, which may differ
        // from it until that instance saves.
        var s = Load();
        string fresh = s.FirstSeenUtc is null ? "-" : (s.FreshInstall ? "fresh" : "legacy");
        return $"sending={(Endpoint != null ? "on" : "off")} install={fresh} first-seen={s.FirstSeenUtc:yyyy-MM-dd} " +
               $"pending={s.Pending.Count} counts=[{string.Join(", ", s.Counts.Select(kv => $"{kv.Key}={kv.Value}"))}] " +
               $"témoins=[{string.Join(", ", MarkersSet())}]";
    }

    /// <summary>
    /// Event names the app emits.
    /// </summary>
    public static readonly string[] KnownEvents =
    {
        "setup_started", "setup_done", "app_uninstalled", "app_first_run",
        "second_instance_ok", "second_profile_signed_in",
    };

    // ---------------------------------------------------------------- API

    public void OnStartup(bool freshInstall, bool appFound, string appVia)
    {
        bool firstRun;
        lock (gate)
        {
            // A null FirstSeenUtc means no earlier startup was recorded in the state file.
            // FreshInstall is taken only then and never overwritten.
            firstRun = state.FirstSeenUtc is null;
            if (firstRun)
            {
                state.FirstSeenUtc = DateTime.UtcNow;
                state.FreshInstall = freshInstall;
            }
            // Backfill markers from counters kept locally by earlier builds.
            foreach (var kv in state.Counts)
                if (kv.Value > 0 && !MarkerSet(kv.Key))
                    SetMarker(kv.Key);
        }
        // First launch on this machine after a fresh install: reported once. With telemetry off,
        // Track would return without saving, so the first-seen state is saved below instead.
        if (firstRun && freshInstall && enabled())
        {
            Track("app_first_run", new()
            {
                ["app_found"] = appFound ? "1" : "0",
                ["app_via"] = appVia ?? "none",
            }, 1);
            // Track has already saved and flushed, so returning here avoids doing both twice.
            return;
        }
        SaveLocked();
        Flush();
    }

    /// <summary>Queue an event and persist it. Called from background threads
    /// too. <paramref name="cap"/> limits how many times an event is reported
    /// per machine: a capped event is always tallied locally, but once its
    /// marker is set or the cap is exceeded it is no longer queued.</summary>
    public void Track(string name, Dictionary<string, string>? p = null, int cap = int.MaxValue)
    {
        try
        {
            if (!enabled()) return;
            var e = new Event { Name = name, Ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            e.Params["app_version"] = AppVersion;
            e.Params["arch"] = Arch;
            e.Params["os_build"] = OsBuild;
            // A throwing commonParams only loses the common parameters. Caller parameters are
            // applied last, so they override common and build values with the same key.
            try { foreach (var kv in commonParams()) e.Params[kv.Key] = kv.Value; } catch { }
            if (p != null) foreach (var kv in p) e.Params[kv.Key] = kv.Value;
            lock (gate)
            {
                // Uncapped events (cap == int.MaxValue) are neither counted nor marked.
                if (cap != int.MaxValue)
                {
                    bool reported = MarkerSet(name);
                    state.Counts.TryGetValue(name, out var n);
                    n++;
                    state.Counts[name] = n;
                    // Example with cap 1: the first call makes n=1, queues the event and sets the
                    // marker. A second call makes n=2, which is over the cap, so it is only
                    // counted. A marker already in the registry blocks queueing even at n=1.
                    if (n > cap || reported)
                    {
                        // Local tally already advanced above — only the
                        // queueing stops here.
                        Save();
                        // n==1 with the marker already set means the marker came from an earlier
                        // install on this machine and not from this state file, so this is logged
                        // once.
                        if (reported && n == 1) DiagLog.Write($"telemetry skipped {name} (témoin d'une installation antérieure)");
                        return;
                    }
                    SetMarker(name);
                }
                state.Pending.Add(e);
                while (state.Pending.Count > MaxPending) state.Pending.RemoveAt(0);
                Save();
            }
            DiagLog.Write($"telemetry queued {name} [{string.Join(" ", e.Params.Select(kv => kv.Key + "=" + kv.Value))}]");
            Flush();
        }
        catch { }
    }

    /// <summary>Drop everything queued. Counts are kept.</summary>
    public void ClearPending()
    {
        lock (gate) { state.Pending.Clear(); Save(); }
    }

    internal int PendingCount { get { lock (gate) return state.Pending.Count; } }
    internal int CountOf(string e)
    { lock (gate) return state.Counts.TryGetValue(e, out var n) ? n : 0; }

    /// <summary>Fire-and-forget; never blocks the caller.</summary>
    public void Flush() => _ = FlushAsync();

    internal Task FlushAsync()
    {
        // Only one send loop runs at a time. A call made while a loop is running returns at once,
        // and that loop picks up whatever is already queued, because it keeps sending until the
        // queue is empty.
        if (Interlocked.Exchange(ref flushing, 1) == 1) return Task.CompletedTask;
        return Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        bool emptied = false;
        try
        {
            // The endpoint is read once per loop. A null endpoint (dev build with no override)
            // leaves everything queued and unsent.
            var url = Endpoint;
            while (true)
            {
                Event? head;
                // Events go out strictly oldest first. The head is only peeked here and is removed
                // after the outcome is known, so a crash mid-send leaves it queued.
                lock (gate) head = state.Pending.Count > 0 ? state.Pending[0] : null;
                emptied = head is null;
                if (head is null || !enabled() || url is null) return;

                var outcome = await SendAsync(url, head);
                lock (gate)
                {
                    if (outcome == SendResult.Retry)
                    {
                        head.Attempts++;
                        // Attempts is saved with the queue, so the limit counts across launches.
                        // An event that fails five times in a row is dropped on the fifth failure.
                        if (head.Attempts >= MaxRetries) state.Pending.Remove(head);
                    }
                    else state.Pending.Remove(head);
                    Save();
                }
                // A retryable failure ends the loop instead of moving on, so an unreachable
                // endpoint costs one attempt per flush and not one per queued event. The event
                // stays at the head of the queue.
                if (outcome == SendResult.Retry) return; // try again next launch
            }
        }
        catch { }
        finally
        {
            Interlocked.Exchange(ref flushing, 0);
            // An event queued after the queue was found empty, but before the flag was cleared,
            // saw this loop still running and returned: it is sent now.
            if (emptied && PendingCount > 0) Flush();
        }
    }

    private enum SendResult { Sent, Drop, Retry }

    private static async Task<SendResult> SendAsync(string url, Event e)
    {
        try
        {
            var body = new List<KeyValuePair<string, string>>
            {
                new("e", e.Name),
                new("ts", e.Ts.ToString()),
            };
            foreach (var kv in e.Params) body.Add(new(kv.Key, kv.Value));
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.UserAgent.ParseAdd("DeskProfiles/" + AppVersion);
            req.Content = new FormUrlEncodedContent(body);
            using var resp = await http.SendAsync(req);
            int code = (int)resp.StatusCode;
            // 2xx means sent, and 4xx drops the event since resending would not help. Anything
            // else (3xx, 5xx, timeout, network error) is retried.
            if (code is >= 200 and < 300) { DiagLog.Write($"telemetry sent {e.Name} http={code}"); return SendResult.Sent; }
            if (code is >= 400 and < 500) { DiagLog.Write($"telemetry dropped {e.Name} http={code}"); return SendResult.Drop; }
            DiagLog.Write($"telemetry retry {e.Name} http={code}");
            return SendResult.Retry;
        }
        catch (Exception ex) { DiagLog.Write($"telemetry retry {e.Name} {ex.GetType().Name}: {ex.Message}"); return SendResult.Retry; }
    }

    // --------------------------------------------------------------- state

    private sealed class Event
    {
        public string Name { get; set; } = "";
        public Dictionary<string, string> Params { get; set; } = new();
        public long Ts { get; set; }
        public int Attempts { get; set; }
    }

    private sealed class TelemetryState
    {
        public DateTime? FirstSeenUtc { get; set; }
        public bool FreshInstall { get; set; }
        public Dictionary<string, int> Counts { get; set; } = new();
        public List<Event> Pending { get; set; } = new();
    }

    internal static string stateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DeskProfiles", "telemetry.json");

    private TelemetryState state;

    private void SaveLocked()
    {
        lock (gate) Save();
    }

    /// <summary>
    /// Callers must hold gate, because this serialises the shared state. SaveLocked is for callers
    /// outside the lock. Write failures are ignored, so the in-memory state can run ahead of the
    /// file.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
            File.WriteAllText(stateFile, JsonSerializer.Serialize(state,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private static TelemetryState Load()
    {
        try
        {
            if (File.Exists(stateFile))
                return JsonSerializer.Deserialize<TelemetryState>(File.ReadAllText(stateFile)) ?? new();
        }
        catch { }
        return new();
    }
}

/*
 * Launches the packaged app once per profile, keeps a map from profile id to the live process, and
 * reacts when those processes exit. Launch probes package health, stops any earlier instance, then
 * tries activation by app id with the profile variables. If the new instance did not inherit the
 * profile's CODEX_HOME, Launch falls back to starting the executable directly. Launches that yield
 * a process handle go through FinishLaunch, which fills the shared dictionaries and hooks the exit
 * handler; transient refusals are handed to one background retry loop per profile, guarded by
 * _retryPending. OnProcessExited sorts each exit into a requested stop, a quick hand-off to an
 * already open instance, a package update or a crash. The window helpers find, retitle, focus,
 * tile, save and restore each instance's main window through user32 and dwmapi.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using DeskProfiles.Models;
using Microsoft.Win32;

namespace DeskProfiles.Services;

/// <summary>
/// Starts ChatGPT for a profile, tracks running instances, focuses or kills them.
///
/// A profile launch first activates the packaged app through its AUMID, with the
/// profile's CODEX_HOME and Electron user-data path set as transient HKCU
/// variables (route A). When the instance did not receive the profile's
/// CODEX_HOME, it is closed and ChatGPT.exe is started directly with those
/// variables in its environment (route B).
/// </summary>
public partial class LaunchService
{
    // Retry window after a launch refused while the package is being serviced.
    static readonly TimeSpan RetryWindow   = TimeSpan.FromMinutes(10);
    /// <summary>
    /// With a 10-minute window and a 10-second interval, RetryLaunchAsync makes at most about 60
    /// passes. Each pass waits first, so the earliest retry comes 10 s after the refusal.
    /// </summary>
    static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(10);
    // Below this lifetime, a clean exit is checked against an instance already open for the profile.
    static readonly TimeSpan EarlyExit     = TimeSpan.FromSeconds(4);
    // How long route A gets to show writes in codex-home when the instance's environment is unreadable.
    static readonly TimeSpan DiskCheckWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Names of the two variables placed in a profile instance's environment. Only CODEX_HOME is
    /// read back from the started process to judge isolation; the user-data variable is sent but
    /// never checked.
    /// </summary>
    public const string EnvCodexHome = "CODEX_HOME";
    public const string EnvAppData   = "CODEX_ELECTRON_USER_DATA_PATH";

    // ── Events ──────────────────────────────────────────────────────────
    public event Action<string, bool>? StatusChanged;
    /// <summary>
    /// Raised from background tasks in two cases: an unrequested exit with a nonzero code, or a
    /// clean early exit after which no instance is left on the profile's folder. Subscribers
    /// therefore run on a thread-pool thread.
    /// </summary>
    public event Action<string>? CrashDetected;                    // profileId
    public event Action<string>? LaunchRetrySucceeded;             // profileId
    /// <summary>
    /// The flag is true when the retry loop's last attempt failed as PackageUpdating while the
    /// final probe showed the package neither servicing nor needing repair.
    /// </summary>
    public event Action<string, bool>? LaunchRetryGaveUp;          // profileId, lockedNeedsReboot
    /// <summary>ChatGPT was updated while this profile was running.</summary>
    public event Action<string, string, string>? PackageUpdated; // profileId, ancien, nouveau
    /// <summary>
    /// The flag is true only when a visible window of the surviving instance was found and brought
    /// forward.
    /// </summary>
    public event Action<string, bool>? AlreadyOpen;                // profileId, fenêtre au premier plan
    /// <summary>
    /// Raised only by the background disk check, after Launch has already returned true, when its
    /// fallback direct start also fails with a failure record.
    /// </summary>
    public event Action<string, LaunchFailure>? LateFailure;       // profileId, cause

    const int SW_SHOWMINIMIZED = 2;
    const int SW_RESTORE = 9;
    const int GWL_STYLE = -16;
    const int WS_CAPTION = 0x00C00000;
    const uint GW_OWNER = 4;
    /// <summary>
    /// ASFW_ANY is the all-bits value that lets any process set the foreground window.
    /// </summary>
    const uint ASFW_ANY = uint.MaxValue;
    const uint MONITOR_DEFAULTTONEAREST = 2;
    const uint SWP_NOZORDER = 0x0004;
    const uint SWP_NOACTIVATE = 0x0010;
    const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    /// <summary>
    /// GetPackageFullName returns this code for a process with no package identity.
    /// DescribeIdentity turns it into a readable label instead of a raw code.
    /// </summary>
    const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool SetWindowText(nint hWnd, string text);
    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")]
    static extern nint GetWindow(nint hWnd, uint cmd);
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowLong(nint hWnd, int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(uint processId);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hWnd, int cmdShow);
    [DllImport("user32.dll")]
    static extern bool GetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT placement);
    [DllImport("user32.dll")]
    static extern bool SetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT placement);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    static extern bool IsZoomed(nint hWnd);
    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint hWnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(nint hWnd, int attribute, out RECT value, int size);
    /// <summary>
    /// length is counted in characters and is both input and output. DescribeIdentity passes a
    /// 256-character buffer.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetPackageFullName(nint process, ref uint length, StringBuilder fullName);

    /// <summary>
    /// Gets or sets a hook that resolves the current ChatGPT executable path on demand.
    /// Used when the known path no longer starts.
    /// </summary>
    public Func<string?>? ResolveAppPath { get; set; }
    /// <summary>
    /// The ChatGPT package's health (State + Version), re-read live. Probed at launch
    /// time and after an exit to detect a mid-run update.
    /// </summary>
    public Func<AppPackageHealth?>? ProbePackageHealth { get; set; }

    /// <summary>Set once a retry cycle ended on a lock that outlived the package servicing.</summary>
    volatile bool _packageLockedNeedsReboot;
    /// <summary>
    /// Fires every 5 s on a thread-pool thread to put back the titles held in _exeWindowTitles.
    /// </summary>
    readonly System.Threading.Timer _titleTimer;
    bool _skipRouteA;

    // ── Process bookkeeping ─────────────────────────────────────────────
    readonly ConcurrentDictionary<string, Process> _processes = new();
    /// <summary>
    /// Holds profile ids whose next exit was requested through Kill. OnProcessExited reads and
    /// clears the mark under _killLock, so a mark covers at most one exit.
    /// </summary>
    readonly HashSet<string> _intentionalKill = new();
    /// <summary>
    /// Serialises the check-then-set steps on _processes and _intentionalKill in Kill,
    /// OnProcessExited, CheckEarlyExitAsync and ReconnectRunningProcesses.
    /// </summary>
    readonly object _killLock = new();
    /// <summary>
    /// Holds profile ids with a retry loop in flight. TryAdd in ScheduleLaunchRetry allows one loop
    /// per profile, and RetryLaunchAsync removes the id in its finally block.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> _retryPending = new();
    /// <summary>profileId → ChatGPT version at its last launch (update detection).</summary>
    readonly ConcurrentDictionary<string, string> _launchVersions = new();
    /// <summary>ProfileId → profile name, valid independently of the live process map.</summary>
    readonly ConcurrentDictionary<string, string> _profileNames = new();
    /// <summary>ProfileId → profile snapshot, used when an early exit is re-checked.</summary>
    readonly ConcurrentDictionary<string, DeskProfiles.Models.Profile> _profilesById = new();
    /// <summary>PIDs already reported as orphans (once per instance).</summary>
    readonly ConcurrentDictionary<int, byte> _orphanReported = new();
    /// <summary>Window title kept on each profile's window (ProfileId → title).</summary>
    readonly ConcurrentDictionary<string, string> _exeWindowTitles = new();
    /// <summary>Transient route actually used to enter ChatGPT for each running profile.</summary>
    readonly ConcurrentDictionary<string, LaunchRoute> _launchRoutes = new();

    public LaunchService()
    {
        // The first tick comes 5 s after construction, so the refresh runs whether or not any
        // launch has happened. Ticks with an empty title map do nothing.
        _titleTimer = new System.Threading.Timer(OnTitleTimer, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Forces route A to be skipped, so Launch goes straight to route B.
    /// Used by the self-test harness only.
    /// </summary>
    internal bool SkipRouteA { get => _skipRouteA; set => _skipRouteA = value; }

    /// <summary>
    /// Resolves a stored profile id to the profile's most recent name; the id itself when unknown.
    /// </summary>
    string ResolveName(string profileId)
        => _profileNames.TryGetValue(profileId, out var latest) ? latest : profileId;

    /// <summary>
    /// Gets whether <paramref name="profileId"/> is running.
    /// </summary>
    public bool IsRunning(string profileId)
        => _processes.TryGetValue(profileId, out var p) && !HasExitedSafe(p);

    /// <summary>
    /// Gets the process id for <paramref name="profileId"/>; 0 if not running.
    /// </summary>
    public int GetProcessId(string profileId)
    {
        if (_processes.TryGetValue(profileId, out var p) && !HasExitedSafe(p))
            return p.Id;
        return 0;
    }

    /// <summary>
    /// Any failure to read HasExited counts as exited. A disposed or inaccessible handle therefore
    /// drops out of IsRunning, ActiveCount and the window helpers instead of throwing.
    /// </summary>
    static bool HasExitedSafe(Process p)
    {
        try { return p.HasExited; } catch { return true; /* Process handle already closed */ }
    }

    /// <summary>
    /// Gets the profile id that owns PID <paramref name="pid"/>; null if none of the
    /// tracked instances match.
    /// </summary>
    public string? GetProfileIdByPid(int pid)
    {
        // A linear scan over the map. An entry whose handle throws is skipped, so it can never
        // match.
        foreach (var kvp in _processes)
        {
            try { if (!kvp.Value.HasExited && kvp.Value.Id == pid) return kvp.Key; }
            catch { }/* Process handle already closed */
        }
        return null;
    }

    /// <summary>The route actually used to enter a running profile; null when that profile is
    /// not running.</summary>
    public LaunchRoute? RouteOf(string profileId)
        => _launchRoutes.TryGetValue(profileId, out var r) ? r : null;

    /// <summary>
    /// Spawns a fresh, isolated ChatGPT instance bound to the given profile.
    /// <paramref name="failure"/> holds the reason when the launch did not succeed.
    /// </summary>
    public bool Launch(DeskProfiles.Models.Profile profile, string exePath, out LaunchFailure? failure)
        => Launch(profile, exePath, isRetry: false, out failure);

    /// <summary>
    /// Order matters: remember the profile, stop early if a retry is pending, probe the package,
    /// stop any previous instance, then try route A with route B as fallback. isRetry marks calls
    /// from RetryLaunchAsync; those calls must neither schedule another loop nor be blocked by
    /// their own pending entry.
    /// </summary>
    bool Launch(DeskProfiles.Models.Profile p, string exePath, bool isRetry, out LaunchFailure? failure)
    {
        failure = null;

        // Remember the profile: a restart after deletion must not resolve to another profile.
        _profilesById[p.Id] = p;
        _profileNames[p.Id] = p.Name;

        // A user launch while a retry loop waits fails at once with PackageUpdating instead of
        // racing the loop. The loop's own calls pass isRetry and skip this check.
        if (!isRetry && _retryPending.ContainsKey(p.Id))
        {
            DiagLog.Write($"launch pending-already profile='{p.Name}' : relance différée déjà programmée");
            failure = PackageUpdatingFailure(ProbeHealthSafe());
            return false;
        }

        // Probed once here and passed down, so FinishLaunch can record the version and failure
        // details can show the package state.
        var health = ProbeHealthSafe();

        // A launch refused while the package is being serviced: retrying at once makes
        // the update worse, so schedule delayed retries instead.
        if (health is { Found: true, Block: PackageBlockKind.Servicing })
        {
            // A package seen servicing clears the reboot verdict. DeferTransientFailure will then
            // schedule retries again instead of reporting a lock.
            _packageLockedNeedsReboot = false;
            DiagLog.Write($"launch package-not-ready profile='{p.Name}' {health}");
            failure = new LaunchFailure
            {
                Kind = LaunchFailureKind.PackageUpdating,
                Detail = health.ToString()
            };
            // Only the user's call schedules the loop. A call from inside the loop just returns
            // the failure, and the loop keeps waiting.
            if (!isRetry)
                ScheduleLaunchRetry(p, exePath);
            return false;
        }
        if (health is { Found: true, Block: PackageBlockKind.NeedsRepair })
        {
            // Flagged broken — but a present-yet-flagged package can still start an
            // instance. Warn in the log and proceed with the tentative launch below.
            DiagLog.Write($"launch package-flagged profile='{p.Name}' {health} → tentative quand même");
        }

        // Kill marks the exit as intentional, so the old instance is not reported as a crash. The
        // old instance is given up to 3 s to end before a new one starts on the same folders.
        var oldProcess = Kill(p.Id, "relancement");
        if (oldProcess != null)
        {
            // Let the previous instance go before starting a new one.
            try { oldProcess.WaitForExit(3000); }
            catch { }/* handle closed during wait */
        }

        // The default profile is ChatGPT's own data: plain AUMID launch, no profile
        // directories and no CODEX_HOME/AppData pinning.
        if (p.IsDefaultProfile)
            return LaunchDefaultProfile(p, exePath, health, isRetry, out failure);

        try
        {
            // All three folders are created up front. CreateDirectory does nothing for a folder
            // that exists, so a relaunch passes straight through.
            Directory.CreateDirectory(p.ChromiumDir);
            Directory.CreateDirectory(p.AppDataDir);
            Directory.CreateDirectory(p.CodexHome);
        }
        catch (Exception ex)
        {
            failure = new LaunchFailure
            {
                Kind = LaunchFailureKind.DataDirFailed,
                Detail = $"{p.DataRoot}\r\n{ex.GetType().Name}: {ex.Message}"
            };
            DiagLog.Write($"launch FAIL datadir profile='{p.Name}' dir='{p.DataRoot}' " +
                          $"{ex.GetType().Name}: {ex.Message}");
            return false;
        }

        var env = BuildProfileEnv(p);
        // Quoted by hand because route A hands the activation a single argument string. Route B
        // adds an unquoted list element and lets ArgumentList do the quoting.
        string userDataDirArg = "--user-data-dir=\"" + p.ChromiumDir + "\"";
        // Snapshot before the launch: route A's disk check compares against it.
        var codexHomeBefore = CodexHomeSnapshot.Capture(p.CodexHome);
        // Collects why route A was given up, so a route B failure can show both stages.
        string? routeADetail = null;
        // Set when route A started an instance without the profile's CODEX_HOME. A later start
        // failure in LaunchViaB is then reported as IsolationNotApplied instead of StartFailed.
        bool isolationRefused = false;

        if (SkipRouteA)
        {
            DiagLog.Write($"launch profile='{p.Name}' voie A sautée (harnais) → voie B");
            return LaunchViaB(p, exePath, env, health, isRetry, false, "voie A sautée (harnais)", out failure);
        }

        // LaunchViaAumid never sets both Process and Error. Both stay null when activation
        // succeeded but gave no PID, or the PID could not be opened.
        var aOutcome = LaunchViaAumid(userDataDirArg, env);

        // Both null: FindAumidProcess polls WMI every 250 ms for up to 5 s. It looks for a main
        // process whose user-data-dir is the same path as this profile's folder.
        if (aOutcome.Process == null && aOutcome.Error == null)
        {
            // Activation reported no PID: look for the instance opened on this profile's folder.
            aOutcome.Process = FindAumidProcess(i => SamePath(i.ChromiumDir, p.ChromiumDir), TimeSpan.FromSeconds(5));
            if (aOutcome.Process == null)
                DiagLog.Write($"launch voie A profile='{p.Name}' activée sans PID et process introuvable → voie B");
        }

        if (aOutcome.Process != null)
        {
            var process = aOutcome.Process;
            // Read the CODEX_HOME the instance actually received at start.
            var envState = ReadProfileEnv(process.Id, p, out var envObservation);
            switch (envState)
            {
                case ProfileEnvResult.Bound:
                    return FinishLaunch(process, p, LaunchRoute.AumidHkcu, health, envObservation);
                // Unreadable: the launch is accepted at once so the caller sees success. A
                // background check then watches codex-home for up to 10 s and falls back to route
                // B if nothing is written.
                case ProfileEnvResult.Unreadable:
                    DiagLog.Write($"launch voie A profile='{p.Name}' pid={process.Id} codex_home={envObservation} → contrôle par le disque");
                    FinishLaunch(process, p, LaunchRoute.AumidHkcu, health, envObservation);
                    Task.Run(() => VerifyCodexHomeOnDiskAsync(process, p, exePath, env, codexHomeBefore, health));
                    return true;
                // NotBound: the instance runs on other data, so its whole process tree is closed
                // before route B starts a replacement. KillProcessTree is used here, not Kill,
                // because this process was never put into _processes.
                default:
                    isolationRefused = true;
                    KillProcessTree(process.Id);
                    DiagLog.Write($"launch voie A profile='{p.Name}' pid={process.Id} codex_home={envObservation} → instance fermée, voie B");
                    routeADetail = $"AUMID ({aOutcome.Aumid ?? "-"}): {EnvCodexHome} {envObservation}";
                    break;
            }
        }
        else if (aOutcome.Error != null)
        {
            // A code that IsDeferableWin32 accepts skips route B entirely. DeferTransientFailure
            // then reports PackageUpdating or PackageLockedNeedsReboot.
            if (IsDeferableWin32(aOutcome.Error))
                return DeferTransientFailure(p, exePath, isRetry, health, aOutcome.Error, "AUMID", out failure);
            DiagLog.Write($"launch voie A profile='{p.Name}' aumid='{aOutcome.Aumid ?? "-"}' " +
                          $"{aOutcome.Error.GetType().Name}: {aOutcome.Error.Message} → voie B");
            routeADetail = $"AUMID ({aOutcome.Aumid ?? "-"}): {aOutcome.Error.GetType().Name}: {aOutcome.Error.Message}";
        }
        // Reached when route A threw a non-deferable error, found no process, or started an
        // instance that is not bound to the profile.
        return LaunchViaB(p, exePath, env, health, isRetry, isolationRefused, routeADetail, out failure);
    }

    /// <summary>
    /// Route B: starts ChatGPT.exe directly with the profile's user-data dir and variables.
    /// </summary>
    bool LaunchViaB(
        DeskProfiles.Models.Profile p, string exePath, IReadOnlyDictionary<string, string> env,
        AppPackageHealth? health, bool isRetry, bool isolationRefused, string? routeADetail,
        out LaunchFailure? failure)
    {
        failure = null;

        // The given path is tried first. On failure the host is asked once for a fresh path, and
        // the start is repeated only when that path differs from the old one.
        var process = StartDirect(exePath, p, env, out var error);
        if (process == null)
        {
            var redetected = Redetect(exePath, p);
            if (redetected != null)
            {
                exePath = redetected;
                process = StartDirect(exePath, p, env, out error);
                if (process != null)
                    DiagLog.Write($"launch voie B ok-after-redetect profile='{p.Name}' exe='{exePath}' pid={process.Id}");
            }
        }

        // Tested on the last error, which after a redetect is the error of the second attempt.
        if (process == null && IsDeferableWin32(error))
            return DeferTransientFailure(p, exePath, isRetry, health, error!, "CreateProcess", out failure);

        if (process == null)
        {
            // Health is probed again after the failure, so a package that turned NeedsRepair
            // during the launch outranks the other kinds.
            var now = ProbeHealthSafe();
            bool needsRepair = now is { Found: true, Block: PackageBlockKind.NeedsRepair };
            string startError = error == null
                ? "Process.Start returned null"
                : error.GetType().Name + ": " + error.Message;
            string package = now?.ToString() ?? "?";
            // Kind priority: PackageNeedsRepair first, then IsolationNotApplied when route A had
            // already refused isolation, else StartFailed.
            failure = new LaunchFailure
            {
                Kind = needsRepair ? LaunchFailureKind.PackageNeedsRepair
                     : isolationRefused ? LaunchFailureKind.IsolationNotApplied
                     : LaunchFailureKind.StartFailed,
                Detail = exePath + "\r\npackage: " + package + "\r\n" +
                         (routeADetail != null ? routeADetail + "\r\n" : "") +
                         "CreateProcess: " + startError
            };
            DiagLog.Write($"launch FAIL profile='{p.Name}' exe='{exePath}' package=[{package}] " +
                          $"{(needsRepair ? "needs-repair " : "")}{(isolationRefused ? "isolation-refusée " : "")}" +
                          $"voie A: {routeADetail ?? "-"} | voie B: {startError}");
            return false;
        }

        // Runs only after a route B start. It waits 30 s, then removes the app's default data
        // folder if the start left it empty.
        CleanupEmptyDefaultAppData(p);
        // The result only feeds the log. Route B puts the variables straight into the process
        // environment, so the observation never rejects the instance.
        ReadProfileEnv(process.Id, p, out var envObservation);
        return FinishLaunch(process, p, LaunchRoute.CreateProcess, health, envObservation);
    }

    /// <summary>
    /// Launches the default profile: the plain AUMID, which changes nothing in the registry.
    /// </summary>
    bool LaunchDefaultProfile(
        DeskProfiles.Models.Profile p, string exePath, AppPackageHealth? health, bool isRetry,
        out LaunchFailure? failure)
    {
        failure = null;

        // No arguments and no variables, so TransientUserEnvironment is never entered for the
        // default profile.
        var def = LaunchViaAumid(null, null);
        if (def.Error != null)
        {
            if (IsDeferableWin32(def.Error))
                return DeferTransientFailure(p, exePath, isRetry, health, def.Error, "AUMID", out failure);

            var now = ProbeHealthSafe();
            bool needsRepair = now is { Found: true, Block: PackageBlockKind.NeedsRepair };
            string package = now?.ToString() ?? "?";
            failure = new LaunchFailure
            {
                Kind = needsRepair ? LaunchFailureKind.PackageNeedsRepair : LaunchFailureKind.StartFailed,
                Detail = $"package: {package}\r\nAUMID ({def.Aumid ?? "-"}): {def.Error.GetType().Name}: {def.Error.Message}"
            };
            DiagLog.Write($"launch FAIL profile='{p.Name}' route=aumid aumid='{def.Aumid ?? "-"}' package=[{package}] " +
                          $"{(needsRepair ? "needs-repair " : "")}{def.Error.GetType().Name}: {def.Error.Message}");
            return false;
        }

        // No PID: waits up to 5 s for a main process started without --user-data-dir, which is the
        // shape of a default-profile instance.
        if (def.Process == null)
        {
            def.Process = FindAumidProcess(i => i.ChromiumDir == null, TimeSpan.FromSeconds(5));
            if (def.Process == null)
            {
                // Counted as success without tracking. ReconnectRunningProcesses maps an instance
                // with no user-data-dir to the default profile, so a later scan can attach it.
                DiagLog.Write($"launch started-no-handle profile='{p.Name}' route=aumid : le scan de reconnexion rattachera l'instance");
                return true;
            }
        }
        // Isolation does not apply to the default profile, so no environment read is done.
        return FinishLaunch(def.Process, p, LaunchRoute.AumidPlain, health, "sans objet");
    }

    /// <summary>
    /// Route A sets this map in HKCU around the activation, while route B and the wake fallback
    /// copy it into ProcessStartInfo.
    /// </summary>
    static Dictionary<string, string> BuildProfileEnv(DeskProfiles.Models.Profile p)
        => new()
        {
            [EnvCodexHome] = p.CodexHome,
            [EnvAppData] = p.AppDataDir
        };

    /// <summary>
    /// The one place where a launch becomes tracked. The process replaces any entry for the
    /// profile, and names, snapshot and route are refreshed. A successful start clears the reboot
    /// verdict, and the version is stored for the comparison at exit. The method always returns
    /// true, so callers can return its result directly.
    /// </summary>
    bool FinishLaunch(Process process, DeskProfiles.Models.Profile profile, LaunchRoute route,
                      AppPackageHealth? health, string codexHomeState)
    {
        _processes[profile.Id] = process;
        _profileNames[profile.Id] = profile.Name;
        _profilesById[profile.Id] = profile;
        _launchRoutes[profile.Id] = route;
        _packageLockedNeedsReboot = false;
        RecordLaunchVersion(profile.Id, process, health?.Version);

        try
        {
            // Exited fires only once EnableRaisingEvents is on. The handler captures this exact
            // Process, so OnProcessExited can tell it apart from a newer one stored for the same
            // profile.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => OnProcessExited(profile.Id, process);
        }
        catch { }

        DiagLog.Write($"launch ok profile='{profile.Name}' route={RouteDiagLabel(route)} pid={process.Id} " +
                      $"paquet={DescribeIdentity(process)} codex_home={codexHomeState}");
        StatusChanged?.Invoke(profile.Id, true);
        // Titling and placement restore run in the background; the launch does not wait for the
        // window.
        Task.Run(() => ApplyWindowTitleAsync(process, profile));
        return true;
    }

    /// <summary>
    /// AumidPlain, and any value not listed, falls to the plain label.
    /// </summary>
    internal static string RouteDiagLabel(LaunchRoute route) => route switch
    {
        LaunchRoute.AumidHkcu => "aumid-hkcu",
        LaunchRoute.CreateProcess => "createprocess",
        _ => "aumid"
    };

    /// <summary>Records the ChatGPT version the instance runs, for update detection at exit.</summary>
    string? RecordLaunchVersion(string profileId, Process process, string? probed = null)
    {
        // The version taken from the process's own package full name wins. The probed health
        // version, or a fresh probe, is the fallback. When neither yields a version the old entry
        // is removed, so ReportExitAsync never compares against a stale value.
        string? version = null;
        try { version = ChatGptLocatorService.VersionFromFolderName(DescribeIdentity(process)); }
        catch { }

        if (version == null)
            version = probed ?? ProbeHealthSafe()?.Version;

        if (version != null)
            _launchVersions[profileId] = version;
        else
            _launchVersions.TryRemove(profileId, out _);
        return version;
    }

    AppPackageHealth? ProbeHealthSafe()
    {
        // The hook is copied to a local before the null check, so a concurrent reset cannot cause
        // a null call. Any exception from the host counts as unknown health.
        var probe = ProbePackageHealth;
        if (probe == null) return null;
        try { return probe(); }
        catch { return null; }
    }

    static LaunchFailure PackageUpdatingFailure(AppPackageHealth? health)
        => new()
        {
            Kind = LaunchFailureKind.PackageUpdating,
            Detail = health?.ToString() ?? "relance différée déjà programmée pour ce profil"
        };

    /// <summary>
    /// A transient refusal (file in use, package busy): no fallback, a delayed retry instead —
    /// unless an earlier retry cycle already found a lock that outlived the update.
    /// </summary>
    bool DeferTransientFailure(DeskProfiles.Models.Profile p, string exePath, bool isRetry,
                               AppPackageHealth? health, Exception error, string stage,
                               out LaunchFailure? failure)
    {
        // Once a loop has reached the reboot verdict, a new user launch that hits a transient
        // error is refused as PackageLockedNeedsReboot. The exception is a package back in
        // servicing, which schedules retries as usual. Calls from inside a loop never take this
        // branch.
        var now = ProbeHealthSafe();
        if (!isRetry && _packageLockedNeedsReboot)
        {
            // The fresh probe is preferred; the launch-time health fills in when the probe fails.
            var current = now ?? health;
            if (current is not { Found: true, Block: PackageBlockKind.Servicing })
            {
                DiagLog.Write($"launch locked-needs-reboot profile='{p.Name}' {stage} {error.GetType().Name}: {error.Message} " +
                              $"[{now ?? health}] → redémarrage de Windows conseillé");
                failure = new LaunchFailure
                {
                    Kind = LaunchFailureKind.PackageLockedNeedsReboot,
                    Detail = $"{exePath}\r\npackage: {current?.ToString() ?? "?"}\r\n{stage}: {error.GetType().Name}: {error.Message}"
                };
                return false;
            }
        }

        DiagLog.Write($"launch transient profile='{p.Name}' {stage} {error.GetType().Name}: {error.Message} " +
                      $"[{now ?? health}] → replis inutiles, relance différée");
        failure = PackageUpdatingFailure(now ?? health);
        if (!isRetry)
            ScheduleLaunchRetry(p, exePath);
        return false;
    }

    /// <summary>
    /// A Win32Exception is tested on its native code first. Any exception, including one built by
    /// Marshal.GetExceptionForHR, is then tested on its HResult. A null error, meaning none was
    /// recorded, is not deferable.
    /// </summary>
    internal static bool IsDeferableWin32(Exception? error)
    {
        if (error == null) return false;
        if (error is Win32Exception win32 && IsDeferableCode((uint)win32.NativeErrorCode))
            return true;
        return IsDeferableCode((uint)error.HResult);
    }

    /// <summary>
    /// A value may come from NativeErrorCode or from HResult, so the list holds codes in both
    /// shapes. The cast to uint lets a negative HResult match the hex literals.
    /// </summary>
    internal static bool IsDeferableCode(uint code) => code switch
    {
        32 or 33 or 1223 => true,                                   // sharing/lock violation, cancelled
        0x80070020 or 0x80070021 or 0x800704C7 => true,
        0x80073CFB or 0x80073D02 => true,                           // package busy
        0xC0070020 or 0xC0070021 or 0xC00704C7 => true,
        _ => false
    };

    void ScheduleLaunchRetry(DeskProfiles.Models.Profile p, string exePath)
    {
        // TryAdd fails when a loop already exists for the profile, so repeated refusals never
        // stack loops.
        if (!_retryPending.TryAdd(p.Id, 0))
            return;
        DiagLog.Write($"launch retry-scheduled profile='{p.Name}' " +
                      $"fenêtre={RetryWindow.TotalMinutes:0}min intervalle={RetryInterval.TotalSeconds:0}s");
        Task.Run(() => RetryLaunchAsync(p, exePath));
    }

    /// <summary>
    /// Each pass waits 10 s, then checks in order: stop if the profile started meanwhile, wait on
    /// while the package is servicing, stop on a reboot verdict, re-resolve a vanished executable,
    /// then launch. The loop ends on success, on NeedsRepair, on the verdict, at the 10-minute
    /// deadline, or on an exception.
    /// </summary>
    async Task RetryLaunchAsync(DeskProfiles.Models.Profile profile, string exePath)
    {
        using (DiagLog.SuppressRepeats())
        {
            var deadline = DateTime.UtcNow + RetryWindow;
            AppPackageHealth? lastHealth = null;
            bool lockSuspected = false;
            try
            {
                try
                {
                    while (DateTime.UtcNow < deadline)
                    {
                        await Task.Delay(RetryInterval);

                        if (IsRunning(profile.Id))
                        {
                            DiagLog.Write($"launch retry-moot profile='{profile.Name}' : démarré entretemps");
                            return;
                        }

                        lastHealth = ProbeHealthSafe();
                        if (lastHealth is { Found: true, Block: PackageBlockKind.Servicing })
                            continue;

                        // Another loop may have set the verdict meanwhile, so further attempts
                        // here would only fail the same way.
                        if (_packageLockedNeedsReboot)
                        {
                            DiagLog.Write($"launch retry-stop profile='{profile.Name}' : verrou persistant déjà constaté");
                            lockSuspected = true;
                            break;
                        }

                        // An executable that vanished is re-resolved through the host on each
                        // pass. A path that still does not exist simply waits for the next pass.
                        string? path = exePath;
                        if (!File.Exists(path))
                        {
                            try { path = ResolveAppPath?.Invoke(); }
                            catch { path = null; }
                            if (path == null || !File.Exists(path))
                                continue;
                        }

                        // Re-enters Launch with isRetry true, so the pending-retry check is
                        // skipped and no new loop can be scheduled.
                        if (Launch(profile, path, isRetry: true, out var failure))
                        {
                            DiagLog.Write($"launch retry-ok profile='{profile.Name}' exe='{path}'");
                            LaunchRetrySucceeded?.Invoke(profile.Id);
                            return;
                        }

                        // Reflects only the last attempt: it is true when that attempt failed as
                        // PackageUpdating.
                        lockSuspected = failure?.Kind == LaunchFailureKind.PackageUpdating;
                        if (failure?.Kind == LaunchFailureKind.PackageNeedsRepair)
                        {
                            DiagLog.Write($"launch retry-needs-repair profile='{profile.Name}' " +
                                          $"package=[{ProbeHealthSafe()?.ToString() ?? "?"}] : attente abandonnée");
                            break;
                        }
                    }

                    // The lock verdict needs the last failure to be PackageUpdating and the final
                    // probe to show neither servicing nor NeedsRepair. Example: the last pass hits
                    // a sharing violation while the package reports no block, so locked is true.
                    // The flag is set, and later user launches that hit transient errors fail
                    // fast.
                    var final = ProbeHealthSafe() ?? lastHealth;
                    bool locked = lockSuspected
                                  && final is not { Found: true, Block: PackageBlockKind.Servicing }
                                  && final is not { Found: true, Block: PackageBlockKind.NeedsRepair };
                    if (locked)
                        _packageLockedNeedsReboot = true;

                    DiagLog.Write($"launch retry-gaveup profile='{profile.Name}' package=[{final?.ToString() ?? "?"}]" +
                                  (locked ? " → verrou persistant, redémarrage de Windows conseillé" : ""));
                    LaunchRetryGaveUp?.Invoke(profile.Id, locked);
                }
                catch (Exception ex)
                {
                    DiagLog.Write($"launch retry-error profile='{profile.Name}' {ex.GetType().Name}: {ex.Message}");
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the profile can be
                // scheduled again later.
                _retryPending.TryRemove(profile.Id, out _);
            }
        }
    }

    /// <summary>Asks the host for a fresh executable path; null when there is none or it is unchanged.</summary>
    string? Redetect(string stalePath, DeskProfiles.Models.Profile p)
    {
        var resolve = ResolveAppPath;
        if (resolve == null) return null;

        string? fresh;
        try { fresh = resolve(); }
        catch (Exception ex)
        {
            DiagLog.Write($"launch redetect FAIL profile='{p.Name}' {ex.GetType().Name}: {ex.Message}");
            return null;
        }

        // A null result, or the same path compared case-insensitively, yields null, so LaunchViaB
        // never repeats an identical start.
        if (fresh == null || string.Equals(fresh, stalePath, StringComparison.OrdinalIgnoreCase))
        {
            DiagLog.Write($"launch redetect profile='{p.Name}' : chemin inchangé ('{fresh ?? "(introuvable)"}')");
            return null;
        }
        DiagLog.Write($"launch redetect profile='{p.Name}' stale='{stalePath}' → '{fresh}'");
        return fresh;
    }

    /// <summary>
    /// Route A: activates the packaged app by its AUMID, optionally with the profile's
    /// variables set in HKCU for the duration of the activation.
    /// </summary>
    static AumidOutcome LaunchViaAumid(string? arguments, IReadOnlyDictionary<string, string>? env)
    {
        // Returns an outcome instead of throwing. Error covers a missing AUMID, a negative HRESULT
        // or any exception; Process is set when the activation reported a PID that could still be
        // opened.
        var outcome = new AumidOutcome();
        try
        {
            outcome.Aumid = ChatGptLocatorService.ResolveAumid();
            if (outcome.Aumid == null)
            {
                outcome.Error = new InvalidOperationException("AUMID introuvable : ChatGPT n'est pas installé sous forme de paquet.");
                return outcome;
            }
            string aumid = outcome.Aumid;

            (int, uint) Activate()
            {
                var manager = (IApplicationActivationManager)new ApplicationActivationManager();
                // An empty argument string is passed as null.
                int result = manager.ActivateApplication(aumid, string.IsNullOrEmpty(arguments) ? null : arguments,
                                                         ActivateOptions.None, out uint activatedPid);
                return (result, activatedPid);
            }

            // Activate is a local function, so the same call can run bare or wrapped by
            // TransientUserEnvironment.With. The stopwatch times the whole activation, including
            // the wrapper.
            var sw = Stopwatch.StartNew();
            var (hr, pid) = env != null
                ? TransientUserEnvironment.With<(int, uint)>(env, Activate)
                : Activate();
            sw.Stop();

            // A negative HRESULT is a failure. Marshal.GetExceptionForHR builds an exception whose
            // HResult keeps the code, and IsDeferableWin32 later inspects that code.
            if (hr < 0)
            {
                outcome.Error = Marshal.GetExceptionForHR(hr)
                                ?? new InvalidOperationException($"ActivateApplication HRESULT 0x{hr:X8}");
                return outcome;
            }

            DiagLog.Write($"activation aumid='{aumid}' {(env == null ? "nue" : "variables HKCU")} hr=0x{hr:X8} pid={pid} en {sw.ElapsedMilliseconds} ms");
            // A PID of 0 is not an error; Launch then falls back to FindAumidProcess.
            if (pid == 0)
                return outcome;

            // A process that exits between activation and lookup leaves Process null with no
            // Error, the same shape as a PID of 0.
            try { outcome.Process = Process.GetProcessById((int)pid); }
            catch { }
            return outcome;
        }
        catch (Exception ex)
        {
            outcome.Error = ex;
            return outcome;
        }
    }

    static Process? StartDirect(string exePath, DeskProfiles.Models.Profile p,
                                IReadOnlyDictionary<string, string> env, out Exception? error)
    {
        error = null;
        try
        {
            // UseShellExecute must be false for EnvironmentVariables to apply. The child receives
            // this process's environment plus the two profile entries, overriding any same-named
            // values.
            var psi = new ProcessStartInfo { FileName = exePath, UseShellExecute = false };
            // ArgumentList quotes the whole element when the path holds a space.
            // ExtractUserDataDir handles that shape by looking for a quote before the flag.
            psi.ArgumentList.Add("--user-data-dir=" + p.ChromiumDir);
            foreach (var (name, value) in env)
                psi.EnvironmentVariables[name] = value;

            var process = Process.Start(psi);
            if (process == null)
                error = new InvalidOperationException("Process.Start returned null");
            return process;
        }
        catch (Exception ex)
        {
            error = ex;
            return null;
        }
    }

    static ProfileEnvResult ReadProfileEnv(int pid, DeskProfiles.Models.Profile p, out string observation)
    {
        // A failed TryGet means the environment block could not be read, with the reason in why.
        // That is distinct from the variable being absent, where value is null.
        if (!ProcessEnvironmentReader.TryGet(pid, EnvCodexHome, out var value, out var why))
        {
            observation = "illisible (" + why + ")";
            return ProfileEnvResult.Unreadable;
        }
        if (value == null)
        {
            observation = "ABSENT";
            return ProfileEnvResult.NotBound;
        }
        // SamePath normalises both sides, so a trailing separator or a difference in case still
        // counts as bound.
        if (SamePath(value, p.CodexHome))
        {
            observation = "transmis";
            return ProfileEnvResult.Bound;
        }
        observation = "AUTRE (une autre valeur que celle du profil)";
        return ProfileEnvResult.NotBound;
    }

    /// <summary>
    /// Route A with an unreadable environment: accepted once codex-home shows writes;
    /// otherwise the instance is closed and route B takes over.
    /// </summary>
    async Task VerifyCodexHomeOnDiskAsync(Process process, DeskProfiles.Models.Profile p, string exePath,
                                          IReadOnlyDictionary<string, string> env,
                                          CodexHomeSnapshot before, AppPackageHealth? health)
    {
        // Polls every 500 ms for up to 10 s, about 20 snapshots. More entries, or a newer write
        // time than the pre-launch snapshot, counts as proof. If the instance exits, the check
        // ends silently and OnProcessExited handles the exit.
        var deadline = DateTime.UtcNow + DiskCheckWindow;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(500);
            if (HasExitedSafe(process))
                return;

            var now = CodexHomeSnapshot.Capture(p.CodexHome);
            // Example: a fresh profile gives a before snapshot of (0, MinValue). The first file
            // the app creates makes Entries 1, and the check passes.
            if (now.Entries > before.Entries || now.LastWriteUtc > before.LastWriteUtc)
            {
                DiagLog.Write($"launch ok profile='{p.Name}' route=aumid-hkcu pid={process.Id} codex_home=transmis (disque : {now.Entries} entrées)");
                return;
            }
        }

        if (HasExitedSafe(process))
            return;

        DiagLog.Write($"launch voie A profile='{p.Name}' pid={process.Id} codex_home=ABSENT (disque : rien écrit en {DiskCheckWindow.TotalSeconds:0} s) → instance fermée, voie B");
        // Kill is used here, unlike in Launch, because FinishLaunch already tracked this instance.
        // The exit is marked intentional and the 3 s wait applies as in Launch.
        var old = Kill(p.Id, "isolation non vérifiée");
        if (old != null)
        {
            try { old.WaitForExit(3000); }
            catch { }
        }

        // isRetry false lets a transient failure schedule a retry loop, and isolationRefused true
        // turns a start failure into IsolationNotApplied. Only a failure that carries a record
        // reaches LateFailure.
        if (!LaunchViaB(p, exePath, env, health, false, true,
                        "AUMID: CODEX_HOME non vérifiable, rien écrit dans codex-home", out var failure)
            && failure != null)
        {
            LateFailure?.Invoke(p.Id, failure);
        }
    }

    void OnProcessExited(string profileId, Process process)
    {
        bool intentional, wasTracked;
        // Removal matches both key and process. The exit of an instance already replaced by a
        // relaunch therefore cannot evict the new one, and that untracked exit counts as
        // intentional.
        lock (_killLock)
        {
            // Remove both reads and consumes the mark left by Kill, so one mark covers exactly one
            // exit.
            intentional = _intentionalKill.Remove(profileId);
            wasTracked = _processes.TryRemove(new KeyValuePair<string, Process>(profileId, process));
            if (!wasTracked)
                intentional = true;
        }

        // Each property is read in its own try block; -1 or null stands for a value that could not
        // be read after the exit.
        int exitCode = -1;
        try { exitCode = process.ExitCode; } catch { }

        TimeSpan? lifetime = null;
        try { lifetime = DateTime.Now - process.StartTime; } catch { }

        int pid = -1;
        try { pid = process.Id; } catch { }

        string duration = lifetime.HasValue ? $"{lifetime.Value.TotalMinutes:0.0} min" : "?";
        string intent = intentional
            ? (wasTracked ? "voulu (arrêt demandé)" : "remplacé par un relancement")
            : "NON DEMANDÉ";
        DiagLog.Write($"exit profile='{ResolveName(profileId)}' pid={pid} code={exitCode} (0x{exitCode:X8}) durée={duration} {intent}");

        // Only the exit of the tracked instance clears route and title and reports the profile as
        // stopped. A replaced instance leaves the newer entries alone.
        if (wasTracked)
        {
            _launchRoutes.TryRemove(profileId, out _);
            _exeWindowTitles.TryRemove(profileId, out _);
            StatusChanged?.Invoke(profileId, false);
        }

        // The launch version is dropped only when this exact instance was tracked; an instance
        // replaced by a relaunch leaves the newer one's version, and every launch records its own.
        string? versionAtLaunch = wasTracked && _launchVersions.TryRemove(profileId, out var v) ? v : null;
        // Requested stops and replaced instances end here; only an unrequested exit of the tracked
        // instance goes on to analysis.
        if (intentional || !wasTracked)
            return;

        // A zero exit code within 4 s of start is first checked for a hand-off to an existing
        // instance; an unreadable lifetime skips that check. Example: code 0 after 2.5 s goes to
        // CheckEarlyExitAsync, while code 1, or code 0 after 6 s, goes to ReportExitAsync.
        if (exitCode == 0 && lifetime.HasValue && lifetime.Value < EarlyExit)
        {
            Task.Run(() => CheckEarlyExitAsync(profileId));
            return;
        }
        Task.Run(() => ReportExitAsync(profileId, versionAtLaunch, exitCode));
    }

    /// <summary>
    /// A clean exit right after start: the launch may have handed over to an instance
    /// already open for this profile. Attach to it and bring it forward, or report a real stop.
    /// </summary>
    async Task CheckEarlyExitAsync(string profileId)
    {
        // Uses the stored snapshot, so the check still works when the profile is no longer in the
        // host's list.
        if (!_profilesById.TryGetValue(profileId, out var profile))
            return;

        await Task.Delay(500);

        // Default-profile instances are the ones without --user-data-dir; other profiles match on
        // their ChromiumDir.
        var instance = profile.IsDefaultProfile
            ? GetRunningMainProcesses().FirstOrDefault(i => i.ChromiumDir == null)
            : GetRunningMainProcesses().FirstOrDefault(i => SamePath(i.ChromiumDir, profile.ChromiumDir));
        if (instance == null)
        {
            DiagLog.Write($"exit early profile='{profile.Name}' : mort avant {EarlyExit.TotalSeconds:0} s et aucune instance pour ce dossier (vrai arrêt)");
            CrashDetected?.Invoke(profileId);
            return;
        }

        var process = instance.Process;
        bool attached = false;
        // Attaches only if nothing was tracked meanwhile. A launch or reconnect that got there
        // first wins, and this instance is then only brought forward.
        lock (_killLock)
        {
            if (!_processes.ContainsKey(profileId))
            {
                _processes[profileId] = process;
                attached = true;
            }
        }

        string? version = null;
        if (attached)
        {
            // The route is inferred from the command line, because the real route of the surviving
            // instance is not known here.
            _launchRoutes[profileId] = instance.ChromiumDir == null ? LaunchRoute.AumidPlain : LaunchRoute.AumidHkcu;
            version = RecordLaunchVersion(profileId, process);
            try
            {
                process.EnableRaisingEvents = true;
                process.Exited += (_, _) => OnProcessExited(profileId, process);
            }
            catch { }
            StatusChanged?.Invoke(profileId, true);
            Task.Run(() => ApplyWindowTitleAsync(process, profile));
        }

        // Hidden windows are searched too, but only a visible window is brought forward;
        // AlreadyOpen reports which case occurred.
        var hwnd = FindMainWindow(process.Id, true);
        bool shown = false;
        if (hwnd != IntPtr.Zero && IsWindowVisible(hwnd))
        {
            BringToFront(hwnd);
            shown = true;
        }

        string state = attached ? "rattachée (version=" + (version ?? "?") + ")" : "déjà suivie";
        string window = shown ? "au premier plan"
                      : hwnd == IntPtr.Zero ? "introuvable"
                      : "cachée (le témoin l'a réveillée)";
        DiagLog.Write($"launch already-open profile='{profile.Name}' pid={process.Id} → {state}, fenêtre {window}");
        AlreadyOpen?.Invoke(profileId, shown);
    }

    /// <summary>Tells an update apart from a crash or a plain close, once the package has settled.</summary>
    async Task ReportExitAsync(string profileId, string? versionAtLaunch, int exitCode)
    {
        // After a 3 s pause: a known launch version that differs from the probed current one means
        // an update. Otherwise code 0 is a plain close and any other code is a crash. Example:
        // launched on version A, probe now gives version B, so PackageUpdated is raised and no
        // crash is reported, even with a nonzero code.
        await Task.Delay(TimeSpan.FromSeconds(3));

        var current = ProbeHealthSafe()?.Version;
        if (versionAtLaunch != null && current != null
            && !string.Equals(versionAtLaunch, current, StringComparison.Ordinal))
        {
            DiagLog.Write($"exit package-updated profile='{ResolveName(profileId)}' {versionAtLaunch} → {current} exitCode={exitCode}");
            PackageUpdated?.Invoke(profileId, versionAtLaunch, current);
            return;
        }

        DiagLog.Write(exitCode == 0
            ? "exit fermé profile='" + ResolveName(profileId) + "' code=0 : fermé hors DeskProfiles (menu Quitter de ChatGPT, session Windows…)"
            : $"exit crash profile='{ResolveName(profileId)}' code={exitCode} : version inchangée ({current ?? "?"})");
        if (exitCode != 0)
            CrashDetected?.Invoke(profileId);
    }

    /// <summary>Window title for a profile; null keeps ChatGPT's own title.</summary>
    internal static string? WindowTitleFor(DeskProfiles.Models.Profile p)
    {
        // Only a default profile whose trimmed name equals the app's name (any case) keeps the
        // native title. Every other profile gets the fixed prefix, a middle dot and its own name.
        if (p.IsDefaultProfile && string.Equals(p.Name.Trim(), "ChatGPT", StringComparison.OrdinalIgnoreCase))
            return null;
        return "ChatGPT · " + p.Name;
    }

    async Task ApplyWindowTitleAsync(Process process, DeskProfiles.Models.Profile profile)
    {
        // Polls every 800 ms for up to 60 s, about 75 tries, for a visible window, since
        // includeHidden is false. The first hit is titled, logged and, if the profile asks, moved
        // to its saved placement; then the loop ends.
        string? title = WindowTitleFor(profile);
        var start = DateTime.UtcNow;
        var deadline = start.AddSeconds(60);

        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(800);
            if (HasExitedSafe(process))
                return;

            var hwnd = FindMainWindow(process.Id);
            if (hwnd == IntPtr.Zero)
                continue;

            // The current title is read only for the log line.
            var current = new StringBuilder(256);
            GetWindowText(hwnd, current, 256);
            if (title != null)
            {
                SetWindowText(hwnd, title);
                // Stored so the 5 s timer can put the title back when the app changes it.
                _exeWindowTitles[profile.Id] = title;
            }
            DiagLog.Write($"launch fenêtre profile='{profile.Name}' pid={process.Id} trouvée après {(DateTime.UtcNow - start).TotalSeconds:0.0} s titre='{current}'" +
                          (title != null ? " → '" + title + "'" : " (titre natif gardé)"));

            if (profile.RememberWindowPosition && !string.IsNullOrEmpty(profile.WindowPlacementBase64))
                RestorePlacement(hwnd, profile.WindowPlacementBase64);
            return;
        }
        DiagLog.Write($"launch profile='{profile.Name}' pid={process.Id} : aucune fenêtre principale en 60 s");
    }

    void OnTitleTimer(object? state) => RefreshWindowTitles();

    /// <summary>Puts the profile title back on windows where ChatGPT replaced it.</summary>
    void RefreshWindowTitles()
    {
        foreach (var (profileId, title) in _exeWindowTitles)
        {
            // A failure for one profile is swallowed, so the timer keeps serving the others.
            try
            {
                if (!_processes.TryGetValue(profileId, out var process) || HasExitedSafe(process))
                    continue;
                var hwnd = FindMainWindow(process.Id, true);
                if (hwnd == IntPtr.Zero)
                    continue;

                var current = new StringBuilder(256);
                GetWindowText(hwnd, current, 256);
                if (!string.Equals(current.ToString(), title, StringComparison.Ordinal))
                    SetWindowText(hwnd, title);
            }
            catch { }
        }
    }

    /// <summary>
    /// The largest visible unowned titled window of the process; else its first visible
    /// titled window; else, when <paramref name="includeHidden"/>, its largest hidden captioned one.
    /// </summary>
    static nint FindMainWindow(int pid, bool includeHidden = false)
    {
        // Three candidates are gathered in one pass: bestVisible (largest visible unowned titled
        // window), firstVisible (first visible titled window, owned or not) and bestHidden
        // (largest hidden unowned window with a caption).
        nint bestVisible = IntPtr.Zero;
        long bestVisibleArea = -1;
        nint firstVisible = IntPtr.Zero;
        nint bestHidden = IntPtr.Zero;
        long bestHiddenArea = -1;

        EnumWindows((hwnd, _) =>
        {
            // Windows of other processes and untitled windows are skipped before any other test,
            // so untitled helper windows never count.
            GetWindowThreadProcessId(hwnd, out uint owner);
            if (owner != pid)
                return true;

            var text = new StringBuilder(256);
            GetWindowText(hwnd, text, 256);
            if (text.Length == 0)
                return true;

            bool visible = IsWindowVisible(hwnd);
            // Taken before the owner test, so an owned dialog can be the fallback when no unowned
            // window is visible.
            if (visible && firstVisible == IntPtr.Zero)
                firstVisible = hwnd;

            if (GetWindow(hwnd, GW_OWNER) != IntPtr.Zero)
                return true;

            // Computed as long so a large window cannot overflow int; a negative width or height
            // counts as 0. Example: a 1280×800 rectangle gives 1,024,000.
            long area = 0;
            if (GetWindowRect(hwnd, out var rect))
                area = (long)Math.Max(0, rect.Right - rect.Left) * Math.Max(0, rect.Bottom - rect.Top);

            if (visible)
            {
                if (area > bestVisibleArea)
                {
                    bestVisibleArea = area;
                    bestVisible = hwnd;
                }
            }
            else if (includeHidden && (GetWindowLong(hwnd, GWL_STYLE) & WS_CAPTION) == WS_CAPTION && area > bestHiddenArea)
            {
                bestHiddenArea = area;
                bestHidden = hwnd;
            }
            return true;
        }, IntPtr.Zero);

        // Preference order: bestVisible, then firstVisible, then bestHidden, which stays zero
        // unless includeHidden.
        if (bestVisible != IntPtr.Zero)
            return bestVisible;
        return firstVisible == IntPtr.Zero ? bestHidden : firstVisible;
    }

    static void BringToFront(nint hwnd)
    {
        // length must be set before GetWindowPlacement can fill the struct.
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        GetWindowPlacement(hwnd, ref placement);
        // Only a minimized window is restored, so a maximized one keeps its state.
        if (placement.showCmd == SW_SHOWMINIMIZED)
            ShowWindow(hwnd, SW_RESTORE);
        // ASFW_ANY loosens the foreground lock for every process before the switch. Windows may
        // still refuse SetForegroundWindow, and its result is not checked.
        AllowSetForegroundWindow(ASFW_ANY);
        SetForegroundWindow(hwnd);
    }

    /// <summary>
    /// Wakes a hidden window by activating the app once more for the profile; the running
    /// instance receives it as a second instance.
    /// </summary>
    bool WakeViaSecondInstance(DeskProfiles.Models.Profile p, string exePath)
    {
        // The default profile gets a bare activation, matching how LaunchDefaultProfile starts it.
        if (p.IsDefaultProfile)
        {
            var def = LaunchViaAumid(null, null);
            // Whatever handle the new activation returns is released at once and never tracked.
            def.Process?.Dispose();
            if (def.Error == null)
            {
                DiagLog.Write($"focus wake profile='{p.Name}' via second-instance (aumid nu)");
                return true;
            }
            DiagLog.Write($"focus wake FAIL profile='{p.Name}' aumid {def.Error.GetType().Name}: {def.Error.Message}");
            return false;
        }

        // Same arguments and variables as route A for this profile; the direct start below is the
        // fallback if activation fails.
        var env = BuildProfileEnv(p);
        var outcome = LaunchViaAumid("--user-data-dir=\"" + p.ChromiumDir + "\"", env);
        outcome.Process?.Dispose();
        if (outcome.Error == null)
        {
            DiagLog.Write($"focus wake profile='{p.Name}' via second-instance (aumid-hkcu)");
            return true;
        }

        // With no executable path the direct-start fallback cannot run.
        if (string.IsNullOrEmpty(exePath))
        {
            DiagLog.Write($"focus wake FAIL profile='{p.Name}' aumid {outcome.Error.GetType().Name}: {outcome.Error.Message} | exe inconnu");
            return false;
        }

        // Success is judged only by the absence of a start error; the started process handle is
        // disposed at once.
        StartDirect(exePath, p, env, out var startError)?.Dispose();
        if (startError == null)
        {
            DiagLog.Write($"focus wake profile='{p.Name}' via second-instance (createprocess)");
            return true;
        }
        DiagLog.Write($"focus wake FAIL profile='{p.Name}' aumid {outcome.Error.GetType().Name}: {outcome.Error.Message} | " +
                      $"createprocess {startError.GetType().Name}: {startError.Message}");
        return false;
    }

    public Process? Kill(string profileId, string reason = "demandé")
    {
        Process? process;
        // The mark is set under the lock before the lookup, so an exit racing with this call is
        // already seen as intentional. The mark is withdrawn when there is nothing to kill.
        lock (_killLock)
        {
            _intentionalKill.Add(profileId);
            if (!_processes.TryGetValue(profileId, out process))
            {
                _intentionalKill.Remove(profileId);
                return null;
            }
        }

        int pid = process.Id;
        DiagLog.Write($"stop profile='{ResolveName(profileId)}' pid={pid} raison={reason}");
        // Descendants are listed while the root is still running, then killed in the background
        // once the root has been killed.
        var descendants = CollectDescendants(pid);
        try
        {
            if (!process.HasExited)
                process.Kill();
        }
        catch { }

        Task.Run(() => KillAll(descendants));
        // Reported as stopped at once. The entry stays in _processes until OnProcessExited removes
        // it, and that removal reports the stop again.
        StatusChanged?.Invoke(profileId, false);
        // The returned process lets Launch and the disk check wait for its exit.
        return process;
    }

    public static bool KillProcessTree(int pid)
    {
        // Returns false when the root is already gone or cannot be opened or killed, and
        // descendants are then left running. Unlike Kill, it neither marks nor untracks any
        // profile.
        var descendants = CollectDescendants(pid);
        try
        {
            using var root = Process.GetProcessById(pid);
            if (root.HasExited)
                return false;
            root.Kill();
        }
        catch
        {
            return false;
        }
        KillAll(descendants);
        return true;
    }

    /// <summary>
    /// Builds a parent-to-children map from one WMI snapshot of every process, then walks it
    /// breadth-first from pid. The seen set stops loops caused by reused PIDs, and this process is
    /// never included. Example: 100 has children 110 and 120, and 110 has child 130, giving [110,
    /// 120, 130]. On failure, the PIDs found so far are returned.
    /// </summary>
    static List<int> CollectDescendants(int pid)
    {
        var result = new List<int>();
        int self = Environment.ProcessId;
        try
        {
            var children = new Dictionary<int, List<int>>();
            using var searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId FROM Win32_Process");
            foreach (ManagementObject obj in searcher.Get())
            {
                try
                {
                    int id = Convert.ToInt32(obj["ProcessId"]);
                    int parent = Convert.ToInt32(obj["ParentProcessId"]);
                    if (!children.TryGetValue(parent, out var list))
                        children[parent] = list = new List<int>();
                    list.Add(id);
                }
                catch { }
            }

            var queue = new Queue<int>();
            queue.Enqueue(pid);
            var seen = new HashSet<int> { pid };
            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                if (!children.TryGetValue(current, out var list))
                    continue;
                foreach (int child in list)
                {
                    if (child != self && seen.Add(child))
                    {
                        result.Add(child);
                        queue.Enqueue(child);
                    }
                }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Each PID is reopened and killed on its own; one that is gone or refuses is skipped.
    /// </summary>
    static void KillAll(List<int> pids)
    {
        foreach (int pid in pids)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                if (!process.HasExited)
                    process.Kill();
            }
            catch { }
        }
    }

    public bool Focus(DeskProfiles.Models.Profile profile, string exePath)
    {
        // Returns false for an untracked or exited profile, and when no window is found, visible
        // or hidden.
        if (!_processes.TryGetValue(profile.Id, out var process) || HasExitedSafe(process))
            return false;

        var hwnd = FindMainWindow(process.Id, true);
        if (hwnd == IntPtr.Zero)
        {
            DiagLog.Write($"focus: profil '{profile.Name}' (pid {process.Id}) : aucune fenêtre principale trouvée");
            return false;
        }

        if (IsWindowVisible(hwnd))
        {
            BringToFront(hwnd);
            return true;
        }
        // A hidden window is not brought forward directly; a second activation is sent to the
        // running instance instead.
        return WakeViaSecondInstance(profile, exePath);
    }

    /// <summary>
    /// Places the two profiles' windows on the left and right halves of the work area of
    /// the monitor holding <paramref name="anchorHwnd"/>. Returns how many were placed.
    /// </summary>
    public async Task<int> PlaceSideBySideAsync(DeskProfiles.Models.Profile left, DeskProfiles.Models.Profile right, nint anchorHwnd)
    {
        // The two waits run one after the other, up to 30 s each, so placement can start up to
        // about 61.5 s later.
        var leftHwnd = await WaitForMainWindowAsync(left);
        var rightHwnd = await WaitForMainWindowAsync(right);
        await Task.Delay(1500);

        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // The work area of the monitor nearest the anchor window is used, which excludes the
        // taskbar.
        if (!GetMonitorInfo(MonitorFromWindow(anchorHwnd, MONITOR_DEFAULTTONEAREST), ref info))
        {
            DiagLog.Write("côte à côte : écran introuvable");
            return 0;
        }

        var work = info.rcWork;
        // The right window takes the remainder, so an odd width loses no pixel: a 1921-px work
        // area gives 960 on the left and 961 on the right.
        int half = (work.Right - work.Left) / 2;
        int placed = 0;
        if (PlaceWindow(leftHwnd, work.Left, work.Top, half, work.Bottom - work.Top))
            placed++;
        if (PlaceWindow(rightHwnd, work.Left + half, work.Top, work.Right - work.Left - half, work.Bottom - work.Top))
            placed++;

        DiagLog.Write($"côte à côte '{left.Name}' | '{right.Name}' : {placed}/2 fenêtre(s) rangée(s) " +
                      $"(gauche={(leftHwnd == IntPtr.Zero ? "absente" : "ok")}, droite={(rightHwnd == IntPtr.Zero ? "absente" : "ok")})");
        return placed;
    }

    async Task<nint> WaitForMainWindowAsync(DeskProfiles.Models.Profile profile)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            // An untracked profile keeps the loop polling every 500 ms; an exited one returns zero
            // at once.
            if (_processes.TryGetValue(profile.Id, out var process))
            {
                if (HasExitedSafe(process))
                    return IntPtr.Zero;
                var hwnd = FindMainWindow(process.Id);
                if (hwnd != IntPtr.Zero && IsWindowVisible(hwnd))
                    return hwnd;
            }
            await Task.Delay(500);
        }
        return IntPtr.Zero;
    }

    /// <summary>Moves a window so that its visible frame (without the DWM shadow) fills the given rectangle.</summary>
    static bool PlaceWindow(nint hwnd, int x, int y, int width, int height)
    {
        if (hwnd == IntPtr.Zero || !IsWindowVisible(hwnd))
            return false;
        // A maximized window is restored before the move, so the new rectangle applies to a normal
        // window.
        if (IsZoomed(hwnd))
            ShowWindow(hwnd, SW_RESTORE);

        // The paddings are the invisible border between GetWindowRect and the DWM frame. Example:
        // rect.Left is -7 and frame.Left is 0, so padLeft is 7; the window goes to x-7 and is
        // widened by both side paddings, and its visible frame starts exactly at x. If DWM fails,
        // all paddings stay 0.
        int padLeft = 0, padTop = 0, padRight = 0, padBottom = 0;
        if (GetWindowRect(hwnd, out var rect)
            && DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var frame, Marshal.SizeOf<RECT>()) == 0)
        {
            padLeft = frame.Left - rect.Left;
            padTop = frame.Top - rect.Top;
            padRight = rect.Right - frame.Right;
            padBottom = rect.Bottom - frame.Bottom;
        }
        return SetWindowPos(hwnd, IntPtr.Zero, x - padLeft, y - padTop,
                            width + padLeft + padRight, height + padTop + padBottom,
                            SWP_NOZORDER | SWP_NOACTIVATE);
    }

    public bool SaveWindowPosition(string profileId, out string? base64)
    {
        base64 = null;
        if (!_processes.TryGetValue(profileId, out var process) || HasExitedSafe(process))
            return false;

        var hwnd = FindMainWindow(process.Id, true);
        if (hwnd == IntPtr.Zero)
            return false;

        // The struct is copied to raw bytes and encoded as base64, so it can be stored as text;
        // RestorePlacement reverses the copy.
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (!GetWindowPlacement(hwnd, ref placement))
            return false;

        var bytes = new byte[Marshal.SizeOf<WINDOWPLACEMENT>()];
        // The unmanaged buffer is freed in finally even when a copy throws.
        var buffer = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.StructureToPtr(placement, buffer, false);
            Marshal.Copy(buffer, bytes, 0, bytes.Length);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        base64 = Convert.ToBase64String(bytes);
        return true;
    }

    static bool RestorePlacement(nint hwnd, string base64)
    {
        try
        {
            // Invalid base64 throws and the method returns false.
            var bytes = Convert.FromBase64String(base64);
            var buffer = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            var placement = Marshal.PtrToStructure<WINDOWPLACEMENT>(buffer);
            Marshal.FreeHGlobal(buffer);
            // length is reset to the current struct size whatever the stored bytes held, since
            // SetWindowPlacement checks it.
            placement.length = Marshal.SizeOf<WINDOWPLACEMENT>();
            return SetWindowPlacement(hwnd, ref placement);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts tracked entries whose process is still running; exited entries still in the map are
    /// not counted.
    /// </summary>
    public int ActiveCount => _processes.Values.Count(p => !HasExitedSafe(p));

    /// <summary>
    /// Attaches ChatGPT instances already running to their profiles. Returns the
    /// instances that belong to no known profile (PID, user-data dir).
    /// </summary>
    public List<(int Pid, string? ChromiumDir)> ReconnectRunningProcesses(IEnumerable<DeskProfiles.Models.Profile> profiles)
    {
        var orphans = new List<(int Pid, string? ChromiumDir)>();
        try
        {
            var list = profiles.ToList();
            // Matching rule: an instance without --user-data-dir goes to the first default
            // profile. An instance with a folder goes to the non-default profile whose ChromiumDir
            // is the same path.
            var defaultProfile = list.FirstOrDefault(p => p.IsDefaultProfile);

            foreach (var instance in GetRunningMainProcesses())
            {
                var process = instance.Process;
                var profile = instance.ChromiumDir == null
                    ? defaultProfile
                    : list.FirstOrDefault(p => !p.IsDefaultProfile && SamePath(p.ChromiumDir, instance.ChromiumDir));

                bool attached = false;
                lock (_killLock)
                {
                    // Attaches only when the profile has nothing tracked and no Kill mark pending,
                    // so a scan cannot undo a stop in progress. An instance whose profile is
                    // already tracked falls through both branches.
                    if (profile != null && !_processes.ContainsKey(profile.Id) && !_intentionalKill.Contains(profile.Id))
                    {
                        _processes[profile.Id] = process;
                        attached = true;
                    }
                }

                if (attached && profile != null)
                {
                    _profileNames[profile.Id] = profile.Name;
                    _profilesById[profile.Id] = profile;
                    // The route is inferred from the command line, as in CheckEarlyExitAsync.
                    _launchRoutes[profile.Id] = instance.ChromiumDir == null ? LaunchRoute.AumidPlain : LaunchRoute.AumidHkcu;
                    var version = RecordLaunchVersion(profile.Id, process);
                    DiagLog.Write($"reconnect profile='{profile.Name}' pid={process.Id} paquet={DescribeIdentity(process)} version={version ?? "?"} " +
                                  $"(instance déjà ouverte, rattachée{(instance.ChromiumDir == null ? ", lancée sans --user-data-dir" : "")})");
                    try
                    {
                        process.EnableRaisingEvents = true;
                        process.Exited += (_, _) => OnProcessExited(profile.Id, process);
                    }
                    catch { }
                    StatusChanged?.Invoke(profile.Id, true);
                    Task.Run(() => ApplyWindowTitleAsync(process, profile));
                }
                else if (profile == null)
                {
                    // Each orphan PID is logged once for the life of the service but returned on
                    // every scan.
                    if (_orphanReported.TryAdd(process.Id, 0))
                        DiagLog.Write($"orphelin pid={process.Id} dir='{instance.ChromiumDir ?? "-"}' (ChatGPT ouvert hors de tout profil connu)");
                    orphans.Add((process.Id, instance.ChromiumDir));
                }
            }
        }
        catch { }
        // An exception ends the scan early and returns the orphans found so far.
        return orphans;
    }

    /// <summary>
    /// Stops tracking a profile's instance without closing it. Returns its PID and
    /// user-data dir, or null when the profile had no live instance.
    /// </summary>
    public (int Pid, string? ChromiumDir)? Detach(string profileId)
    {
        if (!_processes.TryGetValue(profileId, out var process))
            return null;

        if (HasExitedSafe(process))
        {
            _processes.TryRemove(profileId, out _);
            return null;
        }

        // Unlike Kill, no mark is set; the entry is just dropped. The later exit then fails the
        // key-and-process match in OnProcessExited and counts as intentional.
        _processes.TryRemove(profileId, out _);
        _exeWindowTitles.TryRemove(profileId, out _);
        DiagLog.Write($"detach profile='{ResolveName(profileId)}' pid={process.Id} (profil supprimé, instance laissée ouverte)");

        string? chromiumDir = null;
        try
        {
            // The user-data dir is read back from the live command line via WMI; if it cannot be
            // read, the result holds null.
            using var searcher = new ManagementObjectSearcher(
                new ObjectQuery($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"));
            foreach (ManagementBaseObject obj in searcher.Get())
                chromiumDir = ExtractUserDataDir(obj["CommandLine"]?.ToString() ?? string.Empty);
        }
        catch { }

        StatusChanged?.Invoke(profileId, false);
        return (process.Id, chromiumDir);
    }

    public bool AdoptProcess(DeskProfiles.Models.Profile profile, int processId)
    {
        try
        {
            // Any failure, including a PID that no longer exists, makes the method return false.
            var process = Process.GetProcessById(processId);
            if (process.HasExited)
                return false;

            _processes[profile.Id] = process;
            _profileNames[profile.Id] = profile.Name;
            _profilesById[profile.Id] = profile;
            // An orphan always runs with its own --user-data-dir, recorded as the HKCU route as on
            // reconnect.
            _launchRoutes[profile.Id] = LaunchRoute.AumidHkcu;
            var version = RecordLaunchVersion(profile.Id, process);
            DiagLog.Write($"adopt profile='{profile.Name}' pid={processId} version={version ?? "?"} (orphelin adopté)");

            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => OnProcessExited(profile.Id, process);
            StatusChanged?.Invoke(profile.Id, true);
            Task.Run(() => ApplyWindowTitleAsync(process, profile));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static ProcessKind Classify(string? exePath, string? cmdLine)
    {
        // A main process runs the main executable and has no --type= switch. The executable is
        // taken from the command line when WMI gave no path. Example: a line holding
        // --type=gpu-process is a Helper.
        if (!ChatGptLocatorService.IsMainProcessExe(string.IsNullOrEmpty(exePath) ? ExeFromCommandLine(cmdLine) : exePath))
            return ProcessKind.Excluded;
        if (cmdLine != null && cmdLine.Contains("--type=", StringComparison.OrdinalIgnoreCase))
            return ProcessKind.Helper;
        return ProcessKind.Main;
    }

    internal static string? ExeFromCommandLine(string? cmdLine)
    {
        if (string.IsNullOrWhiteSpace(cmdLine))
            return null;

        // Quoted: the text up to the closing quote, or the rest when the quote is unclosed.
        // Unquoted: the text through the first ".exe", or the whole line. Example: C:\App\a.exe
        // --x gives C:\App\a.exe.
        string trimmed = cmdLine.TrimStart();
        if (trimmed.StartsWith('"'))
        {
            int close = trimmed.IndexOf('"', 1);
            if (close <= 0)
                return trimmed.Substring(1);
            return trimmed.Substring(1, close - 1);
        }

        int exe = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe < 0)
            return trimmed;
        return trimmed.Substring(0, exe + 4);
    }

    public static List<RunningInstance> GetRunningMainProcesses()
    {
        var result = new List<RunningInstance>();
        int self = Environment.ProcessId;
        try
        {
            // The WMI query filters on the image name. Rows without a PID or command line are
            // skipped, since classification needs the command line.
            using var searcher = new ManagementObjectSearcher(new ObjectQuery(
                "SELECT ProcessId, CommandLine, ExecutablePath FROM Win32_Process WHERE Name = 'ChatGPT.exe'"));
            foreach (ManagementObject obj in searcher.Get())
            {
                object? pidValue = obj["ProcessId"];
                string? cmdLine = obj["CommandLine"]?.ToString();
                string? exePath = obj["ExecutablePath"]?.ToString();
                if (pidValue == null || string.IsNullOrEmpty(cmdLine))
                    continue;

                int pid = Convert.ToInt32(pidValue);
                // This process is excluded and Classify drops helpers, leaving only main
                // processes.
                if (pid == self || Classify(exePath, cmdLine) != ProcessKind.Main)
                    continue;

                try
                {
                    // A process that exits between the query and GetProcessById is skipped.
                    result.Add(new RunningInstance(Process.GetProcessById(pid), cmdLine, ExtractUserDataDir(cmdLine)));
                }
                catch { }
            }
        }
        catch { }
        return result;
    }

    static Process? FindAumidProcess(Func<RunningInstance, bool> match, TimeSpan timeout)
    {
        // Blocks the calling thread, polling every 250 ms. With the 5 s timeouts used here that is
        // about 20 scans, each a full WMI query.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                var instance = GetRunningMainProcesses().FirstOrDefault(match);
                if (instance != null)
                    return instance.Process;
            }
            catch { }
            System.Threading.Thread.Sleep(250);
        }
        return null;
    }

    internal static string? ExtractUserDataDir(string cmdLine)
    {
        const string flag = "--user-data-dir=";
        // Three shapes are handled: the whole argument quoted, the value quoted, or a bare value
        // up to the next space or the end. Null is returned when the flag is missing, has nothing
        // after it, or a needed closing quote is missing.
        int index = cmdLine.IndexOf(flag, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return null;

        int start = index + flag.Length;
        if (start >= cmdLine.Length)
            return null;

        // An argument holding a space is quoted whole by ArgumentList (route B):
        // "--user-data-dir=C:\Users\Jane Doe\…" runs to the quote that closes the argument.
        if (index > 0 && cmdLine[index - 1] == '"')
        {
            int end = cmdLine.IndexOf('"', start);
            return end < 0 ? null : cmdLine.Substring(start, end - start);
        }
        // Route A builds exactly this shape: --user-data-dir="C:\p", with the quotes placed around
        // the value.
        if (cmdLine[start] == '"')
        {
            int close = cmdLine.IndexOf('"', start + 1);
            if (close <= start)
                return null;
            return cmdLine.Substring(start + 1, close - (start + 1));
        }

        int space = cmdLine.IndexOf(' ', start);
        if (space <= start)
            return cmdLine.Substring(start);
        return cmdLine.Substring(start, space - start);
    }

    internal static bool SamePath(string? a, string? b)
    {
        // Null on either side never matches. Both paths are made absolute, stripped of trailing
        // separators and compared case-insensitively. If GetFullPath throws on an invalid path,
        // the raw strings are compared the same way. Example: "C:\x\" and "c:\X" match.
        if (a == null || b == null)
            return false;
        try
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                 Path.GetFullPath(b).TrimEnd('\\', '/'),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }

    public static string GetDefaultCodexHome()
    {
        try
        {
            // Reads the user's persistent CODEX_HOME from HKCU\Environment and expands %VAR%
            // references. A missing or blank value falls back to .codex under the user profile.
            using var key = Registry.CurrentUser.OpenSubKey("Environment", false);
            if (key?.GetValue(EnvCodexHome) is string value && !string.IsNullOrWhiteSpace(value))
                return Environment.ExpandEnvironmentVariables(value);
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
    }

    public static string GetDefaultAppDataDir()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Codex");

    /// <summary>
    /// After a route-B start, removes an empty %APPDATA%\Codex (and its empty "web" folder)
    /// left behind by the app.
    /// </summary>
    static void CleanupEmptyDefaultAppData(DeskProfiles.Models.Profile p)
    {
        Task.Run(async () =>
        {
            // web is removed before its parent, since the parent can only be empty once web is
            // gone. A non-recursive Delete throws on anything non-empty, and that exception is
            // logged.
            await Task.Delay(TimeSpan.FromSeconds(30));
            try
            {
                string codexDir = GetDefaultAppDataDir();
                string webDir = Path.Combine(codexDir, "web");
                var removed = new List<string>();

                if (Directory.Exists(webDir) && !Directory.EnumerateFileSystemEntries(webDir).Any())
                {
                    Directory.Delete(webDir, false);
                    removed.Add("web");
                }
                if (Directory.Exists(codexDir) && !Directory.EnumerateFileSystemEntries(codexDir).Any())
                {
                    Directory.Delete(codexDir, false);
                    removed.Add("Codex");
                }

                if (removed.Count > 0)
                    DiagLog.Write($"voie B : %APPDATA%\\Codex vide retiré ({string.Join(", ", removed)}) après '{p.Name}'");
                else if (Directory.Exists(codexDir))
                    DiagLog.Write("voie B : %APPDATA%\\Codex non vide, laissé (après '" + p.Name + "')");
            }
            catch (Exception ex)
            {
                DiagLog.Write("voie B : ménage de %APPDATA%\\Codex ÉCHEC " + ex.GetType().Name + ": " + ex.Message);
            }
        });
    }

    /// <summary>The package full name of a process, or why there is none.</summary>
    public static string DescribeIdentity(Process process)
    {
        try
        {
            // Code 0 gives the full name and APPMODEL_ERROR_NO_PACKAGE an unpackaged label; any
            // other code is shown raw. A failure to read the process handle lands in the catch.
            uint length = 256;
            var fullName = new StringBuilder((int)length);
            int rc = GetPackageFullName(process.Handle, ref length, fullName);
            return rc switch
            {
                0 => fullName.ToString(),
                APPMODEL_ERROR_NO_PACKAGE => "aucune (hors paquet)",
                _ => $"rc={rc}"
            };
        }
        catch (Exception ex)
        {
            return "? (" + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Kept mutable so Launch can fill Process after an activation that reported no PID.
    /// </summary>
    sealed class AumidOutcome
    {
        public Process? Process;
        public Exception? Error;
        public string? Aumid;
    }

    /// <summary>Entry count and latest write time of a codex-home tree.</summary>
    internal readonly record struct CodexHomeSnapshot(int Entries, DateTime LastWriteUtc)
    {
        /// <summary>
        /// Walks the whole tree. A missing folder or a failed enumeration gives (0, MinValue), so
        /// any later real content counts as a change. An entry whose time cannot be read still adds
        /// to the count.
        /// </summary>
        public static CodexHomeSnapshot Capture(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                    return new CodexHomeSnapshot(0, DateTime.MinValue);

                int entries = 0;
                // Starts from the root folder's own write time, so an empty folder still has a
                // baseline.
                var latest = Directory.GetLastWriteTimeUtc(path);
                foreach (var entry in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories))
                {
                    entries++;
                    try
                    {
                        var written = File.GetLastWriteTimeUtc(entry);
                        if (written > latest)
                            latest = written;
                    }
                    catch { }
                }
                return new CodexHomeSnapshot(entries, latest);
            }
            catch
            {
                return new CodexHomeSnapshot(0, DateTime.MinValue);
            }
        }
    }

    /// <summary>
    /// ChromiumDir is null for an instance started without --user-data-dir, which the service
    /// treats as the default profile.
    /// </summary>
    public sealed record RunningInstance(Process Process, string CommandLine, string? ChromiumDir);

    enum ProfileEnvResult
    {
        Bound = 0,
        NotBound = 1,
        Unreadable = 2,
    }

    enum ActivateOptions
    {
        None = 0,
    }

    /// <summary>
    /// Returning true keeps EnumWindows going; FindMainWindow's callback returns true in every
    /// case, so every top-level window is seen.
    /// </summary>
    delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// A flat field layout with the same byte size as the native structure, so the byte copies in
    /// SaveWindowPosition and RestorePlacement stay symmetric.
    /// </summary>
    struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public int ptMinPositionX;
        public int ptMinPositionY;
        public int ptMaxPositionX;
        public int ptMaxPositionY;
        public int rcNormalLeft;
        public int rcNormalTop;
        public int rcNormalRight;
        public int rcNormalBottom;
    }

    struct MONITORINFO
    {
        /// <summary>
        /// cbSize must hold the struct size before GetMonitorInfo is called, as
        /// PlaceSideBySideAsync does.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// PreserveSig keeps the HRESULT as the return value, so LaunchViaAumid tests hr &lt; 0 itself
    /// and no exception is thrown for a failed activation.
    /// </summary>
    [ComImport]
    [Guid("2e941141-7f97-4756-ba1d-9decde894a3d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IApplicationActivationManager
    {
        [PreserveSig]
        int ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
                                [MarshalAs(UnmanagedType.LPWStr)] string? arguments,
                                ActivateOptions options, out uint processId);
    }
}

using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace DeskProfiles.Services
{
    /// <summary>Detects UI-thread freezes and tells them apart from system sleep or suspension.</summary>
    internal sealed class UiFreezeDetector
    {
        /// <summary>
        /// A gap this long between two checks means the checker itself did not run, so it is read
        /// as sleep or suspension rather than a UI freeze.
        /// </summary>
        public const long SuspendThresholdMs = 5000L;
        /// <summary>
        /// The block threshold is paired with the 2000 ms release threshold in Check. The gap
        /// between them keeps a UI that sits near five seconds from flipping between hung and
        /// unblocked.
        /// </summary>
        public const long FreezeThresholdMs = 5000L;
        public const long StillBlockedRepeatMs = 30000L;

        private long _lastTick;
        private long _lastAwakeTick;
        private bool _hung;
        private long _freezeStart;
        private long _nextReport;

        /// <summary>
        /// The freeze-start and next-report fields are set only when a freeze begins, and read only
        /// while hung. So Reset and the constructor can leave them alone.
        /// </summary>
        public UiFreezeDetector(long nowTick, long awakeTick)
        {
            Reset(nowTick, awakeTick);
        }

        public bool Hung => _hung;

        public void Reset(long nowTick, long awakeTick)
        {
            _lastTick = nowTick;
            _lastAwakeTick = awakeTick;
            _hung = false;
        }

        /// <summary>
        /// Returns the log lines for this tick, possibly empty. sleepShiftMs is the amount the
        /// caller should add to its own last-UI tick so that sleep is not later counted as
        /// blocking.
        /// </summary>
        public List<string> Check(long nowTick, long awakeTick, long lastUiTick, DateTime now, string lastLine, out long sleepShiftMs)
        {
            var messages = new List<string>();
            sleepShiftMs = 0L;
            long previousTick = _lastTick;
            long elapsed = nowTick - previousTick;
            // A negative awake tick means the awake clock is unavailable. The difference is then
            // -1, and the sleep message falls back to the modern-standby wording.
            long elapsedAwake = awakeTick >= 0L && _lastAwakeTick >= 0L ? awakeTick - _lastAwakeTick : -1L;
            // The stored ticks are updated before any branch, so one long gap is reported once and
            // not again on the next check.
            _lastTick = nowTick;
            _lastAwakeTick = awakeTick;

            if (elapsed >= SuspendThresholdMs)
            {
                // One second of the gap is kept as ordinary time between checks and the rest is
                // treated as suspended. For example, a 65000 ms gap gives 64000 ms suspended.
                long suspended = elapsed - 1000L;
                // The shift applies only if the UI last answered before the gap. A UI tick newer
                // than the previous check already reflects time after wake-up.
                if (lastUiTick <= previousTick)
                {
                    sleepShiftMs = suspended;
                    lastUiTick += suspended;
                }
                // This moves an ongoing freeze forward by the suspended time, so its reported
                // length and next repeat skip the sleep. When not hung, these values are
                // overwritten at the next freeze.
                _freezeStart += suspended;
                _nextReport += suspended;
                // Wall-clock ticks minus awake ticks is the part Windows counted as sleep. With
                // 65000 ms elapsed and 5000 ms awake, that is 60000 ms.
                long sleptMs = elapsedAwake >= 0L ? elapsed - elapsedAwake : -1L;
                DateTime from = now - TimeSpan.FromMilliseconds(elapsed);
                messages.Add(string.Concat(
                    $"veille : DeskProfiles arrêté {elapsed / 1000L} s (de {from:yyyy-MM-dd HH:mm:ss} à {now:HH:mm:ss}",
                    sleptMs >= 1000L ? $", dont {sleptMs / 1000L} s de veille comptée par Windows" : ", veille moderne ou process suspendu",
                    ") : pas un gel du fil d'interface"));
            }

            // This uses lastUiTick after the possible shift above. A UI that was idle only because
            // the machine slept therefore does not count as blocked.
            long blocked = nowTick - lastUiTick;
            if (!_hung && blocked >= FreezeThresholdMs)
            {
                _hung = true;
                // The freeze is dated from the last UI answer, not from the moment it was
                // detected.
                _freezeStart = nowTick - blocked;
                _nextReport = nowTick + StillBlockedRepeatMs;
                messages.Add($"fil d'interface BLOQUÉ depuis {blocked / 1000L} s " + $"(dernière ligne avant : « {CrashForensics.Shorten(lastLine)} »)");
            }
            else if (_hung && blocked < 2000L)
            {
                _hung = false;
                // nowTick - blocked is the last UI tick. The duration therefore runs from the
                // freeze start to the UI's recovery, not to this check.
                messages.Add($"fil d'interface débloqué après {(nowTick - blocked - _freezeStart) / 1000d:0.0} s");
            }
            else if (_hung && nowTick >= _nextReport)
            {
                _nextReport = nowTick + StillBlockedRepeatMs;
                messages.Add($"fil d'interface toujours bloqué ({(nowTick - _freezeStart) / 1000L} s)");
            }
            return messages;
        }
    }

    /// <summary>Diagnostic file logging with rate-limiting.</summary>
    public static class DiagLog
    {
        /// <summary>
        /// Once the file exceeds 512 KiB it is moved to the .old.log file, replacing any earlier
        /// one, and a fresh file is started.
        /// </summary>
        private const long MaxFileBytes = 524288L;
        /// <summary>
        /// Only the last 64 KiB of the previous file goes into ReadAll.
        /// </summary>
        private const int PreviousTailBytes = 65536;
        private const int MaxRepeats = 3;
        private const int MaxTrackedLines = 200;

        /// <summary>
        /// Volatile so other threads can read the most recent line without taking Gate.
        /// </summary>
        public static volatile string? LastLine;

        /// <summary>Build de développement (configuration Debug) : la télémétrie n'envoie rien.</summary>
        public static bool IsDevBuildApp =>
#if DEBUG
            true;
#else
            false;
#endif

        private static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(60d);
        /// <summary>
        /// AsyncLocal makes suppression follow the current async flow only. Other threads logging
        /// at the same moment keep the normal limit.
        /// </summary>
        private static readonly AsyncLocal<bool> SuppressingRepeats = new AsyncLocal<bool>();
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, RepeatEntry> Recent = new Dictionary<string, RepeatEntry>();

        /// <summary>
        /// While the returned object is alive, an identical line is written once per window instead
        /// of three times. Dispose restores the earlier state, so nested scopes work.
        /// </summary>
        public static IDisposable SuppressRepeats()
        {
            bool previous = SuppressingRepeats.Value;
            SuppressingRepeats.Value = true;
            return new RepeatSuppression(previous);
        }

        public static string FilePath { get; internal set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DeskProfiles", "diagnostics.log");

        public static string PreviousFilePath => Path.ChangeExtension(FilePath, ".old.log");

        /// <summary>
        /// Identical text is written at most MaxRepeats times per 60 s window. Any failure is
        /// swallowed, so logging never throws into the caller.
        /// </summary>
        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    DateTime now = DateTime.Now;
                    int allowed = SuppressingRepeats.Value ? 1 : MaxRepeats;
                    if (Recent.TryGetValue(line, out var entry))
                    {
                        if (now - entry.WindowStart < RepeatWindow)
                        {
                            if (entry.Count >= allowed)
                            {
                                // Only the time of the first dropped copy is kept. The count and
                                // that time are reported when the line next appears after the
                                // window.
                                if (entry.Suppressed++ == 0)
                                    entry.FirstSuppressed = now;
                                return;
                            }
                            entry.Count++;
                        }
                        else
                        {
                            // The note is added to the written text only. The dictionary key stays
                            // the original line.
                            if (entry.Suppressed > 0)
                                line += $" (répété {entry.Suppressed}× depuis {entry.FirstSuppressed:HH:mm:ss}, non recopié)";
                            entry.Suppressed = 0;
                            entry.WindowStart = now;
                            entry.Count = 1;
                        }
                    }
                    else
                    {
                        // The table is bounded at 200 distinct lines so varied messages cannot
                        // grow it without limit.
                        if (Recent.Count >= MaxTrackedLines)
                            Prune(now);
                        Recent[line] = new RepeatEntry { WindowStart = now, Count = 1 };
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    try
                    {
                        // Rotation is tried before each append. If the move fails, for example
                        // because the file is locked, the line is still appended to the oversized
                        // file.
                        if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxFileBytes)
                            File.Move(FilePath, PreviousFilePath, true);
                    }
                    catch { }
                    File.AppendAllText(FilePath, $"{now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
                    LastLine = $"{now:HH:mm:ss} {line}";
                }
            }
            catch { }
        }

        private static void Prune(DateTime now)
        {
            foreach (string key in Recent.Where(kv => now - kv.Value.WindowStart >= RepeatWindow).Select(kv => kv.Key).ToList())
                Recent.Remove(key);
            // If nothing had expired, the whole table is dropped. Pending suppressed counts are
            // lost, and those lines may be written again at once.
            if (Recent.Count >= MaxTrackedLines)
                Recent.Clear();
        }

        public static string ReadAll()
        {
            try
            {
                // Holding Gate keeps a rotation from moving the files between the two reads.
                lock (Gate)
                {
                    string current = File.Exists(FilePath) ? File.ReadAllText(FilePath) : string.Empty;
                    string previous = ReadPreviousTail();
                    if (previous.Length == 0)
                        return current;
                    return $"--- fin du journal précédent ---{Environment.NewLine}{previous}--- journal courant ---{Environment.NewLine}{current}";
                }
            }
            catch { return string.Empty; }
        }

        private static string ReadPreviousTail()
        {
            try
            {
                if (!File.Exists(PreviousFilePath))
                    return string.Empty;
                // ReadWrite sharing allows reading while another handle still has the file open.
                using var stream = new FileStream(PreviousFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long start = Math.Max(0L, stream.Length - PreviousTailBytes);
                stream.Seek(start, SeekOrigin.Begin);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string text = reader.ReadToEnd();
                // The seek can land mid-line or inside a UTF-8 sequence. Everything up to the
                // first newline is dropped, and if there is no newline nothing is kept.
                if (start > 0L)
                {
                    int newline = text.IndexOf('\n');
                    text = newline >= 0 ? text.Substring(newline + 1) : string.Empty;
                }
                return text;
            }
            catch { return string.Empty; }
        }

        private sealed class RepeatEntry
        {
            public DateTime WindowStart;
            public int Count;
            public int Suppressed;
            public DateTime FirstSuppressed;
        }

        private sealed class RepeatSuppression : IDisposable
        {
            private readonly bool _previous;

            public RepeatSuppression(bool previous) { _previous = previous; }

            public void Dispose() { SuppressingRepeats.Value = _previous; }
        }
    }

    /// <summary>Single runtime diagnostic snapshot builder.</summary>
    public static class DiagnosticSnapshot
    {
        /// <summary>
        /// Each section is isolated, so one failing probe leaves the rest of the report intact.
        /// </summary>
        public static string Build(IReadOnlyList<DeskProfiles.Models.Profile> profiles, string appPath, string via, string appVersion, string tier)
        {
            var sb = new StringBuilder();
            Section(sb, "machine", () => AppendMachine(sb, tier));
            Section(sb, "plantages et gels de DeskProfiles", () => AppendCrashes(sb));
            Section(sb, "chatgpt", () => AppendChatGpt(sb, appPath, via, appVersion));
            Section(sb, "licence et télémétrie", () => AppendLicense(sb, tier));
            Section(sb, "processus", () => AppendProcesses(sb, profiles));
            Section(sb, "profils", () => AppendProfiles(sb, profiles));
            return sb.ToString();
        }

        public static string AppLogs(IReadOnlyList<DeskProfiles.Models.Profile> profiles)
        {
            var sb = new StringBuilder();
            foreach (var profile in profiles)
            {
                sb.AppendLine($"--- {Describe(profile)} ---");
                try
                {
                    sb.AppendLine(SignInStateService.ExtractAuthLog(CodexHomeOf(profile), true, 40));
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"(lecture impossible : {ex.GetType().Name})");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A section that throws keeps its heading and records the exception type and message in
        /// place of its body.
        /// </summary>
        private static void Section(StringBuilder sb, string title, Action body)
        {
            sb.AppendLine($"=== {title} ===");
            try
            {
                body();
            }
            catch (Exception ex)
            {
                sb.AppendLine($"(section illisible : {ex.GetType().Name}: {ex.Message})");
            }
            sb.AppendLine();
        }

        private static string Describe(DeskProfiles.Models.Profile profile) =>
            "'" + profile.Name + "'" + (profile.IsDefaultProfile ? " [compte déjà utilisé]" : "");

        /// <summary>
        /// The default profile has no CODEX_HOME of its own and uses the shared default location.
        /// </summary>
        private static string CodexHomeOf(DeskProfiles.Models.Profile profile)
        {
            if (!profile.IsDefaultProfile)
                return profile.CodexHome;
            return LaunchService.GetDefaultCodexHome();
        }

        private static void AppendMachine(StringBuilder sb, string tier)
        {
            string product = "?";
            string displayVersion = "?";
            try
            {
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    product = key?.GetValue("ProductName")?.ToString() ?? "?";
                    // ProductName can still say Windows 10 on Windows 11. Build 22000 and above is
                    // Windows 11, so the name is corrected from the build number.
                    if (Environment.OSVersion.Version.Build >= 22000)
                        product = product.Replace("Windows 10", "Windows 11");
                    displayVersion = key?.GetValue("DisplayVersion")?.ToString() ?? "?";
                }
            }
            catch { }
            sb.AppendLine($"windows     : {Environment.OSVersion.Version} ({product}, {displayVersion}) {RuntimeInformation.OSArchitecture}");
            sb.AppendLine($"langue os   : {CultureInfo.CurrentUICulture.Name}");
            sb.AppendLine($"app         : {ContactService.AppVersion} · {ContactService.Arch} · lang={Loc.CurrentLang} · palier={tier}");
            sb.AppendLine($"app dossier : {AppContext.BaseDirectory}");
            // In the uninstall process the guard state comes from the uninstaller. Only the part
            // before " : " is shown, and it is marked as out of scope.
            string guard = RedirectionGuardProbe.DescribeForDiagnostics();
            sb.AppendLine(IsUninstallProcess
                ? "redirguard  : " + guard.Split(" : ", StringSplitOptions.None)[0].TrimEnd() + " (process de désinstallation, hérité du désinstalleur : sans portée)"
                : "redirguard  : " + guard);
            sb.AppendLine($"process     : {(IsUninstallProcess ? "désinstallation" : "principal")} · élevé={(IsElevated() ? "oui" : "non")}");
            // TickCount64 counts since Windows started, so this is machine uptime, not process
            // uptime.
            sb.AppendLine($"démarrage   : il y a {TimeSpan.FromMilliseconds(Environment.TickCount64):d\\.hh\\:mm} (j.hh:mm)");
        }

        private static bool IsUninstallProcess =>
            Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, "--uninstall-feedback", StringComparison.OrdinalIgnoreCase));

        private static bool IsElevated()
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        private static void AppendChatGpt(StringBuilder sb, string exePath, string via, string version)
        {
            sb.AppendLine($"exe         : {exePath ?? "(introuvable)"}");
            sb.AppendLine($"détecté via : {via ?? "-"} · version={version ?? "?"}");
            AppPackageHealth health = ChatGptLocatorService.GetPackageHealth();
            sb.AppendLine($"paquet      : {health}");
            sb.AppendLine($"aumid       : {ChatGptLocatorService.ResolveAumid() ?? "-"}");
            sb.AppendLine($"hkcu env    : {TransientUserEnvironment.DescribeForDiagnostics(new string[] { "CODEX_HOME", "CODEX_ELECTRON_USER_DATA_PATH" })}");
            string codexHome = LaunchService.GetDefaultCodexHome();
            sb.AppendLine($"compte déjà utilisé : CODEX_HOME={codexHome} (existe={Directory.Exists(codexHome)}, auth.json={DescribeFile(Path.Combine(codexHome, "auth.json"))})");
            string appData = LaunchService.GetDefaultAppDataDir();
            // Entries are listed only when the folder exists.
            sb.AppendLine($"%APPDATA%\\Codex existe : {Directory.Exists(appData)}{(Directory.Exists(appData) ? " (" + ListEntries(appData) + ")" : "")}");
        }

        private static void AppendCrashes(StringBuilder sb)
        {
            sb.AppendLine($"dernière session : {CrashForensics.DescribeMarker()}");
            List<string> events = CrashForensics.AppEvents(DateTime.Now.AddDays(-14d), 8);
            if (events.Count == 0)
                sb.AppendLine("journal Windows (14 j) : aucun plantage ni gel de DeskProfiles.exe");
            foreach (string line in events)
                sb.AppendLine("  " + line);
        }

        private static void AppendLicense(StringBuilder sb, string tier)
        {
            sb.AppendLine($"palier      : {tier} · cache license.dat : {(LicenseService.CacheExists ? "présent" : "absent")} · produits Gumroad configurés : {(LicenseService.ProductsConfigured ? "oui" : "NON")}");
            sb.AppendLine($"télémétrie  : {TelemetryService.DescribeStoredState()}");
        }

        private static void AppendProcesses(StringBuilder sb, IReadOnlyList<DeskProfiles.Models.Profile> profiles)
        {
            int helpers = 0;
            int excluded = 0;
            int selfCount = 0;
            var lines = new List<string>();
            var excludedByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // WMI reads the command line and path of processes in other packages. These feed the
            // classification and the profile match below.
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, Name, CommandLine, ExecutablePath, CreationDate FROM Win32_Process WHERE Name='ChatGPT.exe' OR Name='codex.exe' OR Name='Codex.exe' OR Name='codex-command-runner.exe' OR Name='codex-windows-sandbox-service.exe' OR Name='extension-host.exe' OR Name='DeskProfiles.exe'"))
            {
                foreach (ManagementObject proc in searcher.Get())
                {
                    string name = proc["Name"]?.ToString() ?? "";
                    string commandLine = proc["CommandLine"]?.ToString() ?? "";
                    string exePath = proc["ExecutablePath"]?.ToString() ?? "";
                    if (name.Equals("DeskProfiles.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        selfCount++;
                    }
                    else
                    {
                        // Helper and excluded processes are only counted, never listed. Any other
                        // kind falls through to a detailed line.
                        switch (LaunchService.Classify(exePath, commandLine))
                        {
                            case ProcessKind.Helper:
                                helpers++;
                                continue;
                            case ProcessKind.Excluded:
                                excluded++;
                                excludedByName[name] = excludedByName.TryGetValue(name, out int count) ? count + 1 : 1;
                                continue;
                        }

                        string? userDataDir = LaunchService.ExtractUserDataDir(commandLine);
                        string owner;
                        if (userDataDir != null)
                        {
                            // Only non-default profiles own a --user-data-dir. A process without
                            // one belongs to the default account.
                            var profile = profiles.FirstOrDefault(p => !p.IsDefaultProfile && LaunchService.SamePath(p.ChromiumDir, userDataDir));
                            owner = profile != null ? "profil '" + profile.Name + "'" : "dossier inconnu '" + userDataDir + "'";
                        }
                        else
                        {
                            owner = "compte déjà utilisé (sans --user-data-dir)";
                        }

                        string started = "?";
                        try
                        {
                            string? created = proc["CreationDate"]?.ToString();
                            if (created != null)
                                started = ManagementDateTimeConverter.ToDateTime(created).ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch { }

                        // For packaged installs the executable sits two levels below the package
                        // folder, so the folder name identifies the package instead of the full
                        // path.
                        string location = exePath.Contains("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase)
                            ? Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(exePath)) ?? "")
                            : exePath;

                        string identity = "?";
                        try
                        {
                            // Opening the process can fail if it has exited or access is denied.
                            // The identity then stays "?".
                            using (var process = Process.GetProcessById(Convert.ToInt32(proc["ProcessId"])))
                                identity = LaunchService.DescribeIdentity(process);
                        }
                        catch { }

                        lines.Add($"  · pid={proc["ProcessId"]} depuis {started} → {owner} · {location} · paquet={identity}");
                    }
                }

                string excludedList = excludedByName.Count == 0
                    ? "aucun"
                    : string.Join(", ", excludedByName.Select(kv => kv.Key + "×" + kv.Value));
                sb.AppendLine($"instances ChatGPT : {lines.Count} (+ {helpers} sous-process, {excluded} exclus : {excludedList})");
                foreach (string line in lines)
                    sb.AppendLine(line);
                sb.AppendLine($"DeskProfiles.exe : {selfCount}");
            }
        }

        private static void AppendProfiles(StringBuilder sb, IReadOnlyList<DeskProfiles.Models.Profile> profiles)
        {
            sb.AppendLine($"nombre : {profiles.Count}");
            int index = 0;
            foreach (var profile in profiles)
            {
                index++;
                sb.AppendLine($"[{index}] {Describe(profile)} créé={profile.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm}");
                if (profile.IsDefaultProfile)
                {
                    string codexHome = LaunchService.GetDefaultCodexHome();
                    sb.AppendLine($"    codex-home : {codexHome} (existe={DirState(codexHome)})");
                }
                else
                {
                    sb.AppendLine($"    racine     : {profile.DataRoot} (existe={DirState(profile.DataRoot)}{(profile.CustomDataDir != null ? ", fixée" : "")})");
                    sb.AppendLine($"    chromium   : existe={DirState(profile.ChromiumDir)} · app : existe={DirState(profile.AppDataDir)} · codex-home : existe={DirState(profile.CodexHome)}");
                }
                // For the default profile this resolves to the shared CODEX_HOME, matching the
                // codex-home line above.
                sb.AppendLine($"    auth.json  : {DescribeFile(Path.Combine(CodexHomeOf(profile), "auth.json"))}");
                sb.AppendLine($"    connexion  : {SignInStateService.Probe(CodexHomeOf(profile))}");
                sb.AppendLine($"    options    : autoLaunch={profile.AutoLaunch} autoRestart={profile.AutoRestart} raccourci={(profile.HotKeyVKey != 0u ? "oui" : "non")}");
            }
        }

        private static string DirState(string? path)
        {
            if (path == null)
                return "-";
            return Directory.Exists(path) ? "oui" : "NON";
        }

        private static string ListEntries(string dir)
        {
            try
            {
                var names = Directory.EnumerateFileSystemEntries(dir)
                    .Select(entry => Path.GetFileName(entry))
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // At most 20 names are shown, sorted case-insensitively, and a trailing ellipsis
                // marks any more.
                string shown = string.Join(", ", names.Take(20));
                return $"{names.Count} entrée(s) : {shown}{(names.Count > 20 ? ", …" : "")}";
            }
            catch (Exception ex)
            {
                return "(illisible : " + ex.GetType().Name + ")";
            }
        }

        private static string DescribeFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return "absent";
                var info = new FileInfo(path);
                return $"{info.Length} o, modifié {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}";
            }
            catch (Exception ex)
            {
                return "illisible (" + ex.GetType().Name + ")";
            }
        }
    }
}

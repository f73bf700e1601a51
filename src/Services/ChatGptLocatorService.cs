using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using PackageStatus = Windows.ApplicationModel.PackageStatus;

namespace DeskProfiles.Services
{
    /// <summary>
    /// Locates the ChatGPT app by its AppX identity (package name <c>OpenAI.Codex</c>, publisher hash
    /// <c>2p2nqsd0c76g0</c>). The package manager is asked first, then the WindowsApps folder is scanned,
    /// then running processes are inspected.
    /// </summary>
    public class ChatGptLocatorService : IDisposable
    {
        public const string PackageName = "OpenAI.Codex";
        public const string PublisherHash = "2p2nqsd0c76g0";
        public const string ApplicationId = "App";
        public const string MainExeName = "ChatGPT.exe";

        private string cachedPath;          // last known full executable path
        private volatile bool packageKnown;
        private int checkScheduled;
        private string appVersion;
        private string locatedVia;
        private string aumid;
        private PackageCatalog packageCatalog;
        private Timer updatePollTimer;
        private int updateCheckInProgress;

        /// <summary>
        /// Raised with the new executable path when a re-check finds that the path has changed.
        /// </summary>
        public event Action<string> PathChanged;

        // ==========================================
        // 🟢 DIAGNOSTIC STATE
        // ============================================
        public string AppPath => cachedPath;
        public string AppVersion { get => appVersion; private set => appVersion = value; }
        public string LocatedVia { get => locatedVia; private set => locatedVia = value; }
        public string Aumid { get => aumid; private set => aumid = value; }

        // ==========================================
        // 🟢 LOCATION
        // ============================================
        public string Locate()
        {
            string exe;
            // The first method that returns a path wins, and LocatedVia records which one. All
            // three returning null leaves cachedPath and LocatedVia null.
            if ((exe = LocateViaPackageManager()) != null) LocatedVia = "package-manager";
            else if ((exe = LocateInWindowsApps()) != null) LocatedVia = "windowsapps-scan";
            else if ((exe = LocateViaRunningProcess()) != null) LocatedVia = "running-process";
            else LocatedVia = null;
            cachedPath = exe;

            AppPackageHealth health = GetPackageHealth();
            AppVersion = health.Version ?? VersionFromPackageFolder(exe);
            // packageKnown is set only after AppVersion, so the poll never compares against a
            // version that has not been filled in yet.
            packageKnown = true;
            Aumid = ResolveAumid();
            DiagLog.Write($"locator : paquet={(health.Found ? "trouvé" : "absent")} version={AppVersion ?? "?"} "
                          + $"via={LocatedVia ?? "-"} exe='{exe ?? "(introuvable)"}' aumid={Aumid ?? "-"} état={health.Status}");
            return exe;
        }

        /// <summary>Version taken from the package folder name (<c>OpenAI.Codex_26.513.721.0_x64__2p2nqsd0c76g0</c>)
        /// found among the first parent folders of the executable. Used when the package catalogue gives no version.</summary>
        private static string VersionFromPackageFolder(string exePath)
        {
            if (exePath == null) return null;
            try
            {
                string dir = exePath;
                // At most four folders are checked, starting with the executable path itself,
                // which covers an executable up to three levels inside the package folder.
                for (int i = 0; i < 4 && dir != null; i++, dir = Path.GetDirectoryName(dir))
                {
                    string folder = Path.GetFileName(dir);
                    if (IsChatGptPackageFolder(folder)) return VersionFromFolderName(folder);
                }
            }
            catch {}
            return null;
        }

        /// <summary>Version parsed from a package folder name, or <c>null</c> if the name is not the app's package folder.</summary>
        internal static string VersionFromFolderName(string folderName)
        {
            if (!IsChatGptPackageFolder(folderName)) return null;
            string[] parts = folderName.Split('_');
            return parts.Length >= 2 && Version.TryParse(parts[1], out Version v) ? v.ToString() : null;
        }

        // ==========================================
        // GETTING THE HEALTH OF THE PACKAGE
        // ==========================================

        /// <summary>
        /// Gets whether the package is installed, its version (<c>Package.Id.Version</c>) and a summary of its status.
        /// </summary>
        public static AppPackageHealth GetPackageHealth()
        {
            Package pkg;
            try { pkg = FindAppPackage(rethrow: true); }
            catch { return new AppPackageHealth { Found = false, Status = "probe-failed" }; }
            if (pkg == null) return new AppPackageHealth { Found = false, Status = "not-found" };

            string version = null;
            try { PackageVersion v = pkg.Id.Version; version = $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}"; }
            catch {}

            try
            {
                PackageStatus status = pkg.Status;
                if (status.VerifyIsOK())
                    return new AppPackageHealth { Found = true, Version = version, Status = "ok" };
                return new AppPackageHealth
                    { Found = true, Block = ClassifyBlock(status), Version = version, Status = DescribeStatus(status) };
            }
            catch (Exception ex)
            {
                return new AppPackageHealth { Found = true, Version = version, Status = "unreadable:" + ex.GetType().Name };
            }
        }

        // ==========================================
        // BLOCKAGE CLASSIFICATION
        // ==========================================
        /// <summary>
        /// Classifies a non-OK package status: transient servicing first, then states that need a repair.
        /// </summary>
        private static PackageBlockKind ClassifyBlock(PackageStatus status)
        {
            // 1. A package still being installed or updated is transient by nature: nothing is durably broken.
            //    It must be tested FIRST, because the states below can also show up while the package is being deployed.
            try { if (status.Servicing || status.DeploymentInProgress) return PackageBlockKind.Servicing; }
            catch {}

            // 2. Part of the package is unavailable, offline or disabled.
            try { if (status.NotAvailable || status.Disabled
                    || status.PackageOffline || status.DataOffline) return PackageBlockKind.NeedsRepair; }
            catch {}

            // 3. License, integrity or dependency problems.
            try { if (status.LicenseIssue || status.Tampered || status.DependencyIssue)
                    return PackageBlockKind.NeedsRepair; }
            catch {}

            return PackageBlockKind.None;
        }

        /// <summary>Short textual summary of the elementary states (see <see cref="AppPackageHealth.Status"/>).</summary>
        private static string DescribeStatus(PackageStatus status)
        {
            var labels = new List<string>();
            // Each flag is read in its own try, so one property that throws does not hide the
            // others.
            try { if (status.NotAvailable)          labels.Add("not-available"); }          catch {}
            try { if (status.PackageOffline)        labels.Add("package-offline"); }        catch {}
            try { if (status.DataOffline)           labels.Add("data-offline"); }           catch {}
            try { if (status.Disabled)              labels.Add("disabled"); }               catch {}
            try { if (status.NeedsRemediation)      labels.Add("needs-remediation"); }      catch {}
            try { if (status.LicenseIssue)          labels.Add("license-issue"); }          catch {}
            try { if (status.Modified)              labels.Add("modified"); }               catch {}
            try { if (status.Tampered)              labels.Add("tampered"); }               catch {}
            try { if (status.DependencyIssue)       labels.Add("dependency-issue"); }       catch {}
            try { if (status.Servicing)             labels.Add("servicing"); }              catch {}
            try { if (status.DeploymentInProgress)  labels.Add("deployment-in-progress"); } catch {}
            // "not-ok" covers a status that failed VerifyIsOK while none of the listed flags could
            // be read as set.
            return labels.Count > 0 ? string.Join("+", labels) : "not-ok";
        }

        /// <summary>True if the package has the name <c>OpenAI.Codex</c> and the expected publisher hash.</summary>
        private static bool IsChatGptPackage(Package pkg)
        {
            // The name alone is not enough: the family name must also end with "_" plus the
            // publisher hash, so a package with the same name from another publisher is ignored.
            try { return pkg.Id.Name.Equals(PackageName, StringComparison.OrdinalIgnoreCase)
                        && pkg.Id.FamilyName.EndsWith("_" + PublisherHash, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>True if the name is a package folder or full name of the app
        /// (<c>OpenAI.Codex_26.513.721.0_x64__2p2nqsd0c76g0</c>).</summary>
        internal static bool IsChatGptPackageFolder(string folder)
            => folder != null && folder.StartsWith(PackageName + "_", StringComparison.OrdinalIgnoreCase)
            && folder.EndsWith(PublisherHash, StringComparison.OrdinalIgnoreCase);

        // =====================================================================================
        /// <summary>Highest-versioned app package visible to the current user, or <c>null</c> if absent.</summary>
        private static Package FindAppPackage(bool rethrow = false)
        {
            try
            {
                var ordered = FindAllPackages(new PackageManager(), rethrow)
                    .Where(IsChatGptPackage)
                    .OrderByDescending(p => p.Id.Version.Major)
                    .ThenByDescending(p => p.Id.Version.Minor)
                    .ThenByDescending(p => p.Id.Version.Build)
                    .ThenByDescending(p => p.Id.Version.Revision);
                return ordered.FirstOrDefault();
            }
            // The health probe asks for the failure, so it reads "probe-failed" and not "not-found".
            catch when (!rethrow) { return null; }
        }

        /// <summary>All packages of the current user, falling back to all packages, then to none.</summary>
        private static IEnumerable<Package> FindAllPackages(PackageManager pm, bool rethrow)
        {
            // An empty user security id means the current user. If that query throws, all packages
            // are listed, and if that throws too the result is an empty list, so the caller gets
            // null (or, with rethrow, the failure).
            try { return pm.FindPackagesForUser(string.Empty); }
            catch
            {
                try { return pm.FindPackages(); }
                catch when (!rethrow) { return Enumerable.Empty<Package>(); }
            }
        }

        private static string PackageInstalledPath(Package pkg)
        {
            try { return pkg.InstalledPath; } catch { return null; }
        }

        /// <summary>Locates the main executable of a package from its <c>InstalledPath</c>: the manifest's declared
        /// executable first, then the usual locations, then any direct subfolder.</summary>
        internal static string LocateExecutableInPackage(string installedPath)
        {
            if (string.IsNullOrEmpty(installedPath) || !Directory.Exists(installedPath)) return null;

            (string _, string declaredExe) = ReadApplicationDeclaration(installedPath);
            // The manifest's declared executable takes priority. After that come app\ChatGPT.exe,
            // then ChatGPT.exe at the root, then ChatGPT.exe in any direct subfolder.
            if (declaredExe != null)
            {
                string declared = Path.Combine(installedPath, declaredExe);
                if (LooksLikeExe(declared)) return declared;
            }

            foreach (string candidate in new[] { Path.Combine("app", MainExeName), MainExeName })
            {
                string path = Path.Combine(installedPath, candidate);
                if (LooksLikeExe(path)) return path;
            }
            try
            {
                foreach (string sub in Directory.EnumerateDirectories(installedPath))
                {
                    string path = Path.Combine(sub, MainExeName);
                    if (LooksLikeExe(path)) return path;
                }
            }
            catch { }
            return null;
        }

        private static bool LooksLikeExe(string path)
        {
            // A zero-length file does not count as an executable, so a placeholder left behind
            // during servicing is skipped.
            try { return File.Exists(path) && new FileInfo(path).Length > 0; } catch { return false; }
        }

        /// <summary>Reads the <i>Id</i> and the <i>Executable</i> of the main <c>&lt;Application&gt;</c> of
        /// <c>AppxManifest.xml</c>. A missing or unreadable manifest returns <c>(null, null)</c>.</summary>
        internal static (string id, string executable) ReadApplicationDeclaration(string installedPath)
        {
            try
            {
                string manifest = Path.Combine(installedPath, "AppxManifest.xml");
                if (!File.Exists(manifest)) return (null, null);
                List<XElement> apps = XDocument.Load(manifest).Descendants()
                    .Where(e => e.Name.LocalName == "Application" && e.Attribute("Executable") != null)
                    .ToList();
                // The Application whose Id is "App" is preferred, and any Application that
                // declares an Executable is the fallback. The manifest may use '/' as a separator,
                // so it is turned into '\' before combining paths.
                XElement main = apps.FirstOrDefault(e => string.Equals(e.Attribute("Id")?.Value, ApplicationId, StringComparison.Ordinal))
                                ?? apps.FirstOrDefault();
                if (main == null) return (null, null);

                string exe = main.Attribute("Executable")?.Value;
                return (main.Attribute("Id")?.Value, string.IsNullOrWhiteSpace(exe) ? null : exe.Replace('/', '\\'));
            }
            catch { return (null, null); }
        }

        /// <summary>Family name of the installed package, or <c>null</c>.</summary>
        internal static string ReadPackageFamilyName()
        {
            try { return FindAppPackage()?.Id.FamilyName; }
            catch { return null; }
        }

        /// <summary>Application user model id: <c>&lt;FamilyName&gt;!&lt;ApplicationId&gt;</c>.</summary>
        internal static string ResolveAumid()
        {
            try
            {
                Package pkg = FindAppPackage();
                if (pkg == null) return null;
                string dir = PackageInstalledPath(pkg);
                string appId = dir == null ? null : ReadApplicationDeclaration(dir).id;
                // When the manifest gives no Id, the constant "App" is used, which gives
                // "<FamilyName>!App".
                return $"{pkg.Id.FamilyName}!{appId ?? ApplicationId}";
            }
            catch { return null; }
        }

        // ==========================================
        // 🟢 RESOLUTION METHOD 1: PACKAGE MANAGER
        // ==========================================
        private static string LocateViaPackageManager()
        {
            Package latest = FindAppPackage();
            return latest == null ? null : LocateExecutableInPackage(PackageInstalledPath(latest));
        }

        // ==========================================
        // 🟢 RESOLUTION METHOD 2: WindowsApps SCAN
        // ==========================================
        private static string LocateInWindowsApps() => ScanWindowsApps(WindowsAppsRoot);
        private static string WindowsAppsRoot
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");

        /// <summary>Scans <c>WindowsApps</c> under the given root folder and returns the executable of the
        /// newest package folder that holds one.</summary>
        internal static string ScanWindowsApps(string root)
        {
            if (!Directory.Exists(root)) return null;
            try
            {
                // Folders are ordered by the version parsed from the name. Folders whose version
                // cannot be parsed count as 0.0 and come last. Ties are broken by name in
                // descending order. The first folder that holds an executable wins, so a newer
                // folder without one falls back to an older one.
                return Directory.GetDirectories(root)
                    .Where(d => IsChatGptPackageFolder(Path.GetFileName(d)))
                    .OrderByDescending(d => PackageFolderVersion(Path.GetFileName(d)))
                    .ThenByDescending(d => d, StringComparer.OrdinalIgnoreCase)
                    .Select(LocateExecutableInPackage)
                    .FirstOrDefault(exe => exe != null);
            }
            catch { return null; }
        }

        private static Version PackageFolderVersion(string folder)
        {
            string[] parts = folder.Split('_');
            return parts.Length >= 2 && Version.TryParse(parts[1], out Version v) ? v : new Version(0, 0);
        }

        /// <summary>True if this full path points to the MAIN client and not to an accessory helper.</summary>
        public static bool IsMainProcessExe(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return false;
            string file;
            try { file = Path.GetFileName(exePath); } catch { return false; }
            if (!file.Equals(MainExeName, StringComparison.OrdinalIgnoreCase)) return false;
            return IsUnderChatGptPackage(exePath);
        }

        /// <summary>True if one of the parent folders is the app's package folder.</summary>
        internal static bool IsUnderChatGptPackage(string exePath)
        {
            try
            {
                string dir = Path.GetDirectoryName(exePath);
                // Unlike VersionFromPackageFolder, this walk has no depth limit and climbs to the
                // root.
                while (!string.IsNullOrEmpty(dir))
                {
                    if (IsChatGptPackageFolder(Path.GetFileName(dir))) return true;
                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch { }
            return false;
        }

        // ==========================================
        // 🟢 RESOLUTION METHOD 3: RUNNING PROCESS
        // ==========================================
        private static string LocateViaRunningProcess()
        {
            int myPid = Environment.ProcessId;
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        // Each Process is disposed, whether it is skipped, returned or throws.
                        using (p)
                        {
                            // This process is skipped, and only processes named ChatGPT are
                            // opened. Reading MainModule can throw for a process that is protected
                            // or has exited, and the inner catch then moves on to the next
                            // process.
                            if (p.Id == myPid) continue;
                            if (!p.ProcessName.Equals("ChatGPT", StringComparison.OrdinalIgnoreCase)) continue;

                            string exe = p.MainModule?.FileName;
                            // The file name and package folder are both checked, so a ChatGPT
                            // process running from outside the package is not accepted.
                            if (IsMainProcessExe(exe) && LooksLikeExe(exe))
                                return exe;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }
        public void WatchForUpdates()
        {
            WatchPackageCatalog();
            if (updatePollTimer == null)
                updatePollTimer = new Timer(OnPollTimer, null, UpdatePollInterval, UpdatePollInterval);
        }

        /// <summary>Period of the safety-net poll, which compares the installed package version with the last
        /// known one in case a package catalogue event is missed.</summary>
        private static readonly TimeSpan UpdatePollInterval = TimeSpan.FromSeconds(60);

        private readonly ConcurrentDictionary<string, byte> operationsInProgress = new ConcurrentDictionary<string, byte>();

        internal bool CatalogOpened => packageCatalog != null;

        private void WatchPackageCatalog()
        {
            // This only opens the catalogue once, so calling WatchForUpdates again does not
            // subscribe the handlers twice.
            if (packageCatalog != null) return;
            try
            {
                var catalog = PackageCatalog.OpenForCurrentUser();
                catalog.PackageInstalling += OnPackageInstalling;
                catalog.PackageUpdating  += OnPackageUpdating;
                catalog.PackageUninstalling += OnPackageUninstalling;
                // The field is set only after all three handlers are attached, so CatalogOpened is
                // true only when subscription succeeded.
                packageCatalog = catalog;
                DiagLog.Write("chatgpt : surveillance des mises à jour par le catalogue de paquets de Windows et un sondage toutes les "
                              + $"{UpdatePollInterval.TotalSeconds:0} s");
            }
            catch (Exception ex)
            {
                // The poll alone still catches updates; only report the failure.
                DiagLog.Write($"chatgpt : catalogue de paquets ÉCHEC {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message} "
                              + $"(surveillance par le seul sondage, toutes les {UpdatePollInterval.TotalSeconds:0} s)");
            }
        }

        private static string PackageFullName(Package pkg)
        {
            try { return pkg?.Id.FullName; } catch { return null; }
        }

        /// <remarks>
        /// Called from the <c>PackageCatalog</c> events. Logs the start and the end of each operation on the app's
        /// package once, and schedules a re-check when an operation completes.
        /// </remarks>
        private void HandleOperationProgress(string what, string before, string after, bool isComplete, Exception failure)
        {
            try
            {
                // The catalogue reports every package. Only events whose source or target is this
                // app's package go further.
                if (!IsChatGptPackageFolder(before) && !IsChatGptPackageFolder(after)) return;   // another application

                // The key is what plus the before and after names, so progress events of one
                // operation log "started" once, through TryAdd. Completion removes the key, so a
                // later identical operation logs again.
                string key = $"{what}|{before}|{after}";
                // Show the versions when they can be parsed, otherwise the full package names.
                string version = before != null && after != null
                    ? (VersionFromFolderName(before) ?? before) + " → " + (VersionFromFolderName(after) ?? after)
                    : VersionFromFolderName(after ?? before) ?? after ?? before;

                if (!isComplete)
                {
                    if (operationsInProgress.TryAdd(key, 0))
                        DiagLog.Write($"chatgpt : {what} du paquet {version} commencée (catalogue Windows)");
                    return;
                }
                operationsInProgress.TryRemove(key, out _);
                DiagLog.Write(failure == null
                    ? $"chatgpt : {what} du paquet {version} terminée (catalogue Windows)"
                    : $"chatgpt : {what} du paquet {version} ÉCHEC 0x{failure.HResult:X8} (catalogue Windows)");

                // The package has changed: re-check shortly rather than waiting for the next poll.
                RescheduleCheck(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                DiagLog.Write($"chatgpt : événement du catalogue illisible ({ex.GetType().Name}: {ex.Message})");
            }
        }

        private void OnPackageInstalling(PackageCatalog _, PackageInstallingEventArgs e)
            => HandleOperationProgress("installation", null, PackageFullName(e.Package), e.IsComplete, e.ErrorCode);

        private void OnPackageUpdating(PackageCatalog _, PackageUpdatingEventArgs e)
            => HandleOperationProgress("mise à jour", PackageFullName(e.SourcePackage),
                                       PackageFullName(e.TargetPackage), e.IsComplete, e.ErrorCode);

        private void OnPackageUninstalling(PackageCatalog _, PackageUninstallingEventArgs e)
            => HandleOperationProgress("retrait", PackageFullName(e.Package), null, e.IsComplete, e.ErrorCode);

        private void OnPollTimer(object state) => PollForUpdate();

        /// <remarks>
        /// Tick of the safety-net poll, on a thread-pool thread. Compares the installed package version with
        /// <see cref="AppVersion"/> and schedules a re-check when they differ.
        /// </remarks>
        private void PollForUpdate()
        {
            // Before the first Locate() AppVersion is null, and any installed version would look
            // like a change.
            if (!packageKnown) return;   // Locate() has not run yet
            // Interlocked.Exchange returns the previous flag, so only the tick that flips 0 to 1
            // proceeds; a timer tick that fires while an earlier one is still probing returns at
            // once instead of stacking probes.
            if (System.Threading.Interlocked.Exchange(ref updateCheckInProgress, 1) == 1) return;   // previous tick still running
            try
            {
                AppPackageHealth health = GetPackageHealth();
                // A failed probe, or a found package whose version could not be read, is not
                // treated as a version change. Otherwise a transient read error would compare
                // unequal to AppVersion and trigger a needless re-check.
                if (health.Status == "probe-failed" || (health.Found && health.Version == null))
                    return;   // the state is unreadable: leave it to the next check

                // A missing package maps to a null version, so an uninstall compares unequal to a
                // known AppVersion and schedules a re-check. If AppVersion is already null,
                // nothing happens.
                string version = health.Found ? health.Version : null;
                if (string.Equals(version, AppVersion, StringComparison.Ordinal))
                    return;   // same version: nothing to do

                DiagLog.Write($"chatgpt : version du paquet {AppVersion ?? "absente"} → {version ?? "absente"} (sondage)");
                RescheduleCheck(TimeSpan.Zero);
            }
            catch { }
            finally { System.Threading.Interlocked.Exchange(ref updateCheckInProgress, 0); }
        }

        /// <summary>Schedules a single run of <see cref="Locate"/>, unless one is already pending.</summary>
        private void RescheduleCheck(TimeSpan delay)
        {
            // Only the caller that flips the flag from 0 to 1 schedules a run, so a burst of
            // catalogue events and poll ticks collapses into one Locate(); the flag is cleared in
            // CheckForChange's finally block, so a later change can schedule again.
            if (System.Threading.Interlocked.Exchange(ref checkScheduled, 1) == 1) return;
            Task.Delay(delay).ContinueWith(CheckForChange);
        }

        private void CheckForChange(Task _)
        {
            try
            {
                // The previous path is read before Locate() overwrites cachedPath. PathChanged is
                // raised only when the path differs ignoring case, and it is raised with null when
                // the app is no longer found.
                string previous = cachedPath;
                string current = Locate();
                if (!string.Equals(current, previous, StringComparison.OrdinalIgnoreCase))
                    PathChanged?.Invoke(current);
            }
            finally { System.Threading.Interlocked.Exchange(ref checkScheduled, 0); }
        }

        public void Dispose()
        {
            try { updatePollTimer?.Dispose(); } catch { }
            updatePollTimer = null;
            // The catalogue handlers are detached, so the catalogue no longer holds this instance.
            try
            {
                if (packageCatalog != null)
                {
                    packageCatalog.PackageInstalling -= OnPackageInstalling;
                    packageCatalog.PackageUpdating -= OnPackageUpdating;
                    packageCatalog.PackageUninstalling -= OnPackageUninstalling;
                }
            }
            catch { }
            packageCatalog = null;
        }
    }
}

using DeskProfiles.Helpers;
using DeskProfiles.Models;
using DeskProfiles.Services;
using Microsoft.UI.Dispatching;
using System.Collections.ObjectModel;
using System.Text.Json;
using Windows.Foundation;

namespace DeskProfiles.ViewModels;

public class MainViewModel : ObservableObject
{
    // Service d'envoi d'événements d'usage. Palier non identifiant
    // (free / pro / ...), tiré de la licence.
    public readonly TelemetryService Telemetry;

    // Interrupteur par session du jalon « deuxième instance ouverte ».
    private bool _multiInstanceSeen;

    private readonly ProfileService _profiles = new();
    private readonly ChatGptLocatorService _locator = new();
    private readonly LaunchService _launcher = new();
    private readonly HotKeyService _hotKeys = new();
    private readonly ForegroundWatcherService _foreground = new();
    private readonly Dictionary<string, int> _profilePids = new();
    public readonly SettingsService Settings = new();
    public readonly LicenseService License = new();
    public HotKeyService HotKeys => _hotKeys;
    public event Action? ParallelLimitReached;
    public event Action? LimitStateChanged;
    public event Action? SwitcherRequested;
    public event Action? LicenseRevoked;
    public event Action<ProfileViewModel>? SignInTroubleDetected;
    public event Action<ProfileViewModel>? SignInTipSuggested;
    private DispatcherQueueTimer? _parallelTimer;
    private bool _parallelTimerActive;
    // Échéance de la temporisation anti-triche, pour le décompte affiché
    // dans le panneau de statut (null = aucun départ en attente).
    private DateTime? _parallelDeadline;

    public DateTime? ParallelLimitDeadline
    {
        get
        {
            // Le plus proche du départ qui interviendra le premier : la
            // temporisation en cours ou le garde-fou après fermeture brutale.
            if (_parallelDeadline is { } d && _watchdogKillAt is { } w)
                return w < d ? w : d;
            return _parallelDeadline ?? _watchdogKillAt;
        }
    }
    private DispatcherQueueTimer? _reconnectTimer;
    // Garde anti-réentrance pour le timer de reconnexion : sans elle, un
    // scan lent (WMI/CIM peut traîner plusieurs secondes) laisse s'empiler
    // des appels — un par 20 s.
    private int _reconnecting;
    private const int ResourceWarnThreshold = 4;
    private bool _resourceWarned;
    private DispatcherQueueTimer? _watchdogTimer;
    private DateTime? _watchdogKillAt;
    private DispatcherQueueTimer? _signInTimer;
    private bool _twoAccountsSeen;

    public bool AppFound => _appPath != null;

    private string _appStatusText = string.Empty;
    public string AppStatusText
    {
        get => _appStatusText;
        private set => Set(ref _appStatusText, value, nameof(AppStatusText));
    }

    private string _instanceStatusText = string.Empty;
    public string InstanceStatusText
    {
        get => _instanceStatusText;
        private set => Set(ref _instanceStatusText, value, nameof(InstanceStatusText));
    }

    public ObservableCollection<ProfileViewModel> Profiles { get; } = new();
    public ObservableCollection<OrphanInfo> OrphanInstances { get; } = new();

    private readonly Dictionary<string, DateTime> _launchedAtUtc = new();
    private readonly Dictionary<string, DateTime> _launchRequestedAtUtc = new();
    private readonly Dictionary<string, string> _lastSignInLogged = new();
    private readonly HashSet<string> _signInVerdictGiven = new();
    private readonly Dictionary<string, int> _signInFailStreak = new();
    private readonly HashSet<string> _signInTroubleOffered = new();
    private readonly HashSet<string> _signInTipShown = new();
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();

    public MainViewModel()
    {
        Settings.Load();
        License.Load();
        // The static provider lets each ProfileViewModel read the current tier without holding a
        // reference to this object.
        ProfileViewModel.IsProProvider = () => IsPro;
        OrphanInfo.DefaultAccountText = () => Loc.Get("OrphanDefaultPath");
        // TierRevoked may be raised off the UI thread, so its effects are marshalled through the
        // dispatcher.
        License.TierRevoked += () => _dispatcher.TryEnqueue(() =>
        {
            ApplyProHotKeys();   // retire les raccourcis de profil Pro refusés
            LicenseRevoked?.Invoke();   // ferme les colonnes de diagnostic Pro ouvertes
            LimitStateChanged?.Invoke();
        });
        // Revérification périodique de la clé, en arrière-plan.
        License.TryReverifyAsync();

        Loc.SetLanguage(Settings.Language);
        Loc.LanguageChanged += RefreshStatusTexts;

        Telemetry = new TelemetryService(
            () => Settings.TelemetryEnabled,
            // Super-properties : langue et palier.
            () => new Dictionary<string, string>
                { ["lang"] = Settings.Language, ["tier"] = License.Tier.ToString().ToLowerInvariant() });

        _profiles.Load();
        foreach (var p in _profiles.Profiles)
            Profiles.Add(new ProfileViewModel(p));

        _launcher.StatusChanged += OnLaunchStatusChanged;
        _launcher.CrashDetected += OnCrashDetected;
        _launcher.LaunchRetrySucceeded += OnLaunchRetrySucceeded;
        _launcher.LaunchRetryGaveUp += OnLaunchRetryGaveUp;
        _launcher.PackageUpdated += OnPackageUpdated;
        _launcher.AlreadyOpen += OnAlreadyOpen;
        _launcher.LateFailure += OnLateFailure;
        _launcher.ProbePackageHealth = ChatGptLocatorService.GetPackageHealth;
        _launcher.ResolveAppPath = RedetectAppPath;

        // Minuteur pour le compte à rebours « temporisation » de la version gratuite
        _parallelTimer = _dispatcher.CreateTimer();
        // The limit delay is 15 minutes, matching the deadline written to the watchdog file.
        _parallelTimer.Interval = TimeSpan.FromMinutes(15);
        _parallelTimer.IsRepeating = false;
        _parallelTimer.Tick += OnParallelTimerTick;

        _locator.PathChanged += OnPathChanged;
        _locator.WatchForUpdates();
        _appPath = _locator.Locate();
        DiagLog.Write(
            $"startup chatgpt='{_appPath ?? "(introuvable)"}' " +
            $"via={_locator.LocatedVia ?? "-"} version={_locator.AppVersion ?? "?"} " +
            $"aumid={_locator.Aumid ?? "-"}");
        DiagLog.Write("startup redirguard=" + RedirectionGuardProbe.DescribeForDiagnostics());
        DiagLog.Write(
            $"startup app={AppVersion} palier={License.Tier} langue={Settings.Language} " +
            $"profils={_profiles.Profiles.Count} télémétrie={Settings.TelemetryEnabled} " +
            $"chatgpt pkg={ChatGptLocatorService.GetPackageHealth()} " +
            $"hkcu={TransientUserEnvironment.DescribeForDiagnostics("CODEX_HOME", "CODEX_ELECTRON_USER_DATA_PATH")}");
        foreach (var p in _profiles.Profiles)
            DiagLog.Write(
                $"startup profil '{p.Name}'{(p.IsDefaultProfile ? " [compte déjà utilisé]" : "")} " +
                $"dir='{(p.IsDefaultProfile ? "-" : p.DataRoot)}' autoLaunch={p.AutoLaunch} " +
                $"autoRestart={p.AutoRestart}");

        // Seed : on rebranche les processus ChatGPT déjà en cours (cas typique :
        // DeskProfiles relancé alors que des fenêtres sont encore ouvertes) ;
        // ceux qui ne se rattachent à aucun profil sont listés comme orphelins.
        foreach (var (pid, chromiumDir) in _launcher.ReconnectRunningProcesses(_profiles.Profiles))
        {
            OrphanInstances.Add(new OrphanInfo
            {
                ProcessId = pid,
                ChromiumDir = chromiumDir
            });
        }

        // Reconnexion continue des processus ChatGPT en cours.
        // Le scan se fait hors UI thread (WMI/CIM peut traîner plusieurs
        // secondes) ; la garde anti-réentrance ci-dessus empêche l'empilement.
        _reconnectTimer = _dispatcher.CreateTimer();
        _reconnectTimer.Interval = TimeSpan.FromSeconds(20);
        _reconnectTimer.IsRepeating = true;
        _reconnectTimer.Tick += (_, _) =>
        {
            // Exchange returns the previous value. A tick that finds 1 means a scan is still in
            // flight, and that tick is skipped instead of queued.
            if (Interlocked.Exchange(ref _reconnecting, 1) == 1) return;
            _ = Task.Run(() =>
            {
                try { _launcher.ReconnectRunningProcesses(_profiles.Profiles); }
                finally { Interlocked.Exchange(ref _reconnecting, 0); }
            });
        };
        _reconnectTimer.Start();

        // Vigilance de la connexion : toutes les 60 s, on regarde quels profils
        // portent un compte.
        _signInTimer = _dispatcher.CreateTimer();
        _signInTimer.Interval = TimeSpan.FromSeconds(60);
        _signInTimer.IsRepeating = true;
        _signInTimer.Tick += (_, _) => RefreshSignInStates();
        _signInTimer.Start();
        // The first check runs right away, so states are known before the first 60-second tick.
        RefreshSignInStates();

        // Hotkeys en dernier (besoin des profils chargés)
        _hotKeys.HotKeyTriggered += OnHotKeyTriggered;
        // Hotkeys are applied only after profiles are loaded, since registration iterates over
        // Profiles.
        ApplyProHotKeys();

        // Watcher de premier plan : on retire la pastille "attention requise" dès
        // que l'utilisateur a refocusé l'instance concernée.
        _foreground.ForegroundChanged += OnForegroundChanged;
        _foreground.Start();

        // Premier démarrage on applique les autolaunch
        if (CurrentAppPath() != null)
        {
            foreach (var p in Profiles.Where(p => p.Profile.AutoLaunch && !p.IsRunning))
            {
                if (!Launch(p, out var failure) && failure != null)
                    NotifyLaunchFailure(p, failure);
            }
        }

        RefreshStatusTexts();
        Telemetry.OnStartup(Settings.IsFreshInstall, AppFound, _locator.LocatedVia);
    }

    public bool Launch(ProfileViewModel pvm)
    {
        return Launch(pvm, out _);
    }

    public bool Launch(ProfileViewModel pvm, out LaunchFailure? failure)
    {
        failure = null;
        var appPath = CurrentAppPath();
        if (appPath == null)
        {
            failure = new LaunchFailure { Kind = LaunchFailureKind.AppNotFound };
            // A missing app is reported here, without calling the launcher.
            DiagLog.Write($"launch FAIL app-not-found profile='{pvm.Name}'");
            return false;
        }
        // The attention badge is cleared before the launch attempt, so it goes away even if the
        // launch fails.
        pvm.NeedsAttention = false;
        if (!_launcher.Launch(pvm.Profile, appPath, out failure))
            return false;
        // The request time is stored only after the launcher accepts the launch. A refused launch
        // does not open a sign-in window for FindPendingSignIn.
        _launchRequestedAtUtc[pvm.Profile.Id] = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// Autre profil (et autre session) dont ChatGPT a été demandé il y a peu et
    /// que DeskProfiles ne sait pas encore identifier comme connecté.
    /// </summary>
    public ProfileViewModel? FindPendingSignIn(ProfileViewModel target)
    {
        // La session visée est déjà connectée : rien à signaler.
        if (ProbeSignIn(target) == SignInState.SignedIn) return null;

        var now = DateTime.UtcNow;
        foreach (var other in Profiles)
        {
            if (ReferenceEquals(other, target) || !other.IsRunning) continue;
            if (!_launchRequestedAtUtc.TryGetValue(other.Profile.Id, out var at)) continue;
            // Only launches requested within the last 10 minutes count. An older launch that is
            // still signed out is not treated as an ongoing sign-in.
            if (now - at > SignInWindow) continue;
            if (ProbeSignIn(other) == SignInState.SignedIn) continue;
            DiagLog.Write(
                $"connexion : '{target.Name}' demandé pendant la connexion possible de '{other.Name}' " +
                $"(lancé il y a {(int)(now - at).TotalSeconds} s, {ProbeProfile(other)})");
            return other;
        }
        return null;
    }

    private void WarnPendingSignIn(ProfileViewModel target)
    {
        var busy = FindPendingSignIn(target);
        if (busy == null) return;

        DiagLog.Write($"connexion : bulle « une connexion à la fois » ('{busy.Name}' puis '{target.Name}')");
        App.Current.MainWindow?.TrayIcon?.ShowBalloon(
            string.Format(Loc.Get("OneSignInTitle"), busy.Name),
            string.Format(Loc.Get("OneSignInBalloonMsg"), busy.Name, target.Name),
            warning: true);
    }

    /// <summary>
    /// Une session demande l'attention de l'utilisateur : on allume le voyant
    /// du profil dans le tableau de bord, avec une bulle et un signal audio.
    /// Tout depuis le fil de l'interface.
    /// </summary>
    public void NotifyWindowAttention(int pid)
    {
        _dispatcher.TryEnqueue(() =>
        {
            // The setting is read when the callback runs, not when the request is made.
            if (!Settings.NotifyOnAttention) return;

            var profileId = _launcher.GetProfileIdByPid(pid);
            if (profileId == null) return;

            var vm = Profiles.FirstOrDefault(p => p.Profile.Id == profileId);
            // A profile already showing the badge gets no second balloon or beep until the badge
            // is cleared.
            if (vm == null || vm.NeedsAttention) return;

            vm.NeedsAttention = true;
            var tray = App.Current.MainWindow?.TrayIcon;
            tray?.ShowBalloon(
                Loc.Get("AttentionNotifTitle"),
                string.Format(Loc.Get("AttentionNotifMsg"), vm.Name),
                false);
            tray?.Beep();
        });
    }

    /// <summary>Clé Loc du texte adapté à la cause d'un refus de lancement.</summary>
    public static string LaunchFailureMessageKey(LaunchFailureKind kind) => kind switch
    {
        LaunchFailureKind.AppNotFound => "LaunchFailNotFound",
        LaunchFailureKind.DataDirFailed => "LaunchFailDataDir",
        LaunchFailureKind.PackageUpdating => "LaunchFailUpdating",
        LaunchFailureKind.PackageNeedsRepair => "LaunchFailNeedsRepair",
        LaunchFailureKind.PackageLockedNeedsReboot => "LaunchFailLockedReboot",
        LaunchFailureKind.IsolationNotApplied => "LaunchFailIsolation",
        _ => "LaunchFailStart"
    };

    /// <summary>
    /// Lance un profil et, s'il ne part pas, affiche la bulle « ça a
    /// échoué » (par tous les points d'entrée UI).
    /// </summary>
    public bool LaunchNotifyingFailure(ProfileViewModel pvm)
    {
        // The "one sign-in at a time" warning is shown before launching. It does not block the
        // launch.
        WarnPendingSignIn(pvm);
        if (Launch(pvm, out var failure))
            return true;
        if (failure != null)
            NotifyLaunchFailure(pvm, failure);
        return false;
    }

    private void NotifyLaunchFailure(ProfileViewModel pvm, LaunchFailure failure)
    {
        // "Updating" = pas une erreur : simple report pendant la mise à jour.
        var updating = failure.Kind == LaunchFailureKind.PackageUpdating;
        App.Current.MainWindow?.TrayIcon?.ShowBalloon(
            string.Format(Loc.Get(updating ? "LaunchDeferredTitle" : "LaunchFailTitle"),
                pvm.Name),
            Loc.Get(LaunchFailureMessageKey(failure.Kind)),
            warning: !updating);
    }

    public void Kill(ProfileViewModel pvm, string reason = "bouton Arrêter")
    {
        _launcher.Kill(pvm.Profile.Id, reason);
    }

    public int ActiveCountForLog => _launcher.ActiveCount;

    public bool Focus(ProfileViewModel pvm)
    {
        DiagLog.Write($"focus demandé profile='{pvm.Name}' running={pvm.IsRunning}");
        // L'utilisateur consulte l'instance : on retire la pastille "attention",
        // il l'a vue.
        pvm.NeedsAttention = false;
        return _launcher.Focus(pvm.Profile, CurrentAppPath());
    }

    /// <summary>
    /// Met le profil au premier plan, ou avertit si c'est impossible.
    /// </summary>
    public bool FocusNotifyingFailure(ProfileViewModel pvm)
    {
        if (Focus(pvm))
            return true;

        App.Current.MainWindow?.TrayIcon?.ShowBalloon(
            string.Format(Loc.Get("FocusFailTitle"), pvm.Name),
            Loc.Get("FocusFailMsg"),
            warning: true);
        return false;
    }

    /// <summary>Assistant affiché tant que l'utilisateur n'a pas créé de second profil.</summary>
    public bool ShouldOfferOnboarding => Profiles.Count < 2 && !Settings.OnboardingDismissed;

    public void DismissOnboarding()
    {
        Settings.OnboardingDismissed = true;
        Settings.Save();
        DiagLog.Write("assistant : « Ne plus afficher » coché");
    }

    public SignInState ProbeSignIn(ProfileViewModel pvm)
    {
        // Any probe exception reads as Unknown, so callers are never interrupted by a probe
        // failure.
        try { return ProbeProfile(pvm).State; }
        catch { return SignInState.Unknown; }
    }

    /// <summary>
    /// Mise en place côte à côte de deux profils, sur l'écran de la fenêtre
    /// d'ancrage.
    /// </summary>
    public Task<int> PlaceSideBySideAsync(ProfileViewModel left, ProfileViewModel right, IntPtr anchorHwnd)
        => _launcher.PlaceSideBySideAsync(left.Profile, right.Profile, anchorHwnd);

    public ProfileViewModel AddProfile(string name, int colorIndex, int iconIndex, string? customDataDir = null)
    {
        var p = _profiles.Add(name, colorIndex, iconIndex, customDataDir);
        var vm = new ProfileViewModel(p);
        Profiles.Add(vm);
        DiagLog.Write($"profil créé '{p.Name}' dir='{p.DataRoot}' " +
            $"(dossier choisi={(customDataDir != null ? "oui" : "non")})");
        RefreshStatusTexts();
        return vm;
    }

    public void RemoveProfile(ProfileViewModel pvm)
    {
        // The default profile cannot be removed. The call returns without logging.
        if (pvm.Profile.IsDefaultProfile) return;

        DiagLog.Write($"profil supprimé '{pvm.Name}' dir='{pvm.Profile.DataRoot}' running={pvm.IsRunning} " +
                      $"(données laissées sur le disque)");
        _hotKeys.Unregister(pvm.Profile.Id);
        // Processus encore en vie : on le détache et on le rattache comme orphelin ;
        // sinon on arrête ce qui reste du profil.
        var detached = _launcher.Detach(pvm.Profile.Id);
        if (detached == null)
            _launcher.Kill(pvm.Profile.Id, "profil supprimé");
        // Only the profile entry is removed. Its data folder stays on disk, which lets it show up
        // again as an orphan.
        _profiles.Remove(pvm.Profile.Id);
        Profiles.Remove(pvm);
        pvm.Release();
        // Orphelin : le dossier reste sur le disque, l'utilisateur peut le récupérer.
        if (detached is { } d)
        {
            OrphanInstances.Add(new OrphanInfo
            {
                ProcessId = d.Pid,
                ChromiumDir = d.ChromiumDir ?? pvm.Profile.ChromiumDir
            });
        }
        RefreshStatusTexts();
    }

    public void RenameProfile(ProfileViewModel pvm, string newName)
    {
        DiagLog.Write($"profil renommé '{pvm.Name}' → '{newName}'");
        _profiles.Rename(pvm.Profile.Id, newName);
        pvm.RefreshName();
    }

    public void EditProfile(ProfileViewModel pvm, int colorIndex, int iconIndex)
    {
        _profiles.UpdateAppearance(pvm.Profile.Id, colorIndex, iconIndex);
        pvm.RefreshAppearance();
    }

    public void DeleteOrphanDataDir(string path)
    {
        try
        {
            System.IO.Directory.Delete(path, recursive: true);
            DiagLog.Write($"dossier orphelin supprimé '{path}'");
        }
        catch (Exception ex)
        {
            DiagLog.Write($"dossier orphelin NON supprimé '{path}' {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void AdoptOrphan(OrphanInfo orphan, string name)
    {
        var p = new Profile
        {
            Name = name.Trim(),
            CustomDataDir = orphan.DataRoot,
            ColorIndex = 0,
            IconIndex = 0
        };
        // The profile is added through ProfilesMutable and saved directly, so it keeps the
        // orphan's folder as CustomDataDir instead of getting a new one.
        _profiles.ProfilesMutable.Add(p);
        _profiles.Save();
        DiagLog.Write($"orphelin adopté pid={orphan.ProcessId} → profil '{p.Name}' dir='{orphan.DataRoot ?? "-"}'");

        var vm = new ProfileViewModel(p);
        Profiles.Add(vm);
        // IsRunning is set here only when adoption succeeds. Otherwise the profile is created
        // stopped and the orphan entry is still removed.
        if (_launcher.AdoptProcess(p, orphan.ProcessId))
            vm.IsRunning = true;
        OrphanInstances.Remove(orphan);
        RefreshStatusTexts();
    }

    public ProfileViewModel? DefaultProfile => Profiles.FirstOrDefault(p => p.Profile.IsDefaultProfile);

    // Réglages par profil, hotkey, AutoLaunch/AutoRestart, position de fenêtre
    public void ToggleAutoLaunch(ProfileViewModel pvm)
    {
        pvm.Profile.AutoLaunch = !pvm.Profile.AutoLaunch;
        DiagLog.Write($"réglage profil '{pvm.Name}' autoLaunch={pvm.Profile.AutoLaunch}");
        pvm.RefreshAutoFlags();
        _profiles.Save();
    }

    public void ToggleAutoRestart(ProfileViewModel pvm)
    {
        pvm.Profile.AutoRestart = !pvm.Profile.AutoRestart;
        DiagLog.Write($"réglage profil '{pvm.Name}' autoRestart={pvm.Profile.AutoRestart}");
        pvm.RefreshAutoFlags();
        _profiles.Save();
    }

    public bool SaveWindowPosition(ProfileViewModel pvm)
    {
        var ok = _launcher.SaveWindowPosition(pvm.Profile.Id, out var b64);
        DiagLog.Write("position fenêtre profile='" + pvm.Name + "' → " + (ok ? "enregistrée" : "ÉCHEC (fenêtre introuvable ?)"));
        if (ok)
        {
            pvm.Profile.WindowPlacementBase64 = b64;
            pvm.Profile.RememberWindowPosition = true;
            _profiles.Save();
        }
        return ok;
    }

    public bool SetHotKey(ProfileViewModel pvm, uint modifiers, uint vkey)
    {
        // Raccourcis de profil réservés au palier Pro.
        if (!IsPro)
        {
            DiagLog.Write($"raccourci profil '{pvm.Name}' refusé : réservé au Pro (palier {License.Tier})");
            return false;
        }
        // Désenregistre l'ancienne (si elle existait) avant de tenter la nouvelle.
        _hotKeys.Unregister(pvm.Profile.Id);
        // vkey 0 means remove: nothing is registered, and 0 is stored.
        if (vkey != 0 && !_hotKeys.Register(pvm.Profile.Id, modifiers, vkey))
        {
            DiagLog.Write($"raccourci profil '{pvm.Name}' mod=0x{modifiers:X} vk=0x{vkey:X} → CONFLIT");
            // L'ancien raccourci, toujours enregistré dans le profil, est rétabli.
            if (pvm.Profile.HotKeyVKey != 0)
                _hotKeys.Register(pvm.Profile.Id, pvm.Profile.HotKeyModifiers, pvm.Profile.HotKeyVKey);
            return false;
        }
        DiagLog.Write($"raccourci profil '{pvm.Name}' mod=0x{modifiers:X} vk=0x{vkey:X} → {(vkey == 0 ? "retiré" : "enregistré")}");
        pvm.Profile.HotKeyModifiers = modifiers;
        pvm.Profile.HotKeyVKey = vkey;
        pvm.RefreshAutoFlags();
        _profiles.Save();
        return true;
    }

    public string ExportProfiles() =>
        System.Text.Json.JsonSerializer.Serialize(_profiles.Profiles, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

    public int ImportProfiles(string json)
    {
        try
        {
            var imported = System.Text.Json.JsonSerializer.Deserialize<List<DeskProfiles.Models.Profile>>(json);
            // A JSON literal null deserializes to null and is reported like a parse error.
            if (imported == null) return -1;
            int count = 0;
            foreach (var profile in imported)
            {
                // An import whose Id already exists is skipped. A matching name only gets " (2)"
                // appended once, without checking the new name again.
                if (_profiles.Profiles.Any(p => p.Id == profile.Id)) continue;
                if (_profiles.Profiles.Any(p => p.Name == profile.Name))
                    profile.Name = profile.Name + " (2)";
                _profiles.ProfilesMutable.Add(profile);
                var vm = new ProfileViewModel(profile);
                Profiles.Add(vm);
                count++;
            }
            // Saved only when something was added. -1 marks unreadable or null JSON, and 0 means
            // everything was already present.
            if (count>0) _profiles.Save();
            DiagLog.Write($"profils importés : {count} sur {imported.Count}");
            return count;
        }
        catch (Exception ex) { DiagLog.Write("import de profils ÉCHEC " + ex.GetType().Name + ": " + ex.Message); return -1; }
    }

    public IEnumerable<string> GetExistingNames()
        => _profiles.GetExistingNames();

    public IEnumerable<string> GetOrphanDataDirs()
        => _profiles.GetOrphanDataDirs();

    /// <summary>
    /// Tous les dossiers de données non-défaut, orphelins ou non — alimente le
    /// « déjà utilisé par » du sélecteur de dossier (voir ProfileService.GetAllProfileDataDirs).
    /// </summary>
    public IEnumerable<(string Path, string ProfileName)> GetAllProfileDataDirs()
        => _profiles.GetAllProfileDataDirs();

    /// <summary>Re-détecte ChatGPT (bouton Réessayer de la carte de statut).</summary>
    public void RetryLocate()
        => RedetectAppPath();

    /// <summary>
    /// Chemin d'ouverture : le chemin retenu au démarrage est revérifié sur le
    /// disque (une mise à jour peut l'avoir invalidé depuis). Périmé, on
    /// re-détecte au lieu de laisser l'utilisateur avec « chemin introuvable ».
    /// </summary>
    private string? CurrentAppPath()
    {
        var p = _appPath;
        if (p == null) return null;
        // A path that no longer exists on disk triggers one re-detection. Null from that search
        // means the app is not found.
        if (File.Exists(p))
            return p;
        DiagLog.Write($"chatgpt path périmé ('{p}') → re-détection");
        return RedetectAppPath();
    }

    /// <summary>Re-cherche ChatGPT et publie le résultat (thread UI).</summary>
    private string? RedetectAppPath()
    {
        var p = _locator.Locate();
        DiagLog.Write(
            $"redetect chatgpt='{p ?? "(introuvable)"}' " +
            $"via={_locator.LocatedVia ?? "-"} version={_locator.AppVersion ?? "?"}");
        _appPath = p;
        // _appPath is set synchronously for the caller, while the bound properties are refreshed
        // through the dispatcher. This method can run off the UI thread, since it is also handed
        // to the launcher as ResolveAppPath.
        _dispatcher.TryEnqueue(() =>
        {
            // L'état de la carte suit en direct.
            Notify(nameof(AppFound));
            RefreshStatusTexts();
        });
        return p;
    }

    public void SetLanguage(string lang)
    {
        DiagLog.Write("réglage langue=" + lang);
        Settings.Language = lang;
        Settings.Save();
        Loc.SetLanguage(lang);
    }

    public void SetTelemetryEnabled(bool value)
    {
        DiagLog.Write($"réglage télémétrie={value}");
        Settings.TelemetryEnabled = value;
        Settings.Save();
        // Turning telemetry off also clears the events waiting to be sent.
        if (!value) Telemetry.ClearPending();
    }

    private void OnHotKeyTriggered(string profileId)
    {
        _dispatcher.TryEnqueue(() =>
        {
            DiagLog.Write("raccourci clavier déclenché : " +
                (profileId == "__sw__"
                    ? "palette"
                    : "profil '" + (Profiles.FirstOrDefault(p => p.Profile.Id == profileId)?.Name ?? profileId) + "'"));
            // Le raccourci de la palette
            if (profileId == "__sw__")
            {
                SwitcherRequested?.Invoke();
                return;
            }
            // Le hotkey ouvre/récupère l'instance du profil :
            // - pas encore lancé → on le lance ;
            // - déjà lancé       → on la met au premier plan.
            var pvm = Profiles.FirstOrDefault(p => p.Profile.Id == profileId);
            if (pvm == null) return;

            // The running state picks focus or launch, so one key both opens the session and
            // brings it back.
            if (pvm.IsRunning)
                FocusNotifyingFailure(pvm);
            else
                LaunchNotifyingFailure(pvm);
        });
    }

    // Gestion d'un crash d'une instance : on la relance automatiquement si le profil
    // est configuré avec AutoRestart, sinon on notifie simplement l'utilisateur.
    private void OnCrashDetected(string profileId)
    {
        _dispatcher.TryEnqueue(async () =>
        {
            var pvm = Profiles.FirstOrDefault(p => p.Profile.Id == profileId);
            if (pvm == null) return;

            var autoRestarted = false;
            // AutoRestart calls the launcher directly rather than Launch. The crash restart does
            // not record a sign-in request time and does not clear the attention badge.
            if (pvm.Profile.AutoRestart)
            {
                // petite pause pour laisser Windows libérer les handles
                await Task.Delay(2000);
                var appPath = CurrentAppPath();
                if (appPath != null)
                {
                    autoRestarted = _launcher.Launch(pvm.Profile, appPath, out var failure);
                    if (autoRestarted)
                    {
                        App.Current.MainWindow?.TrayIcon?.ShowBalloon(
                            Loc.Get("CrashNotifTitle"),
                            string.Format(Loc.Get("AutoRestartMsg"), pvm.Name),
                            warning: false);
                    }
                }
            }

            // If the restart fails or the app cannot be found, the plain crash balloon is shown.
            // The launch failure is not reported separately.
            if (!autoRestarted)
            {
                App.Current.MainWindow?.TrayIcon?.ShowBalloon(
                    Loc.Get("CrashNotifTitle"),
                    string.Format(Loc.Get("CrashNotifMsg"), pvm.Name),
                    warning: true);
            }
        });
    }

    private void OnPackageUpdated(string profileId, string? from, string? to)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var pvm = Profiles.FirstOrDefault(p => p.Profile.Id == profileId);
            if (pvm == null) return;

            App.Current.MainWindow?.TrayIcon?.ShowBalloon(
                Loc.Get("AppUpdatedTitle"),
                string.Format(Loc.Get("AppUpdatedMsg"), pvm.Name, from ?? "?", to ?? "?"),
                warning: false);

            // Réouverture auto de l'instance que la mise à jour vient de fermer.
            // The update reopens the session whatever its AutoRestart setting. A deferral because
            // the app is still updating shows the milder "deferred" balloon.
            if (!Launch(pvm, out var failure) && failure != null)
                NotifyLaunchFailure(pvm, failure);
        });
    }

    /// <summary>Lancement demandé mais l'instance tournait déjà : mise au premier plan ou non.</summary>
    private void OnAlreadyOpen(string profileId, bool focused)
    {
        NotifyProfileBalloon(profileId, "AlreadyOpenTitle",
            focused ? "AlreadyOpenMsg" : "AlreadyOpenHiddenMsg", warning: false);
    }

    /// <summary>Échec de lancement constaté après coup : on le signale.</summary>
    private void OnLateFailure(string profileId, LaunchFailure failure)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var pvm = Profiles.FirstOrDefault(p => p.Profile.Id == profileId);
            if (pvm != null)
                NotifyLaunchFailure(pvm, failure);
        });
    }

    private void OnLaunchRetrySucceeded(string profileId)
    {
        NotifyProfileBalloon(profileId, "RetryOkTitle", "RetryOkMsg", warning: false);
    }

    private void OnLaunchRetryGaveUp(string profileId, bool needsReboot)
    {
        NotifyProfileBalloon(profileId, "RetryFailTitle",
            needsReboot ? "RetryFailRebootMsg" : "RetryFailMsg", warning: true);
    }

    private void NotifyProfileBalloon(string profileId, string titleKey, string msgKey, bool warning)
    {
        _dispatcher.TryEnqueue(() =>
        {
            var pvm = Profiles.FirstOrDefault(p => p.Profile.Id == profileId);
            if (pvm == null) return;

            App.Current.MainWindow?.TrayIcon?.ShowBalloon(
                Loc.Get(titleKey),
                string.Format(Loc.Get(msgKey), pvm.Name),
                warning: warning);
        });
    }

    private void OnLaunchStatusChanged(string profileId, bool isRunning)
    {
        // On capture le PID dans le thread launcher (synchrone, sûr), puis on push
        // le state UI vers le DispatcherQueue — sinon WinRT peut jeter sur cross-thread.
        int pid = isRunning ? _launcher.GetProcessId(profileId) : 0;
        _dispatcher.TryEnqueue(() =>
        {
            // On mémorise le PID dès la bascule "running".
            if (isRunning && pid > 0)
            {
                _profilePids[profileId] = pid;
            }
            else if (!isRunning && _profilePids.TryGetValue(profileId, out _))
            {
                _profilePids.Remove(profileId);
            }

            var vm = Profiles.FirstOrDefault(p => p.Profile.Id == profileId);
            if (vm != null)
                vm.IsRunning = isRunning;

            // Deux instances actives : jalon envoyé une fois tant que le compte
            // ne retombe pas sous deux.
            var count = _launcher.ActiveCount;
            // The milestone fires once per rise to two or more active sessions. Dropping below two
            // re-arms it, so a later rise sends it again.
            if (count >= 2 && !_multiInstanceSeen)
            {
                _multiInstanceSeen = true;
                Telemetry.Track("second_instance_ok", null, 1);
            }
            else if (count < 2)
                _multiInstanceSeen = false;

            if (isRunning)
            {
                _launchedAtUtc[profileId] = DateTime.UtcNow;
                // A new start clears the previous verdict, so CheckSignInTrouble can judge this
                // run once its grace period passes.
                _signInVerdictGiven.Remove(profileId);
                // Profil lancé sans compte : conseil de connexion proposé une
                // fois par session.
                if (vm != null)
                {
                    var probe = ProbeProfile(vm);
                    // The default profile gets the tip only when definitely signed out, since its
                    // account lives in the shared default location. An added profile gets it for
                    // any state other than SignedIn, including Unknown. HashSet.Add keeps it to
                    // one tip per profile for the life of this view model.
                    if ((vm.Profile.IsDefaultProfile
                            ? probe.State == SignInState.SignedOut
                            : probe.State != SignInState.SignedIn)
                        && _signInTipShown.Add(profileId))
                        SignInTipSuggested?.Invoke(vm);
                }
            }
            else
                _launchedAtUtc.Remove(profileId);

            // These run in this order on every status change: sign-in states first, then texts,
            // then the session cap and the load warning, all against the count the launcher
            // reports now.
            RefreshSignInStates();
            RefreshStatusTexts();
            CheckParallelLimit();
            CheckResourceGuard();
        });
    }

    private static SignInProbe ProbeProfile(ProfileViewModel pvm)
    {
        // Le profil de base n'a pas de CODEX_HOME : la connexion à surveiller est celle par défaut.
        var codexHome = pvm.Profile.IsDefaultProfile
            ? LaunchService.GetDefaultCodexHome()
            : pvm.Profile.CodexHome;
        return SignInStateService.Probe(codexHome);
    }

    /// <summary>
    /// Relit la connexion de chaque profil et met à jour son état.
    /// </summary>
    public void RefreshSignInStates()
    {
        var probes = new List<(ProfileViewModel Pvm, SignInProbe Probe)>();
        foreach (var pvm in Profiles)
        {
            // A profile whose probe throws is left out of this pass. Its previous state and its
            // place in the connected count are not updated.
            try { probes.Add((pvm, ProbeProfile(pvm))); }
            catch { /* refresh best-effort : on garde l'état précédent */ }
        }

        int connected = 0;
        foreach (var (pvm, probe) in probes)
        {
            pvm.SignInState = probe.State;
            LogSignInTransition(pvm, probe);

            if (probe.State == SignInState.SignedIn)
            {
                connected++;
                // Compte finalement identifié : le diagnostic repart à zéro.
                _signInFailStreak.Remove(pvm.Profile.Id);
                _signInTroubleOffered.Remove(pvm.Profile.Id);
            }
            else if (probe.State == SignInState.SignedOut)
                CheckSignInTrouble(pvm);
        }

        // Jalon : deux profils connectés, un simple chiffre, jamais d'identité.
        if (!_twoAccountsSeen && connected >= 2)
        {
            _twoAccountsSeen = true;
            Telemetry.Track("second_profile_signed_in", null, 1);
            DiagLog.Write("signin: deux profils portent un compte (jalon atteint ; envoyé au plus une fois par installation)");
        }
    }

    private void LogSignInTransition(ProfileViewModel pvm, SignInProbe probe)
    {
        // State and reason together form the key, so a change of reason alone is logged even when
        // the state stays the same.
        var key = $"{probe.State}/{probe.Reason}";
        var known = _lastSignInLogged.TryGetValue(pvm.Profile.Id, out var last);
        if (known && last == key) return;

        _lastSignInLogged[pvm.Profile.Id] = key;
        // Connexion perdue : on note aussi l'état du paquet, pour relier
        // l'ennui à une mise à jour.
        var pkg = known && last!.StartsWith("SignedIn") && probe.State != SignInState.SignedIn
            ? " paquet=" + ChatGptLocatorService.GetPackageHealth() : "";
        DiagLog.Write($"signin profil '{pvm.Name}' : {(known ? last : "(début)")} → {probe} running={pvm.IsRunning}{pkg}");
    }

    /// <summary>
    /// Diagnostic du compte absent : passé le délai de grâce après un départ,
    /// un profil toujours sans compte compte un échec. Deux d'affilée, et
    /// l'événement SignInTroubleDetected est levé — une fois par profil.
    /// </summary>
    private void CheckSignInTrouble(ProfileViewModel pvm)
    {
        var id = pvm.Profile.Id;

        // ChatGPT pas (ou plus) ouvert : rien à proposer.
        if (!pvm.IsRunning) return;
        // Without a recorded launch time, for example a process reconnected at startup before any
        // running event, no verdict is given.
        if (!_launchedAtUtc.TryGetValue(id, out var launchedAt)) return;

        // Laisser le temps au démarrage avant de juger du compte.
        if (DateTime.UtcNow - launchedAt < SignInGrace) return;

        // Un seul verdict par départ.
        if (!_signInVerdictGiven.Add(id)) return;

        // The streak only grows across runs. It resets to nothing only when the profile is seen
        // signed in. Two runs in a row that are still signed out after 2 minutes raise the event.
        var streak = _signInFailStreak.TryGetValue(id, out var f) ? f + 1 : 1;
        _signInFailStreak[id] = streak;

        DiagLog.Write($"signin: profil '{pvm.Name}' lancé depuis {(int)(DateTime.UtcNow - launchedAt).TotalMinutes} min sans compte (échec {streak})");

        // Il faut deux échecs d'affilée, et l'offre n'est faite qu'une fois.
        if (streak < 2 || !_signInTroubleOffered.Add(id)) return;

        SignInTroubleDetected?.Invoke(pvm);
    }

    /// <summary>
    /// Sessions simultanées autorisées par le palier : au-delà, un compte à
    /// rebours est lancé avant d'arrêter les sessions en trop.
    /// </summary>
    private void CheckParallelLimit()
    {
        int maxSessions = License.MaxSimultaneousSessions;
        int active = _launcher.ActiveCount;

        // Being at the cap is allowed: with a cap of 2, two active sessions cancel any countdown,
        // and only a third starts one.
        if (active <= maxSessions)
        {
            // En dessous du plafond : on annule le timer s'il avait tourné.
            if (_parallelTimerActive)
                DiagLog.Write($"limite : retour sous le plafond ({active}/{maxSessions}), compte à rebours annulé");
            _parallelTimer?.Stop();
            _parallelTimerActive = false;
            // Returning under the cap also removes the watchdog file, so closing the dashboard
            // afterwards does not stop sessions that are now within the limit.
            DeleteWatchdogFile();
            if (_parallelDeadline != null)
            {
                _parallelDeadline = null;
                LimitStateChanged?.Invoke();
            }
        }
        else
        {
            // Too many sessions.
            if (!_parallelTimerActive)
            {
                _parallelTimer?.Start();
                _parallelTimerActive = true;
                // If the timer were null, this fallback keeps the displayed deadline consistent
                // with the 15-minute interval set in the constructor.
                _parallelDeadline = DateTime.UtcNow + (_parallelTimer?.Interval ?? TimeSpan.FromMinutes(15));
                DiagLog.Write($"limite : {active} sessions pour un plafond de {maxSessions} (palier {License.Tier}) → " +
                              $"arrêt des sessions en trop à {_parallelDeadline.Value.ToLocalTime():HH:mm:ss}");
                WriteWatchdogFile();
                LimitStateChanged?.Invoke();
            }
        }
    }

    private void OnParallelTimerTick(DispatcherQueueTimer sender, object args)
    {
        // The state is cleared before stopping anything, so the kill events that follow re-enter
        // CheckParallelLimit with no countdown active and can start a new one cleanly if there is
        // still excess.
        _parallelTimerActive = false;
        _parallelDeadline = null;
        LimitStateChanged?.Invoke();
        DeleteWatchdogFile();

        // leave the default profile and the first N-1 added profiles
        int keepAdded = License.MaxSimultaneousSessions - 1;
        // ToList snapshots the selection before any Kill call changes IsRunning through the status
        // events.
        var toStop = Profiles.Where(p => !p.Profile.IsDefaultProfile && p.IsRunning).Skip(keepAdded).ToList();
        DiagLog.Write($"limite : délai écoulé, {toStop.Count} session(s) arrêtée(s) " +
                      $"({string.Join(", ", toStop.Select(p => "'" + p.Name + "'"))}) : palier {License.Tier}");
        foreach (var vm in toStop)
            _launcher.Kill(vm.Profile.Id, $"limite du palier {License.Tier} (délai écoulé)");
        ParallelLimitReached?.Invoke();
    }

    // =========================================================
    // Watchdog : garde-fou de la temporisation anti-triche pendant
    // que DeskProfiles n'est pas ouvert — fermer l'application ne doit
    // pas suffire à ignorer le plafond de sessions.
    // =========================================================

    private static readonly string _watchdogPath =
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DeskProfiles", "free_watchdog.json");

    private void WriteWatchdogFile()
    {
        // The file is written only on the Free tier. EnforceWatchdogOnStartup also deletes any
        // file found under another tier, so a Pro upgrade releases held sessions.
        if (License.Tier != LicenseService.LicenseTier.Free) return;

        // Only non-default profiles are recorded, which matches the tick handler: the default
        // session is never stopped by the limit. PIDs of 0 and processes that can no longer be
        // opened are dropped, so the file holds only live, identifiable processes.
        var procs = Profiles
            .Where(p => !p.Profile.IsDefaultProfile && p.IsRunning)
            .Select(p => _launcher.GetProcessId(p.Profile.Id))
            .Where(id => id != 0)
            .Select(ToWatchdogProc)
            .Where(wp => wp != null)
            .Select(wp => wp!)
            .ToArray();

        // With nothing to record, no file is written. A stale file from an earlier countdown was
        // already deleted when the count went back under the cap.
        if (procs.Length == 0) return;

        try
        {
            // The deadline is written as now plus 15 minutes. This matches the default interval of
            // _parallelTimer, so a restart after a forced close resumes at roughly the same moment
            // the in-app countdown would have fired.
            var data = new WatchdogData { KillAt = DateTime.UtcNow.AddMinutes(15), Procs = procs };
            System.IO.File.WriteAllText(_watchdogPath, System.Text.Json.JsonSerializer.Serialize(data));
        }
        catch { /* best-effort : ne doit jamais empêcher la temporisation elle-même */ }
    }

    private static WatchdogProc? ToWatchdogProc(int pid)
    {
        try
        {
            var proc = System.Diagnostics.Process.GetProcessById(pid);
            return new WatchdogProc
            {
                Pid = pid,
                StartTicks = proc.StartTime.ToUniversalTime().Ticks
            };
        }
        catch { return null; }
    }

    private static void DeleteWatchdogFile()
    {
        try { if (System.IO.File.Exists(_watchdogPath)) System.IO.File.Delete(_watchdogPath); }
        catch { }
    }

    private static void KillWatchdogProcs(WatchdogProc[] procs)
    {
        foreach (var wp in procs)
        {
            try
            {
                var proc = System.Diagnostics.Process.GetProcessById(wp.Pid);
                // The name test comes first because it is cheap. A process that has exited makes
                // GetProcessById throw, and the catch below treats that as already closed.
                if (!proc.ProcessName.Equals("ChatGPT", StringComparison.OrdinalIgnoreCase))
                    continue;   // PID recyclé par un autre processus : on ne touche pas.
                // A process is stopped only if both its name and its exact UTC start time match
                // the saved record. A PID reused by a later process fails the start-time test even
                // when it is also named ChatGPT.
                if (proc.StartTime.ToUniversalTime().Ticks != wp.StartTicks)
                    continue;   // PID réutilisé depuis : on ne touche pas.

                DiagLog.Write($"limite : arrêt pid={wp.Pid} par le garde-fou (délai écoulé pendant que DeskProfiles était fermé)");
                proc.Kill();
            }
            catch { /* déjà fermé : rien à faire. */ }
        }
    }

    /// <summary>
    /// Appelé au démarrage : si une échéance de temporisation était en cours lors
    /// d'une fermeture brutale de DeskProfiles, on la reprend là où elle en était
    /// (ou on arrête tout de suite si elle est déjà passée) au lieu de laisser
    /// les sessions en trop survivre indéfiniment.
    /// </summary>
    public void EnforceWatchdogOnStartup()
    {
        if (!System.IO.File.Exists(_watchdogPath)) return;

        if (License.Tier != LicenseService.LicenseTier.Free)
        {
            DeleteWatchdogFile();   // Pro : on ne retient plus personne.
            return;
        }

        try
        {
            var json = System.IO.File.ReadAllText(_watchdogPath);
            var data = System.Text.Json.JsonSerializer.Deserialize<WatchdogData>(json);
            if (data == null)
            {
                DeleteWatchdogFile();
                return;
            }

            // The remaining time is measured from the saved UTC deadline. A deadline that fell
            // while the dashboard was closed gives zero or less, and the surplus sessions stop at
            // once instead of getting a new 15-minute delay.
            var remaining = data.KillAt - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                KillWatchdogProcs(data.Procs);
                DeleteWatchdogFile();
            }
            else
            {
                _watchdogTimer = _dispatcher.CreateTimer();
                _watchdogTimer.Interval = remaining;
                _watchdogTimer.IsRepeating = false;
                // The lambda captures data, so the PIDs read at startup are the ones stopped at
                // the deadline, even if those profiles were relaunched in the meantime under new
                // PIDs; the start-time check skips those.
                _watchdogTimer.Tick += (_, _) =>
                {
                    KillWatchdogProcs(data.Procs);
                    DeleteWatchdogFile();
                    _watchdogTimer = null;
                    _watchdogKillAt = null;
                    LimitStateChanged?.Invoke();
                };
                _watchdogTimer.Start();
                // Setting _watchdogKillAt feeds ParallelLimitDeadline, so the status panel
                // shows this countdown even when no in-app countdown is running.
                _watchdogKillAt = data.KillAt;
                LimitStateChanged?.Invoke();
            }
        }
        catch { DeleteWatchdogFile(); }
    }

    /// <summary>
    /// Version gratuite : arrête immédiatement les instances non-défaut encore
    /// ouvertes (complément du watchdog).
    /// </summary>
    public void KillAllNonDefaultFreeInstances()
    {
        // Only the Free tier is affected. The default session is always left running.
        if (License.Tier != LicenseService.LicenseTier.Free) return;
        foreach (var vm in Profiles.Where(p => !p.Profile.IsDefaultProfile && p.IsRunning).ToList())
            _launcher.Kill(vm.Profile.Id, "version gratuite : sessions supplémentaires fermées avec DeskProfiles");
        DeleteWatchdogFile();
    }

    /// <summary>
    /// Le palier vient de changer : raccourcis, plafond et tableau de bord
    /// sont réévalués d'un bloc.
    /// </summary>
    public void OnLicenseChanged()
    {
        // Hotkeys come before the cap check, so the new tier's shortcuts are in place before any
        // countdown starts or is cancelled.
        ApplyProHotKeys();
        CheckParallelLimit();
        LimitStateChanged?.Invoke();
    }

    /// <summary>Le raccourci de la palette est-il enregistré.</summary>
    public bool SwitcherRegistered { get; private set; }

    /// <summary>
    /// Palier Pro actif.
    /// </summary>
    public bool IsPro => License.Tier == LicenseService.LicenseTier.Pro;

    // =========================================================
    // Raccourcis (hotkeys) des profils Pro : enregistrés quand le palier
    // est Pro, retirés sinon.
    // =========================================================
    public void ApplyProHotKeys()
    {
        foreach (var pvm in Profiles)
        {
            // Registration follows the tier on every call. Stored keys are kept under Free, so
            // they come back on a Pro upgrade.
            if (IsPro && pvm.Profile.HotKeyVKey != 0)
                _hotKeys.Register(pvm.Profile.Id, pvm.Profile.HotKeyModifiers, pvm.Profile.HotKeyVKey);
            else
                _hotKeys.Unregister(pvm.Profile.Id);

            pvm.RefreshProState();
        }
        ApplySwitcherHotKey();
    }

    /// <summary>
    /// Retire tous les raccourcis (profils et palette) ; réappliqués par
    /// OnLicenseChanged.
    /// </summary>
    public void SuspendProHotKeys()
    {
        // The stored keys are kept, only the system registrations go. OnLicenseChanged or
        // ApplyProHotKeys restores them.
        foreach (var pvm in Profiles)
            _hotKeys.Unregister(pvm.Profile.Id);
        _hotKeys.Unregister("__sw__");
        SwitcherRegistered = false;
    }

    /// <summary>
    /// Qui possède déjà ce raccourci : la palette, ou le nom d'un profil.
    /// </summary>
    public string? HotKeyOwner(uint modifiers, uint vkey, string exceptId)
    {
        // A vkey of 0 means no shortcut, so it can never clash.
        if (vkey == 0) return null;
        // The palette counts as an owner only when it is enabled. exceptId "__sw__" lets the
        // palette's own editor ignore itself.
        if (exceptId != "__sw__" && Settings.SwitcherEnabled &&
            Settings.SwitcherModifiers == modifiers && Settings.SwitcherVKey == vkey)
            return Loc.Get("SwitcherTitle");
        foreach (var pvm in Profiles)
            if (pvm.Profile.Id != exceptId && pvm.Profile.HotKeyVKey == vkey &&
                pvm.Profile.HotKeyModifiers == modifiers)
                return pvm.Name;
        return null;
    }

    /// <summary>
    /// Enregistre (ou retire) le raccourci de la palette selon les réglages
    /// et le palier. Retourne vrai si le raccourci est en place.
    /// </summary>
    public bool ApplySwitcherHotKey()
    {
        // The palette shortcut is always unregistered first, so a changed key combination never
        // leaves the old one registered.
        _hotKeys.Unregister("__sw__");
        if (Settings.SwitcherEnabled && IsPro)
            SwitcherRegistered = _hotKeys.Register(
                "__sw__", Settings.SwitcherModifiers, Settings.SwitcherVKey);
        else
            SwitcherRegistered = false;
        return SwitcherRegistered;
    }

    // ---------------------------------------------------------
    // Foreground : retire la pastille "attention requise" d'un profil dès que
    // l'utilisateur le ramène au premier plan (par n'importe quel moyen).
    // ---------------------------------------------------------
    private void OnForegroundChanged(int pid)
    {
        // pid -> profileId
        var profileId = _launcher.GetProfileIdByPid(pid);
        // The PID lookup runs on the watcher's thread. Only the badge change goes through the
        // dispatcher.
        if (profileId == null) return;

        _dispatcher.TryEnqueue(() =>
        {
            var vm = Profiles.FirstOrDefault(p => p.Profile.Id == profileId);
            if (vm != null && vm.NeedsAttention)
            {
                vm.NeedsAttention = false;
            }
        });
    }

    // ---------------------------------------------------------
    // Locate path (relocate after update if needed)
    // ---------------------------------------------------------
    private string? _appPath;
    private void OnPathChanged(string? path)
    {
        DiagLog.Write(
            $"path-changed chatgpt='{path ?? "(introuvable)"}' " +
            $"via={_locator.LocatedVia ?? "-"} version={_locator.AppVersion ?? "?"}");
        _dispatcher.TryEnqueue(() =>
        {
            // The path is assigned on the UI thread, together with the property notification, so
            // AppFound and the status text change together.
            _appPath = path;
            Notify(nameof(AppFound));
            RefreshStatusTexts();
        });
    }

    private void RefreshStatusTexts()
    {
        AppStatusText = AppFound ? Loc.Get("AppDetected") : Loc.Get("AppNotFound");
        var count = _launcher.ActiveCount;
        // 0 and 1 have their own texts. Any other count is formatted into the plural text.
        InstanceStatusText = count switch
        {
            0 => Loc.Get("Active0"),
            1 => Loc.Get("Active1"),
            _ => string.Format(Loc.Get("ActiveN"), count)
        };
    }

    // Garde-fou de charge : trop d'instances ChatGPT chargent l'UC. Une bulle
    // unique quand les instances non défaut atteignent le seuil ; l'alerte est
    // réarmée quand on retombe au-dessous.
    private void CheckResourceGuard()
    {
        // Only non-default sessions count. With the threshold at 4, the balloon appears when the
        // fourth added profile is running and re-arms below that.
        var running = Profiles.Count(p => !p.Profile.IsDefaultProfile && p.IsRunning);
        if (running >= ResourceWarnThreshold)
        {
            if (_resourceWarned) return;
            _resourceWarned = true;
            App.Current.MainWindow?.TrayIcon?.ShowBalloon(
                Loc.Get("ResourceWarnTitle"),
                string.Format(Loc.Get("ResourceWarnMsg"), running),
                warning: true);
        }
        else
        {
            _resourceWarned = false;
        }
    }

    /// <summary>
    /// Retourne le dossier de données réel d'un profil.
    /// Pour le profil de base : retourne le CODEX_HOME par défaut.
    /// Pour les autres : retourne le dossier de données du profil.
    /// </summary>
    public string GetProfileDataDir(ProfileViewModel pvm)
    {
        // The default profile has no data folder of its own: its account lives in the default
        // CODEX_HOME.
        if (pvm.Profile.IsDefaultProfile)
            return LaunchService.GetDefaultCodexHome();
        return pvm.Profile.DataRoot;
    }

    /// <summary>
    /// Calcule la taille totale des fichiers dans un dossier, récursivement.
    /// </summary>
    public static long GetDirectorySizeBytes(string path)
    {
        // Files and folders that cannot be read count as 0 bytes, so the result is a lower bound,
        // never an error.
        long total = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try { total += new FileInfo(file).Length; }
                catch { /* fichier verrouillé ou inaccessible */ }
            }
        }
        catch { /* dossier supprimé ou inaccessible */ }
        return total;
    }

    /// <summary>
    /// Génère un rapport textuel de l'état actuel de DeskProfiles.
    /// </summary>
    public string BuildDiagnosticsReport()
    {
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("=== DeskProfiles : diagnostic ===");
        sb.AppendLine($"date        : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"app         : {AppVersion}");
        sb.AppendLine($"os          : {Environment.OSVersion.Version} / " +
                      $"{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
        sb.AppendLine($"tier        : {License.Tier}");
        sb.AppendLine($"chatgpt exe : {_appPath ?? "(introuvable)"}");
        sb.AppendLine($"chatgpt via : {_locator.LocatedVia ?? "-"}");
        sb.AppendLine($"chatgpt ver.: {_locator.AppVersion ?? "?"}");
        sb.AppendLine($"chatgpt aumid: {_locator.Aumid ?? "-"}");
        sb.AppendLine($"chatgpt pkg : {ChatGptLocatorService.GetPackageHealth()}");
        sb.AppendLine($"hkcu env    : {TransientUserEnvironment.DescribeForDiagnostics("CODEX_HOME", "CODEX_ELECTRON_USER_DATA_PATH")}");
        sb.AppendLine($"gpu        : {GpuPreferenceService.DescribeForDiagnostics()}");
        sb.AppendLine($"redirguard  : {RedirectionGuardProbe.DescribeForDiagnostics()}");
        sb.AppendLine($"telemetry   : {Telemetry.DescribeForDiagnostics()}");
        sb.AppendLine($"profiles    : {Profiles.Count} (dont {Profiles.Count(p => p.IsRunning)} actifs)");
        foreach (var pvm in Profiles)
        {
            bool isDefault = pvm.Profile.IsDefaultProfile;
            string dir = isDefault ? "-" : pvm.Profile.DataRoot;
            var route = _launcher.RouteOf(pvm.Profile.Id);
            sb.AppendLine(
                $"  · {(isDefault ? "[défaut] " : "")}{pvm.Name} " +
                $"running={pvm.IsRunning} " +
                $"route={(route is { } r ? LaunchService.RouteDiagLabel(r) : "-")} " +
                $"signin={ProbeProfile(pvm)} " +
                $"dir='{dir}'");
        }

        sb.AppendLine();
        var plist = Profiles.Select(p => p.Profile).ToList();
        sb.Append(DiagnosticSnapshot.Build(plist, _appPath, _locator.LocatedVia,
            _locator.AppVersion, License.Tier.ToString()));

        sb.AppendLine("=== journal ===");
        var logText = DiagLog.ReadAll();
        // An empty log is written as "(vide)" so the section is never blank.
        sb.AppendLine(string.IsNullOrWhiteSpace(logText) ? "(vide)" : logText.TrimEnd());
        sb.AppendLine();
        sb.AppendLine("=== journaux de ChatGPT (connexion + erreurs, par profil) ===");
        sb.AppendLine(DiagnosticSnapshot.AppLogs(plist).TrimEnd());

        return sb.ToString();
    }

    private static string AppVersion
    {
        get
        {
            // A missing version or a reflection failure both give "?".
            try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?"; }
            catch { return "?"; }
        }
    }

    // Délai de grâce après un départ avant de juger qu'un profil n'a pas de compte.
    private static readonly TimeSpan SignInGrace = TimeSpan.FromMinutes(2);

    // Fenêtre pendant laquelle un profil lancé récemment peut encore être en
    // cours de connexion.
    private static readonly TimeSpan SignInWindow = TimeSpan.FromMinutes(10);

    // Garde-fou quand DeskProfiles est fermé pendant la temporisation : on
    // enregistre les PID (+ date de démarrage, contre la réutilisation de PID)
    // des sessions en trop + l'échéance, arrêtées élément par élément.
    private sealed class WatchdogData
    {
        public DateTime KillAt { get; set; }
        public WatchdogProc[] Procs { get; set; } = Array.Empty<WatchdogProc>();
    }

    private sealed class WatchdogProc
    {
        public int Pid { get; set; }
        public long StartTicks { get; set; }
    }
}

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeskProfiles.Services;
using DeskProfiles.ViewModels;
using DeskProfiles.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Controls;

namespace DeskProfiles;

public partial class App : Application
{
    public static App Current => (App)Application.Current;
    public MainViewModel ViewModel => _viewModel ??= new MainViewModel();
    public MainWindow MainWindow { get; private set; } = null!;
    private MainViewModel _viewModel = null!;
    private SwitcherWindow? _switcherWindow;
    private static Mutex? _singleInstance;

    public App()
    {
        // Handlers are hooked before InitializeComponent, so failures while loading XAML are
        // logged too.
        InstallCrashLogging();
        InitializeComponent();
    }

    // Trace de la cause réelle d'un crash d'une build installée (sinon silencieux, raison inconnue).
    private void InstallCrashLogging()
    {
        try
        {
            UnhandledException += (_, e) => LogCrash("xaml", e.Exception, e.Message);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                LogCrash($"appdomain terminating={e.IsTerminating}", e.ExceptionObject as Exception,
                    e.ExceptionObject is Exception ? null : e.ExceptionObject?.ToString());
            TaskScheduler.UnobservedTaskException += (_, e) => LogCrash("task non observée", e.Exception, null);
        }
        catch { }
    }

    private static void LogCrash(string source, Exception? ex, string? message)
    {
        try
        {
            string body;
            // Formatting the exception can itself throw. In that case only the type name is kept.
            try { body = ex != null ? $"{ex.GetType().FullName} (0x{ex.HResult:X8}): {ex.Message}{Environment.NewLine}{ex}" : "(aucune exception fournie)"; }
            catch { body = ex?.GetType().FullName ?? "(exception illisible)"; }
            // The handler message is prepended only when it adds something beyond the exception's
            // own message.
            if (!string.IsNullOrEmpty(message) && ex != null && message != ex.Message) body = "[message: " + message + "] " + body;
            else if (ex == null && !string.IsNullOrEmpty(message)) body = message;
            DiagLog.Write("CRASH " + source + " : " + body);
        }
        catch { }
    }

    // ---------- Instance unique (avec ramenage de la fenêtre) ----------
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
    // Autorise ce process (et donc la fenêtre qu'il ramène au premier plan via SetForegroundWindow)
    // à passer au premier plan malgré le « foreground lock » de Windows : indispensable quand la
    // 2e instance a été lancée depuis la session UAC (su), qui en deviendrait sinon propriétaire.
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(uint dwProcessId);
    private const uint ASFW_ANY = 0xFFFFFFFF;

    // Seconde instance détectée : on signale l'instance principale via un événement nommé partagé
    // (que le mutex ci-dessous protège déjà d'une double exécution). Poignée statique = jamais libérée,
    // l'OS la ferme à la terminaison du process.
    private const string ShowRequestEventName = "Local\\DeskProfiles.ShowWindow";
    private static EventWaitHandle? _showRequest;

    private void ListenForShowRequests()
    {
        try
        {
            // AutoReset means each Set releases one wait. Several requests sent before the thread
            // waits again collapse into a single show.
            _showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, ShowRequestEventName);
            // This is a background thread, so the endless wait never keeps the process alive at
            // exit.
            new Thread(() =>
            {
                while (_showRequest.WaitOne())
                {
                    DiagLog.Write("instance unique : fenêtre ramenée à la demande d'une 2e instance");
                    MainWindow?.ShowWindow();
                }
            })
            { IsBackground = true, Name = "DeskProfiles show-request" }.Start();
        }
        catch (Exception exc) { DiagLog.Write("instance unique : écoute impossible " + exc.GetType().Name + ": " + exc.Message); }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Mode désinstallation : restaure l'environnement utilisateur puis consulte l'utilisateur.
        if (Environment.GetCommandLineArgs().Any(a => string.Equals(a, "--uninstall-feedback", StringComparison.OrdinalIgnoreCase)))
        {
            // Uninstall mode runs before the single-instance mutex is taken. It therefore works
            // even while a normal instance is running.
            TransientUserEnvironment.RecoverAtStartup();
            new UninstallFeedbackWindow().Activate();
            return;
        }

        // The mutex is held in a static field so its handle stays open for the whole process.
        // "Local\" scopes it to the current session, so another session can run its own instance.
        _singleInstance = new Mutex(true, "Local\\DeskProfiles.SingleInstance", out var isNew);
        if (!isNew)
        {
            // Autorise l'instance principale à ramener la fenêtre au premier plan malgré le
            // « foreground lock » Windows (important surtout quand la 2e instance vient du flux su/UAC),
            // puis réactive-la via un événement nommé partagé (EventWaitHandle, comme l'instance principale), avec fallback
            // SetForegroundWindow sur le HWND si l'événement n'a pas pu être ouvert.
            AllowSetForegroundWindow(ASFW_ANY);
            // AllowSetForegroundWindow must come before the signal, so the primary instance can
            // take the foreground once it wakes.
            if (EventWaitHandle.TryOpenExisting(ShowRequestEventName, out var request))
            {
                using (request) request.Set();
            }
            else
            {
                // This fallback is only reached when the event cannot be opened. It matches any
                // top-level window whose title is exactly "DeskProfiles", of any class.
                var hwnd = FindWindow(null!, "DeskProfiles");
                if (hwnd != IntPtr.Zero) SetForegroundWindow(hwnd);
            }
            // Return right after Exit, so a second instance never starts the listener, recovery or
            // windows below.
            Exit();
            return;
        }
        ListenForShowRequests();

        TransientUserEnvironment.RecoverAtStartup();
        CrashForensics.OnStartup();   // signature des builds ayant crashé + rapport de crash précédent
        MainWindow = new MainWindow();
        var uiQueue = MainWindow.DispatcherQueue;
        // The work runs on the UI thread at High priority, ahead of queued normal work. A false
        // return from TryEnqueue is ignored.
        CrashForensics.StartUiWatchdog(work => { // capture les blocages de l'UI sans crash avant la fermeture forcée
            uiQueue.TryEnqueue(DispatcherQueuePriority.High, () => work());
        });
        // Subscribe before Activate and EnforceWatchdogOnStartup, so events raised during startup
        // are not lost.
        ViewModel.SwitcherRequested += OnSwitcherRequested;
        ViewModel.SignInTroubleDetected += OnSignInTroubleDetected;
        MainWindow.Activate();
        ViewModel.EnforceWatchdogOnStartup();
        // Première exécution : s'assure que l'interface apparaît sur le bureau, puis la présente.
        if (ViewModel.ShouldOfferOnboarding)
            MainWindow.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, async () => await OnboardingFlow.OfferAtStartupAsync(ViewModel));
    }

    private void OnSwitcherRequested()
    {
        if (_switcherWindow != null)
        {
            try { _switcherWindow.Activate(); }
            catch { _switcherWindow = null; }  // ancienne fenêtre fermée : on en recrée une
        }
        // This is not an else branch: a failed Activate clears the field and falls through to
        // create a new window.
        if (_switcherWindow == null)
        {
            try
            {
                _switcherWindow = new SwitcherWindow(ViewModel);
                // Clearing on Closed makes the next request build a fresh window.
                _switcherWindow.Closed += (_, _) => _switcherWindow = null;
                _switcherWindow.Activate();
                SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(_switcherWindow));
            }
            catch { _switcherWindow = null; }
        }
    }

    private void OnSignInTroubleDetected(ProfileViewModel pvm)
    {
        bool windowVisible = false;
        // A null XamlRoot or any exception counts as not visible, so the balloon is used instead.
        try { windowVisible = MainWindow?.Content?.XamlRoot != null && MainWindow.Visible; } catch { }
        if (windowVisible)
        {
            _ = SignInReportDialog.ShowAsync(pvm, honest: true, kind: IncidentKind.SignIn);
            return;
        }

        // Écran verrouillé / interface en arrière-plan : pop-up système discret. Cliquer dessus
        // ramène l'interface avec le rapport déjà ouvert.
        MainWindow?.TrayIcon?.ShowBalloon(
            Loc.Get("SignInTroubleBalloonTitle"),
            string.Format(Loc.Get("SignInTroubleBalloonMsg"), pvm.Name),
            bringForward: true,
            onRequested: () =>
            {
                MainWindow?.ShowWindow();
                _ = SignInReportDialog.ShowAsync(pvm, honest: true, kind: IncidentKind.SignIn);
            });
    }
}

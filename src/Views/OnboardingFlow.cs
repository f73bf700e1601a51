/*
 * Runs the first-use wizard as one ContentDialog whose content is rebuilt for each step of a small
 * state machine. OfferAtStartupAsync decides whether to show it at startup, and RunAsync allows
 * only one run at a time. RunCoreAsync keeps the shared state in locals: the current step, the
 * created profile, the failure text and flags. Local functions, button handlers and one repeating
 * dispatcher timer all read and change that state. The primary button moves the wizard forward
 * while the dialog stays open, and the timer polls for the app or a sign-in. After the dialog
 * closes, the timer is stopped, the dismissal choice is saved and help may be shown.
 */
using DeskProfiles.Helpers;
using DeskProfiles.Services;
using DeskProfiles.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace DeskProfiles.Views;

/// <summary>Assistant de première utilisation : connexion du compte habituel,
/// puis création du second profil et lancement des deux côte à côte.</summary>
internal static class OnboardingFlow
{
    /// <summary>
    /// Set only while RunAsync is running, so a second call (startup offer or menu) made during a
    /// run returns at once.
    /// </summary>
    private static bool _active;
    public static bool IsActive => _active;

    /// <summary>
    /// Looks up a brush in the application resources by key, so the wizard's text uses the app's
    /// theme brushes.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Builds a wrapping text block capped at 460 pixels wide; secondary picks the dimmer theme
    /// brush for hints.
    /// </summary>
    private static TextBlock Text(string s, bool secondary = false) => new()
    {
        Text = s, TextWrapping = TextWrapping.Wrap, MaxWidth = 460,
        Foreground = Res(secondary ? "TextFillColorSecondaryBrush" : "TextFillColorPrimaryBrush"),
    };

    /// <summary>
    /// Builds a row with a spinning 20×20 ring before the text, shown on steps where the timer is
    /// polling.
    /// </summary>
    private static StackPanel Waiting(string s)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Children = { new ProgressRing { IsActive = true, Width = 20, Height = 20 } },
        };
        row.Children.Add(Text(s));
        return row;
    }

    /// <summary>Proposé au démarrage quand le modèle de vue le demande et que
    /// la fenêtre principale est visible.</summary>
    public static async Task OfferAtStartupAsync(MainViewModel vm)
    {
        // Waits 1.5 seconds, then checks the view model flag and the window's visibility as they
        // are at that point.
        await Task.Delay(1500);
        if (!vm.ShouldOfferOnboarding)
        {
            DiagLog.Write($"assistant : non proposé au démarrage (profils={vm.Profiles.Count}, " +
                          $"masqué par l'utilisateur={vm.Settings.OnboardingDismissed})");
            return;
        }
        // Sans fenêtre visible, le dialogue ne serait pas monté du tout.
        if (App.Current.MainWindow?.Visible != true)
        {
            DiagLog.Write("assistant : non proposé au démarrage (fenêtre masquée)");
            return;
        }
        await RunAsync(vm, fromMenu: false);
    }

    public static async Task RunAsync(MainViewModel vm, bool fromMenu)
    {
        // The flag is set before the first await, so a second call returns early. Exceptions are
        // logged and swallowed, and finally clears the flag even after a failure.
        if (_active) return;
        _active = true;
        try { await RunCoreAsync(vm, fromMenu); }
        catch (Exception ex) { DiagLog.Write($"assistant : erreur {ex.GetType().Name}: {ex.Message}"); }
        finally { _active = false; }
    }

    /// <summary>
    /// Steps the dialog can show. Render draws each one, the primary button and timer move between
    /// them, and the step at close picks which help is shown.
    /// </summary>
    private enum Step
    {
        NeedApp,          // ChatGPT absent : inviter à installer, attendre qu'il apparaisse
        DefaultSignIn,    // proposer d'ouvrir et de se connecter dans le profil par défaut
        Account,          // création du second profil
        ReadyToLaunch,    // profil prêt, prochaine étape : ouvrir les deux côte à côte
        LaunchFailed,     // le lancement ne se fait pas, proposer de relancer
        Waiting,          // second ChatGPT ouvert, attendre la connexion
        Done,
    }

    private static async Task RunCoreAsync(MainViewModel vm, bool fromMenu)
    {
        // def is null when no profile is the default one. The wizard then skips the sign-in step,
        // and LaunchSideBySide opens only the second profile.
        var def = vm.Profiles.FirstOrDefault(p => p.Profile.IsDefaultProfile);
        DiagLog.Write($"assistant : ouvert ({(fromMenu ? "menu ?" : "démarrage")}), profils={vm.Profiles.Count} " +
                      $"chatgpt={(vm.AppFound ? "détecté" : "absent")} compte habituel={(def == null ? "aucun profil" : vm.ProbeSignIn(def).ToString())}");

        // With the app found, ProbePending picks DefaultSignIn only when the default profile
        // probes as SignedOut. Any other state, or no default profile, goes straight to Account.
        var step = vm.AppFound ? ProbePending() : Step.NeedApp;
        // second is set only by the Account step. A LaunchFailed retry uses it to tell whether the
        // default account or the side-by-side launch failed.
        ProfileViewModel? second = null;
        string? failText = null;
        var wantsHelp = false;
        var defaultOpened = false;

        var dlg = new ContentDialog { Title = Loc.Get("ObTitle"), DefaultButton = ContentDialogButton.Primary };
        dlg.XamlRoot = App.Current.MainWindow.Content.XamlRoot;

        var dontShow = new CheckBox { Content = Loc.Get("ObDontShow"), Margin = new Thickness(0, 8, 0, 0) };
        var nameBox = new TextBox
        {
            PlaceholderText = Loc.Get("ObNamePlaceholder"),
            MaxLength = ProfileNameValidator.MaxLength,
        };
        var nameHint = Text(Loc.Get("ProfileNameHint"), secondary: true);
        nameHint.FontSize = 12;
        // Checks the trimmed text against existing names, so "  Work  " is checked as "Work". The
        // same trim is used when the profile is created.
        bool NameOk() => ProfileNameValidator.Validate(nameBox.Text.Trim(), vm.GetExistingNames())
                         == ProfileNameValidator.Result.Valid;

        // One timer is shared by all steps. Go stops it before each render, and Render restarts it
        // with its own interval only for polling steps.
        var timer = App.Current.MainWindow.DispatcherQueue.CreateTimer();
        timer.IsRepeating = true;

        nameBox.TextChanged += (_, _) =>
        {
            var r = ProfileNameValidator.Validate(nameBox.Text.Trim(), vm.GetExistingNames());
            nameHint.Text = r switch
            {
                ProfileNameValidator.Result.Valid => Loc.Get("NameOk"),
                ProfileNameValidator.Result.Empty => Loc.Get("ProfileNameHint"),
                ProfileNameValidator.Result.TooShort => Loc.Get("ErrTooShort"),
                ProfileNameValidator.Result.TooLong => Loc.Get("ErrTooLong"),
                ProfileNameValidator.Result.InvalidChars => Loc.Get("ErrInvalidChars"),
                ProfileNameValidator.Result.Reserved => Loc.Get("ErrReserved"),
                ProfileNameValidator.Result.Duplicate => Loc.Get("ErrDuplicate"),
                _ => string.Empty,
            };
            // The name box only appears in the Account step, so only there does its validity drive
            // the primary button.
            if (step == Step.Account) dlg.IsPrimaryButtonEnabled = NameOk();
        };

        // Ce qu'il reste à faire une fois ChatGPT connu : se connecter au compte
        // habituel s'il ne l'est pas, sinon créer le second profil.
        Step ProbePending() =>
            def == null || vm.ProbeSignIn(def) != SignInState.SignedOut ? Step.Account : Step.DefaultSignIn;

        // Order matters: the timer is stopped before Render, so a step that doesn't poll leaves it
        // stopped.
        void Go(Step s) { step = s; DiagLog.Write($"assistant : étape {s}"); timer.Stop(); Render(); }

        // Ouvre (ou ramène) le compte habituel pour que l'utilisateur s'y connecte.
        void OpenDefault()
        {
            // Only reached from DefaultSignIn, or from LaunchFailed when no second profile exists
            // yet. Both require def to be non-null, because ProbePending only picks DefaultSignIn
            // for a real profile.
            if (def!.IsRunning) vm.Focus(def);
            else if (!vm.Launch(def, out var launchFailure))
            {
                // Maps the failure kind to a localized message. When there is no failure detail,
                // it stays null and Render falls back to the generic text.
                failText = launchFailure is { } lf ? Loc.Get(MainViewModel.LaunchFailureMessageKey(lf.Kind)) : null;
                DiagLog.Write($"assistant : compte habituel non lancé ({launchFailure?.Kind})");
                Go(Step.LaunchFailed);
                return;
            }
            // Switches the DefaultSignIn view into waiting mode, with 3-second polling for the
            // sign-in.
            defaultOpened = true;
            // After a successful retry, goes back to DefaultSignIn. Otherwise it only redraws, so
            // the same step now shows the waiting row.
            if (step == Step.LaunchFailed) Go(Step.DefaultSignIn);
            else Render();
        }

        // Ouvre le compte habituel et le second profil côte à côte, puis attend
        // la connexion du second s'il ne l'est pas déjà.
        void LaunchSideBySide()
        {
            // A failure to launch the default account is only logged. It does not stop the second
            // profile from opening.
            if (def != null)
            {
                if (def.IsRunning) vm.Focus(def);
                else if (!vm.Launch(def, out var defFailure)) DiagLog.Write($"assistant : compte principal non lancé ({defFailure?.Kind})");
            }
            // second is always set here, because the ReadyToLaunch step follows profile creation.
            if (!second!.IsRunning && !vm.Launch(second, out var secondFailure))
            {
                failText = secondFailure is { } lf
                    ? Loc.Get(MainViewModel.LaunchFailureMessageKey(lf.Kind))
                    : null;
                DiagLog.Write($"assistant : lancement de '{second.Name}' refusé ({secondFailure?.Kind})");
                Go(Step.LaunchFailed);
                return;
            }
            if (def != null)
            {
                // The main window's handle is passed to the placement call. That call isn't
                // awaited, so the step change below doesn't wait for the windows to be arranged.
                var hwnd = WindowNative.GetWindowHandle(App.Current.MainWindow);
                vm.PlaceSideBySideAsync(def, second!, hwnd);
            }
            // If the second profile already probes as signed in, the wizard skips the polling
            // Waiting step.
            Go(vm.ProbeSignIn(second!) == SignInState.SignedIn ? Step.Done : Step.Waiting);
        }

        void Render()
        {
            // Detaches the previous panel's children so the controls reused across renders
            // (checkbox, name box, hint) can be added to the new panel. A XAML element can have
            // only one parent.
            if (dlg.Content is Panel old) old.Children.Clear();
            var box = new StackPanel { Spacing = 10, MinWidth = 440 };
            // Resets the button state on every render; each step below overrides only what it
            // needs.
            dlg.IsPrimaryButtonEnabled = true;
            dlg.SecondaryButtonText = string.Empty;
            dlg.CloseButtonText = Loc.Get("ObSkip");

            switch (step)
            {
                case Step.NeedApp:
                    box.Children.Add(Text(Loc.Get("ObAppMissing")));
                    var install = new Button { Content = Loc.Get("ObInstallApp"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
                    install.Click += (_, _) =>
                    {
                        // Ouvre la fiche du Store pour que l'utilisateur installe l'appli.
                        DiagLog.Write("assistant : ouverture de la fiche du Store");
                        HelpCenter.OpenStoreListing();
                    };
                    box.Children.Add(install);
                    box.Children.Add(Waiting(Loc.Get("ObWaitingApp")));
                    box.Children.Add(dontShow);
                    // An empty primary text hides the primary button; this step advances only
                    // through the timer.
                    dlg.PrimaryButtonText = string.Empty;
                    // Polls every 5 seconds until the app is detected.
                    timer.Interval = TimeSpan.FromSeconds(5);
                    timer.Start();
                    break;

                case Step.DefaultSignIn:
                    // Le profil par défaut reste tel quel : on demande juste à
                    // l'utilisateur de s'y connecter s'il ne l'est pas encore.
                    box.Children.Add(Text(Loc.Get("ObDefaultSignedOut")));
                    if (defaultOpened)
                    {
                        // Déjà ouvert : on montre qu'on attend la connexion.
                        box.Children.Add(Waiting(Loc.Get("ObWaitingDefault")));
                        box.Children.Add(Text(Loc.Get("ObWaitingDefaultHint"), secondary: true));
                        dlg.PrimaryButtonText = string.Empty;
                        timer.Interval = TimeSpan.FromSeconds(3);
                        timer.Start();
                    }
                    else
                    {
                        dlg.PrimaryButtonText = Loc.Get("ObOpenDefault");
                    }
                    box.Children.Add(dontShow);
                    // The trouble button closes the dialog and sets wantsHelp; help is shown after
                    // the dialog has closed.
                    dlg.SecondaryButtonText = Loc.Get("ObTrouble");
                    break;

                case Step.Account:
                    box.Children.Add(Text(Loc.Get("ObAccountIntro")));
                    box.Children.Add(nameBox);
                    box.Children.Add(nameHint);
                    box.Children.Add(dontShow);
                    dlg.PrimaryButtonText = Loc.Get("ObContinue");
                    dlg.IsPrimaryButtonEnabled = NameOk();
                    break;

                case Step.ReadyToLaunch:
                    box.Children.Add(Text(string.Format(Loc.Get("ObReadyToLaunch"), second!.Name)));
                    box.Children.Add(Text(Loc.Get("ObSignInRules"), secondary: true));
                    dlg.PrimaryButtonText = Loc.Get("ObOpenBoth");
                    // Here the close button reads as a postponement rather than a skip.
                    dlg.CloseButtonText = Loc.Get("ObLater");
                    break;

                case Step.LaunchFailed:
                    box.Children.Add(Text(failText ?? Loc.Get("ObLaunchFailed")));
                    dlg.PrimaryButtonText = Loc.Get("ObRetry");
                    dlg.SecondaryButtonText = Loc.Get("ObTrouble");
                    dlg.CloseButtonText = Loc.Get("ObLater");
                    break;

                case Step.Waiting:
                    box.Children.Add(Waiting(string.Format(Loc.Get("ObWaitingSignIn"), second!.Name)));
                    box.Children.Add(Text(string.Format(Loc.Get("ObWaitingHint"), second.Name), secondary: true));
                    dlg.PrimaryButtonText = string.Empty;
                    dlg.SecondaryButtonText = Loc.Get("ObTrouble");
                    dlg.CloseButtonText = Loc.Get("ObClose");
                    timer.Interval = TimeSpan.FromSeconds(3);
                    timer.Start();
                    break;

                case Step.Done:
                    box.Children.Add(new TextBlock
                    {
                        Text = "✓ " + Loc.Get("ObDoneTitle"), FontSize = 18, FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x22, 0xC5, 0x5E)),
                    });
                    box.Children.Add(Text(Loc.Get("ObDoneMsg")));
                    // Only Free-tier users see the extra offer line.
                    if (vm.License.Tier == DeskProfiles.Services.LicenseService.LicenseTier.Free)
                    {
                        box.Children.Add(Text(Loc.Get("ObFreeOffer"), secondary: true));
                    }
                    dlg.PrimaryButtonText = Loc.Get("ObDoneBtn");
                    // An empty close text hides the close button, so the Done button is the one
                    // way out.
                    dlg.CloseButtonText = string.Empty;
                    break;
            }

            dlg.Content = box;
        }

        // Each tick checks only the condition of the current step. When that condition is met, Go
        // stops the timer and redraws the next step.
        timer.Tick += (_, _) =>
        {
            if (step == Step.NeedApp)
            {
                // Locates the app again on each tick; once it is found, ProbePending chooses
                // between sign-in and account creation.
                vm.RetryLocate();
                if (vm.AppFound) { DiagLog.Write("assistant : ChatGPT détecté pendant l'attente"); Go(ProbePending()); }
            }
            else if (step == Step.DefaultSignIn && def != null
                     && vm.ProbeSignIn(def) == SignInState.SignedIn)
            {
                DiagLog.Write($"assistant : compte habituel '{def.Name}' connecté");
                Go(Step.Account);
            }
            else if (step == Step.Waiting && second != null
                     && vm.ProbeSignIn(second) == SignInState.SignedIn)
            {
                DiagLog.Write($"assistant : '{second.Name}' connecté");
                Go(Step.Done);
            }
        };

        dlg.PrimaryButtonClick += (_, args) =>
        {
            // Cancelling keeps the dialog open after a primary press, so the step can change in
            // place. Only the Done step lets the press close it.
            args.Cancel = true;
            switch (step)
            {
                case Step.DefaultSignIn:
                    OpenDefault();
                    break;

                case Step.Account:
                    // Checks the name again at the moment of the press, not only through the
                    // button's enabled state.
                    if (!NameOk()) return;
                    var name = nameBox.Text.Trim();
                    // Une couleur et un emoji distincts de ceux du profil par défaut.
                    var colorIndex = vm.Profiles.Count % ProfileViewModel.ColorPresets.Length;
                    var iconIndex = Math.Min(1, ProfileViewModel.IconPresets.Length - 1);
                    DiagLog.Write($"assistant : 2ᵉ profil '{name}' créé");
                    second = vm.AddProfile(name, colorIndex, iconIndex, null);
                    Go(Step.ReadyToLaunch);
                    break;

                case Step.ReadyToLaunch:
                    LaunchSideBySide();
                    break;

                case Step.LaunchFailed:
                    // Relance ce qui avait échoué : le compte habituel seul, ou les deux.
                    if (second == null) { OpenDefault(); break; }
                    LaunchSideBySide();
                    break;

                case Step.Done:
                    args.Cancel = false;
                    break;
            }
        };

        // The secondary button is not cancelled, so it closes the dialog; the flag records that
        // help was asked for.
        dlg.SecondaryButtonClick += (_, _) => wantsHelp = true;

        Render();
        await HelpCenter.ShowDialogAsync(dlg);
        // Stops polling so no tick runs after the dialog has closed.
        timer.Stop();
        // The "don't show again" choice is saved whichever way the dialog was closed.
        if (dontShow.IsChecked == true) vm.DismissOnboarding();
        DiagLog.Write($"assistant : fermé à l'étape {step}{(wantsHelp ? " → aide" : "")}");

        if (wantsHelp)
        {
            // Sign-in help is shown for the steps that wait on a sign-in, and general trouble help
            // for the others.
            if (step is Step.DefaultSignIn or Step.Waiting)
                await HelpCenter.ShowSignInHelpAsync();
            else
                await HelpCenter.ShowTroubleAsync();
        }
    }
}

/*
 * Runs a one-off feedback form after uninstall and ends the application when it closes. The
 * constructor loads settings and language before building the controls, fixes the window size, and
 * starts a two-minute one-shot timer that closes the window. Picking a reason enables Send. OnSend
 * checks the e-mail, builds the note and, if ticked, a scrubbed diagnostic text, then sends it
 * through ContactService. The _sending flag is shared between the reason handler and OnSend so
 * Send stays disabled while a send is in flight.
 */
using DeskProfiles.Services;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace DeskProfiles.Views;

/// <summary>
/// Petite fenêtre de retour affichée après la désinstallation : une raison à cocher, un
/// commentaire, un e-mail facultatif et un diagnostic léger joint par défaut.
/// Optionnelle : « Non merci », la croix ou 2 min sans réponse ferment tout.
/// </summary>
public sealed class UninstallFeedbackWindow : Window
{
    // A window with nobody at the keyboard must close on its own: closing is the «Non merci» path.
    private static readonly TimeSpan AutoClose = TimeSpan.FromMinutes(2);

    // Key sent with the note and written to the log, and the text shown for it.
    private static readonly (string Key, string TextKey)[] Reasons =
    {
        ("no-app",     "UninstReasonNoApp"),
        ("signin",     "UninstReasonSignIn"),
        ("price",      "UninstReasonPrice"),
        ("no-need",    "UninstReasonNoNeed"),
        ("other-tool", "UninstReasonOtherTool"),
        ("other",      "UninstReasonOther")
    };

    /// <summary>
    /// Loaded in the constructor before BuildContent reads ContactEmail, so the e-mail box is
    /// prefilled from saved settings.
    /// </summary>
    private readonly SettingsService _settings = new();
    private readonly RadioButtons _reasons = new();
    private readonly TextBox _comment = new();
    private readonly TextBox _email = new();
    private readonly CheckBox _attach = new();
    private readonly InfoBar _status = new();
    private readonly Button _send = new();
    private readonly Button _skip = new();
    /// <summary>
    /// True from the start of a send until it fails or the window closes; it blocks re-entry into
    /// OnSend and stops a reason change from re-enabling Send.
    /// </summary>
    private bool _sending;

    public UninstallFeedbackWindow()
    {
        // A load failure is swallowed so the window still opens. This must come before Title and
        // BuildContent so every Loc.Get uses the chosen language.
        try { _settings.Load(); Loc.SetLanguage(_settings.Language); } catch { }
        Title = Loc.Get("UninstTitle");

        Content = BuildContent();

        try
        {
            // The size is fixed at 620×760 and cannot be maximized or resized; if any step throws,
            // the window keeps its default size and behaviour.
            var hwnd = WindowNative.GetWindowHandle(this);
            var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd));
            appWindow.Resize(new Windows.Graphics.SizeInt32(620, 760));
            if (appWindow.Presenter is OverlappedPresenter p)
            {
                p.IsMaximizable = false;
                p.IsResizable = false;
            }
        }
        catch { }

        // The timer comes from the current thread's dispatcher queue, so Tick runs on the UI
        // thread where Close may be called. IsRepeating false makes it fire once.
        var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        timer.Interval = AutoClose;
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            DiagLog.Write("désinstallation : aucune réponse en 2 min, fermeture");
            Close();
        };
        timer.Start();

        // Every way of closing ends the application: timer, «Non merci», title-bar cross, or the
        // delay after a successful send.
        Closed += (_, _) => Application.Current.Exit();
    }

    private UIElement BuildContent()
    {
        var root = new StackPanel { Spacing = 12, Padding = new(24) };
        root.Children.Add(new TextBlock { Text = Loc.Get("UninstHeadline"), Style = (Style)Application.Current.Resources["TitleTextBlockStyle"], TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock
        {
            Text = Loc.Get("UninstIntro"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        });

        _reasons.Header = Loc.Get("UninstQuestion");
        foreach (var (_, textKey) in Reasons)
            _reasons.Items.Add(new RadioButton { Content = Loc.Get(textKey) });
        // -1 means no reason picked, which keeps Send disabled until the user chooses one.
        _reasons.SelectedIndex = -1;
        _reasons.SelectionChanged += (_, _) =>
        {
            var index = _reasons.SelectedIndex;
            // The buttons were added in Reasons order, so the selected index maps straight to a
            // key. For example, index 2 logs 'price'.
            if (index >= 0 && index < Reasons.Length)
                DiagLog.Write("désinstallation : raison cochée '" + Reasons[index].Key + "'");
            // A reason picked while a send is running leaves Send disabled, because _sending is
            // true.
            _send.IsEnabled = !_sending && index >= 0;
        };
        root.Children.Add(_reasons);

        _comment.Header = Loc.Get("UninstCommentLabel");
        _comment.PlaceholderText = Loc.Get("UninstCommentPlaceholder");
        _comment.AcceptsReturn = true;
        _comment.TextWrapping = TextWrapping.Wrap;
        _comment.Height = 90;
        ScrollViewer.SetVerticalScrollBarVisibility(_comment, ScrollBarVisibility.Auto);
        root.Children.Add(_comment);

        _attach.Content = Loc.Get("UninstAttachDiag");
        _attach.IsChecked = true;
        root.Children.Add(_attach);

        _email.Header = Loc.Get("UninstEmailLabel");
        _email.PlaceholderText = Loc.Get("UninstEmailPlaceholder");
        _email.Text = _settings.ContactEmail ?? string.Empty;
        root.Children.Add(_email);

        _status.IsOpen = false;
        _status.IsClosable = false;
        root.Children.Add(_status);

        _send.Content = Loc.Get("UninstSend");
        _send.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        _send.Click += OnSend;
        _send.IsEnabled = false; // wait for a reason to be picked

        _skip.Content = Loc.Get("UninstSkip");
        _skip.Click += (_, _) =>
        {
            DiagLog.Write("désinstallation : refus d'envoyer");
            Close();
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttons.Children.Add(_skip);
        buttons.Children.Add(_send);
        root.Children.Add(buttons);

        return new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // Guards against a second click before the first send finishes and against Send with no
        // reason picked.
        if (_sending || _reasons.SelectedIndex < 0) return;

        var email = (_email.Text ?? string.Empty).Trim();
        // An empty e-mail is allowed; only a non-empty one is validated. This returns before
        // _sending is set, so the user can correct the address and press Send again.
        if (email.Length > 0 && !ContactService.IsValidEmail(email))
        {
            Show(InfoBarSeverity.Error, Loc.Get("ContactEmailInvalid"));
            return;
        }

        // Both buttons are disabled until the result arrives, so neither Skip nor a second Send
        // can run mid-send.
        _sending = true;
        _send.IsEnabled = false;
        _skip.IsEnabled = false;
        Show(InfoBarSeverity.Informational, Loc.Get("ContactSending"));

        var reasonIndex = _reasons.SelectedIndex;
        // The guard at the top already rules out -1, so "unspecified" and "(non précisé)" are
        // reached only if the selection is out of range.
        var reason = reasonIndex >= 0 && reasonIndex < Reasons.Length ? Reasons[reasonIndex].Key : "unspecified";
        var reasonText = reasonIndex >= 0 && reasonIndex < Reasons.Length ? Loc.Get(Reasons[reasonIndex].TextKey) : "(non précisé)";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Désinstallation, raison : {reason} ({reasonText})");
        var comment = (_comment.Text ?? string.Empty).Trim();
        // The comment is trimmed first, so "  slow  " is sent as a blank line, "Commentaire :",
        // then "slow". A blank comment is sent as "(aucun commentaire)".
        sb.AppendLine(comment.Length > 0 ? $"\r\nCommentaire :\r\n{comment}" : "\r\n(aucun commentaire)");

        // IsChecked is a nullable bool, so == true treats an indeterminate box as unticked.
        // Diagnostics stay null unless the box is ticked.
        var draft = new ContactService.Draft
        {
            Email = email,
            Category = "uninstall",
            CategoryLabel = Loc.Get("UninstCategoryLabel"),
            Message = sb.ToString(),
            Diagnostics = _attach.IsChecked == true ? BuildLightDiagnostics() : null
        };

        var result = await ContactService.SendAsync(draft);

        if (result.Status == ContactService.SendStatus.Success)
        {
            DiagLog.Write(
                $"désinstallation : retour envoyé (raison={reason}, diag={_attach.IsChecked == true})");
            Show(InfoBarSeverity.Success, Loc.Get("UninstThanks"));
            // Waits 1.4 s so the thanks message is readable before Close, which also exits the
            // application.
            await System.Threading.Tasks.Task.Delay(1400);
            Close();
        }
        else
        {
            DiagLog.Write($"désinstallation : envoi impossible ({result.Status})");
            Show(InfoBarSeverity.Error, Loc.Get("UninstSendFailed"));
            // On failure the controls return to their pre-send state. Skip is relabelled so the
            // user can leave, or retry with Send.
            _sending = false;
            _send.IsEnabled = _reasons.SelectedIndex >= 0;
            _skip.IsEnabled = true;
            _skip.Content = Loc.Get("UninstClose");
        }
    }

    /// <summary>
    /// Reuses the single InfoBar, replacing any earlier status message.
    /// </summary>
    private void Show(InfoBarSeverity severity, string message)
    {
        _status.Severity = severity;
        _status.Message = message;
        _status.IsOpen = true;
    }

    // ----------------------------------------------------------------------------------------
    // Light diagnostics, ON by default for the uninstall note; the user can still untick it.
    // ----------------------------------------------------------------------------------------
    private static string BuildLightDiagnostics()
    {
        // Each probe below has its own try/catch. A failure adds one explanatory line and the
        // report goes on, so one broken source cannot drop the whole diagnostic.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== DeskProfiles : diagnostic (désinstallation) ===");
        sb.AppendLine($"date        : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"app         : {ContactService.AppVersion} · {ContactService.Arch} · {Loc.CurrentLang}");
        sb.AppendLine($"os          : {Environment.OSVersion.Version}");

        string? chatGptPath = null;
        string? chatGptVia = null;
        string? chatGptVersion = null;
        try
        {
            using var locator = new ChatGptLocatorService();
            // Locate returning null is reported as INTROUVABLE. The via and version fields fall
            // back to "-" and "?".
            chatGptPath = locator.Locate();
            chatGptVia = locator.LocatedVia;
            chatGptVersion = locator.AppVersion;
            sb.AppendLine($"chatgpt     : {(chatGptPath is not null ? "détecté" : "INTROUVABLE")} via={chatGptVia ?? "-"} version={chatGptVersion ?? "?"}");
        }
        catch (Exception ex) { sb.AppendLine($"chatgpt     : sonde impossible ({ex.GetType().Name})"); }

        // Stays an empty list if loading fails, so Build and AppLogs still receive a list rather
        // than null.
        var profiles = new System.Collections.Generic.List<Models.Profile>();
        try { var ps = new ProfileService(); ps.Load(); profiles = System.Linq.Enumerable.ToList(ps.Profiles); }
        catch (Exception ex) { sb.AppendLine($"profils     : illisibles ({ex.GetType().Name})"); }

        var plan = "?";
        // The plan stays "?" if the license cannot be loaded; the failure is not written to the
        // report.
        try { var license = new LicenseService(); license.Load(); plan = license.Tier.ToString(); } catch { }

        sb.AppendLine();
        try { sb.Append(DiagnosticSnapshot.Build(profiles, chatGptPath, chatGptVia, chatGptVersion, plan)); }
        catch (Exception ex) { sb.AppendLine($"(état de la machine indisponible : {ex.GetType().Name})"); }

        sb.AppendLine("=== journal ===");
        try
        {
            var log = Services.DiagLog.ReadAll();
            // An empty or whitespace-only log prints "(vide)". Otherwise trailing newlines are
            // trimmed so sections stay evenly spaced.
            sb.AppendLine(string.IsNullOrWhiteSpace(log) ? "(vide)" : log.TrimEnd());
        }
        catch { sb.AppendLine("(journal illisible)"); }

        // ChatGPT's own logs, attached under the same «diagnostic» tick.
        sb.AppendLine();
        sb.AppendLine("=== journaux de ChatGPT (connexion + erreurs, par profil) ===");
        try { sb.AppendLine(DiagnosticSnapshot.AppLogs(profiles).TrimEnd()); }
        catch (Exception ex) { sb.AppendLine($"(journaux ChatGPT illisibles : {ex.GetType().Name})"); }

        // The assembled text, including the log sections, passes through ScrubDiagnostics as a
        // whole before it reaches the draft.
        return ContactService.ScrubDiagnostics(sb.ToString());
    }
}

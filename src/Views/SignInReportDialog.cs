/*
 * Builds and sends an incident report about a profile left without an account or an app that was
 * not found, in two dialogs. The first dialog explains what happened, offers a preview of the
 * exact report text, and branches to help pages or to sending. The second dialog asks for an
 * optional reply address and sends through ContactService, staying open to show progress and the
 * outcome. Both dialogs share one lazily built, scrubbed diagnostics string through a local cache,
 * so the preview and the sent report always carry identical diagnostics.
 */
using System.Text;
using DeskProfiles.Services;
using DeskProfiles.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DeskProfiles.Views;

/// <summary>What a report is about: a profile left without an account, or ChatGPT not found.</summary>
public enum IncidentKind { SignIn, NotFound }

/// <summary>
/// The incident report: says what happened, shows exactly what would be sent, then sends it
/// (with an optional reply address) through ContactService. Follows ContactDialog's ways.
/// </summary>
internal static class SignInReportDialog
{
    /// <summary>
    /// Shortcut to the application's single MainViewModel, used for settings, profiles and the
    /// general diagnostics report.
    /// </summary>
    private static MainViewModel VM => App.Current.ViewModel;

    /// <param name="honest">True when the app's own detection raised the report (it says so in
    /// the intro and in the report), false when the user opened it.</param>
    public static async Task ShowAsync(ProfileViewModel? pvm, bool honest, IncidentKind kind)
    {
        // The sign-in wording needs a profile, so a SignIn report opened with a null profile falls
        // back to the not-found texts, category and general diagnostics.
        bool signIn = kind == IncidentKind.SignIn && pvm != null;
        DiagLog.Write($"rapport d'incident : {kind} profil='{pvm?.Name ?? "-"}' origine={(honest ? "auto" : "utilisateur")}");

        string? diagCache = null;
        // Built once on first use and then reused, so toggling the preview and sending never
        // rebuild or rescrub the diagnostics.
        string Diagnostics() => diagCache ??= ContactService.ScrubDiagnostics(signIn ? SignInDiagnostics(pvm!) : VM.BuildDiagnosticsReport());
        // Assembles a report for a given reply address; an empty address switches the message to
        // its no-reply variant and is also what the preview uses.
        ContactService.Draft BuildDraft(string email) => new()
        {
            Email = email,
            Category = signIn ? "signin" : "notfound",
            CategoryLabel = Loc.Get(signIn ? "SignInReportCategoryLabel" : "NotFoundReportCategoryLabel"),
            Message = string.Format(Loc.Get("SignInReportMessage"),
                Loc.Get(honest ? "SignInReportOriginAuto" : "SignInReportOriginManual"),
                Loc.Get(email.Length > 0 ? "SignInReportReplyWanted" : "SignInReportNoReply")),
            Diagnostics = Diagnostics(),
        };

        // ----- étape 1 : ce qui s'est passé, et ce qui partirait -----
        var body = new StackPanel { Spacing = 10, MaxWidth = 460 };
        body.Children.Add(Wrap(signIn
            ? (honest ? string.Format(Loc.Get("SignInReportIntroAuto"), pvm!.Name) : Loc.Get("SignInReportIntroManual"))
            : Loc.Get("NotFoundReportIntro")));
        body.Children.Add(Wrap(Loc.Get("SignInReportWhat"), secondary: true));
        var previewBox = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"), FontSize = 11, MaxHeight = 220, Visibility = Visibility.Collapsed
        };
        ScrollViewer.SetVerticalScrollBarVisibility(previewBox, ScrollBarVisibility.Auto);
        var seeWhat = new HyperlinkButton { Content = Loc.Get("SignInReportSeeWhat"), Padding = new Thickness(0) };
        seeWhat.Click += (_, _) =>
        {
            // The preview is rebuilt on every click, including the click that hides it, and always
            // shows the draft without an address.
            previewBox.Text = ContactService.BuildPreview(BuildDraft(string.Empty), Loc.Get);
            previewBox.Visibility = previewBox.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        };
        body.Children.Add(seeWhat);
        body.Children.Add(previewBox);

        var first = new ContentDialog
        {
            Title = Loc.Get(signIn ? "SignInReportTitle" : "NotFoundReportTitle"),
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = Loc.Get("SignInReportSend"),
            SecondaryButtonText = Loc.Get(signIn ? "SignInReportHelpMe" : "NotFoundReportHelpMe"),
            CloseButtonText = Loc.Get("SignInReportLater"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // Secondary opens the matching help page instead of sending; the Later button or any other
        // dismissal ends the flow without sending.
        var choice = await HelpCenter.ShowDialogAsync(first);
        if (choice == ContentDialogResult.Secondary)
        {
            await (signIn ? HelpCenter.ShowSignInHelpAsync() : HelpCenter.ShowNotDetectedHelpAsync());
            return;
        }
        if (choice != ContentDialogResult.Primary) return;

        // ----- étape 2 : adresse facultative, envoi, état -----
        var emailBox = new TextBox { PlaceholderText = Loc.Get("SignInReportEmailPlaceholder"), Text = VM.Settings.ContactEmail ?? string.Empty };
        var status = new InfoBar { IsOpen = false, IsClosable = false };
        var second = new ContentDialog
        {
            Title = Loc.Get("SignInReportEmailTitle"),
            Content = new StackPanel { Spacing = 10, MaxWidth = 460, Children = { Wrap(Loc.Get("SignInReportEmailAsk")), emailBox, status } },
            PrimaryButtonText = Loc.Get("SignInReportSendWithEmail"),
            SecondaryButtonText = Loc.Get("SignInReportSendWithout"),
            DefaultButton = ContentDialogButton.Primary,
        };
        // The with-address button is enabled only while the trimmed text passes
        // ContactService.IsValidEmail; it is checked once now so a stored address enables it
        // immediately.
        void RefreshPrimary() => second.IsPrimaryButtonEnabled = ContactService.IsValidEmail(emailBox.Text.Trim());
        emailBox.TextChanged += (_, _) => RefreshPrimary();
        RefreshPrimary();

        // Set only after a successful send; a later button press then just hides the dialog
        // instead of sending twice.
        bool sent = false;
        // Shared by both buttons. Setting Cancel and taking a deferral keeps the dialog open while
        // the send runs inside it.
        async void Send(ContentDialog sender, ContentDialogButtonClickEventArgs args, bool withEmail)
        {
            // Le dialogue reste ouvert : l'envoi se joue dedans, avec son état.
            args.Cancel = true;
            if (sent) { sender.Hide(); return; }
            var deferral = args.GetDeferral();
            string email = withEmail ? emailBox.Text.Trim() : string.Empty;
            // Both send buttons stay disabled during the send so a second click cannot start
            // another one.
            sender.IsPrimaryButtonEnabled = sender.IsSecondaryButtonEnabled = false;
            status.Severity = InfoBarSeverity.Informational;
            status.Title = Loc.Get("ContactSending");
            status.Message = string.Empty;
            status.IsOpen = true;
            var draft = BuildDraft(email);
            var r = await ContactService.SendAsync(draft);
            DiagLog.Write($"rapport d'incident : envoi {kind} → {r.Status}");
            if (r.Status == ContactService.SendStatus.Success)
            {
                sent = true;
                status.Severity = InfoBarSeverity.Success;
                status.Title = Loc.Get("SignInReportSentTitle");
                status.Message = Loc.Get(email.Length > 0 ? "SignInReportSentMsgEmail" : "SignInReportSentMsg");
                // Empty texts remove both send buttons after success, leaving only the OK close
                // button.
                sender.PrimaryButtonText = string.Empty;
                sender.SecondaryButtonText = string.Empty;
                sender.CloseButtonText = "OK";
            }
            else
            {
                // Rien n'est perdu : le rapport part dans le presse-papiers.
                ProfilesPage.CopyToClipboard(ContactService.BuildPreview(draft, Loc.Get));
                status.Severity = InfoBarSeverity.Error;
                status.Title = Loc.Get("SignInReportFailTitle");
                status.Message = Loc.Get("SignInReportFailMsg");
                // Without-address sending is always offered again, while the with-address button
                // comes back only if the field still holds a valid address.
                sender.IsSecondaryButtonEnabled = true;
                RefreshPrimary();
                sender.CloseButtonText = Loc.Get("SignInReportLater");
            }
            // Completed on both paths; together with Cancel it leaves the dialog open for the user
            // to read the status.
            deferral.Complete();
        }
        second.PrimaryButtonClick += (s, a) => Send(s, a, withEmail: true);
        second.SecondaryButtonClick += (s, a) => Send(s, a, withEmail: false);
        await HelpCenter.ShowDialogAsync(second);
    }

    /// <summary>Windows and app versions, each profile's state, and the sign-in lines of the
    /// profile's ChatGPT logs.</summary>
    private static string SignInDiagnostics(ProfileViewModel pvm)
    {
        // The result is passed through ContactService.ScrubDiagnostics by the caller before it is
        // previewed or sent.
        var sb = new StringBuilder();
        sb.AppendLine($"windows     : {Environment.OSVersion.Version} {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
        sb.AppendLine($"app         : {ContactService.AppVersion} · {ContactService.Arch} · {Loc.CurrentLang}");
        sb.AppendLine($"profil      : '{pvm.Name}'");
        foreach (var p in VM.Profiles)
            sb.AppendLine($"  · {(p.IsDefaultProfile ? "[défaut] " : "")}'{p.Name}' running={p.IsRunning} connexion={p.SignInState}");
        sb.AppendLine("=== journaux de ChatGPT (connexion + erreurs) ===");
        // The default profile reads its logs from the launcher's default location, while other
        // profiles use their own CodexHome folder.
        string codexHome = pvm.IsDefaultProfile ? LaunchService.GetDefaultCodexHome() : pvm.Profile.CodexHome;
        // A failed log read does not stop the report; only the exception type name is recorded in
        // its place.
        try { sb.AppendLine(SignInStateService.ExtractAuthLog(codexHome, true, 40)); }
        catch (Exception ex) { sb.AppendLine($"(lecture impossible : {ex.GetType().Name})"); }
        return sb.ToString();
    }

    /// <summary>
    /// Wrapping text block; the secondary flag switches to the theme's secondary text brush.
    /// </summary>
    private static TextBlock Wrap(string text, bool secondary = false)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        if (secondary) block.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        return block;
    }
}

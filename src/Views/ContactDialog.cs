/*
 * Builds and shows a contact form in code, with an email, a category chosen from a toggle grid, a
 * message and an optional diagnostics report, plus a live read-only preview. Local variables
 * captured by the event handlers (selected, lastStarter, diagCache, sending, sent) are the shared
 * state that ties the controls together. Pressing Send validates inline, saves the email to
 * settings and awaits ContactService.SendAsync while the dialog stays open. On success the dialog
 * hides and a confirmation dialog follows. On failure it shows the reason, copies the preview to
 * the clipboard and reveals manual copy and mail fallbacks.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using DeskProfiles.Services;

namespace DeskProfiles.Views;

/// <summary>
/// Holds no per-call state: each ShowAsync builds new controls and closures, so only
/// settings.ContactEmail carries over from one opening to the next.
/// </summary>
internal static class ContactDialog
{
    /// <summary>
    /// Dereferences MainWindow.Content, so the main window must already exist when the dialog is
    /// built.
    /// </summary>
    private static XamlRoot Root => App.Current.MainWindow!.Content.XamlRoot;
    /// <summary>
    /// The cast throws if the resource under the key is not a Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Each entry is an id, a localization key for the label and an optional key for starter text;
    /// the id is what is sent as Draft.Category. Array order fixes grid placement: index i goes to
    /// column i % 3 and row i / 3, so launch, signin and license fill row 0 and idea and other fill
    /// row 1. The null starter for "other" makes picking it clear an untouched message.
    /// </summary>
    private static readonly (string id, string label, string? starterKey)[] Categories =
    {
        ("launch",  "Cat_Launch",  "CatStarter_Launch"),
        ("signin",  "Cat_SignIn",  "CatStarter_SignIn"),
        ("license", "Cat_License", "CatStarter_License"),
        ("idea",    "Cat_Idea",    "CatStarter_Idea"),
        ("other",   "Cat_Other",   null),
    };

    /// <summary>
    /// A null or unknown category falls back to "other", presetMessage prefills the message and
    /// attachDiag sets the checkbox's initial state. The task completes after the form and any
    /// confirmation have closed.
    /// </summary>
    public static async Task ShowAsync(string? category = null, string? presetMessage = null, bool attachDiag = false)
    {
        var vm = App.Current.ViewModel;
        var settings = vm.Settings;
        Brush muted = Res("TextFillColorSecondaryBrush");
        var errBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 196, 43, 28));

        var intro = new TextBlock
        {
            Text = Loc.Get("ContactIntro"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = muted,
            FontSize = 13
        };

        // ----- email -----
        var emailBox = new TextBox
        {
            Header = Loc.Get("ContactEmailLabel"),
            Text = settings.ContactEmail ?? string.Empty,
            PlaceholderText = Loc.Get("EmailPlaceholder"),
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) } }
        };
        var emailError = new TextBlock
        {
            Text = Loc.Get("ContactEmailInvalid"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = errBrush,
            Visibility = Visibility.Collapsed
        };

        // ----- category -----
        var catLabel = new TextBlock { Text = Loc.Get("ContactCategoryLabel") };
        catLabel.Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"];

        // Example: ShowAsync("signin") preselects the signin toggle, while ShowAsync("bug") or
        // ShowAsync() preselects "other".
        string selected = (category != null && Array.Exists(Categories, c => c.id == category))
                          ? category : "other";
        // Remembers the last starter text inserted, so a later category click can swap it only
        // while the user has left it unedited.
        string? lastStarter = null;
        // Declared before the toggles because their click handlers capture it; it stays null until
        // UpdateBanner.Attach runs near the end, hence the null check in the handler.
        InfoBar? updateBar = null;

        var msgBox = new TextBox
        {
            Header = Loc.Get("ContactMessageLabel"),
            PlaceholderText = Loc.Get("ContactMessagePlaceholder"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 96,
            MaxHeight = 180,
            Text = presetMessage ?? string.Empty
        };
        ScrollViewer.SetVerticalScrollBarVisibility(msgBox, ScrollBarVisibility.Auto);

        // Grille 3 × 2 de toggles (radio style).
        var catGrid = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        for (int c = 0; c < 3; c++) catGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        catGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        catGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var toggles = new ToggleButton[Categories.Length];
        for (int i = 0; i < Categories.Length; i++)
        {
            var (id, labelKey, starterKey) = Categories[i];
            var tb = new ToggleButton
            {
                Content = new TextBlock { Text = Loc.Get(labelKey), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 12 },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Tag = id,
                IsChecked = id == selected,
                MinHeight = 36
            };
            Grid.SetColumn(tb, i % 3);
            Grid.SetRow(tb, i / 3);
            toggles[i] = tb;
            catGrid.Children.Add(tb);

            // A ToggleButton flips its own state on click, so the loop re-asserts exclusivity and
            // re-checks the clicked button even if the click had just unchecked it, giving
            // radio-button behaviour.
            tb.Click += (_, __) =>
            {
                selected = id;
                foreach (var t in toggles) t.IsChecked = ReferenceEquals(t, tb);

                // Bandeau de mise à jour masqué pour une idée.
                if (updateBar != null)
                    updateBar.Visibility = id == "idea" ? Visibility.Collapsed : Visibility.Visible;

                string cur = msgBox.Text ?? string.Empty;
                // Example: with an empty message, clicking license inserts the CatStarter_License
                // text and stores it in lastStarter. Clicking idea next, without edits, replaces
                // it with the idea starter. Once the user types anything, further clicks leave the
                // text alone. A presetMessage is never replaced unless the message is empty,
                // because lastStarter starts as null.
                if (cur.Length == 0 || (lastStarter != null && cur == lastStarter))
                {
                    lastStarter = starterKey != null ? Loc.Get(starterKey) : string.Empty;
                    msgBox.Text = lastStarter;
                    // Puts the caret after the inserted starter so typing continues from its end.
                    msgBox.SelectionStart = msgBox.Text.Length;
                }
            };
        }

        var msgError = new TextBlock
        {
            Text = Loc.Get("ContactMessageTooShort"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = errBrush,
            Visibility = Visibility.Collapsed
        };

        // ----- option diagnostic -----
        var diagCheck = new CheckBox
        {
            Content = new TextBlock { Text = Loc.Get("ContactAttachDiag"), TextWrapping = TextWrapping.Wrap },
            IsChecked = attachDiag
        };
        var previewLink = new HyperlinkButton { Content = Loc.Get("ContactPreviewBtn"), Padding = new Thickness(0) };
        var previewNote = new TextBlock
        {
            Text = Loc.Get("ContactPreviewNote"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = muted,
            Visibility = Visibility.Collapsed
        };
        var previewBox = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            MaxHeight = 200,
            Visibility = Visibility.Collapsed
        };
        ScrollViewer.SetVerticalScrollBarVisibility(previewBox, ScrollBarVisibility.Auto);

        string? diagCache = null;
        // Builds and scrubs the diagnostics report lazily on first need, then reuses it for the
        // rest of the dialog, so preview refreshes and checkbox toggles do not rebuild it each
        // time.
        string DiagReport() => diagCache ?? (diagCache = ContactService.ScrubDiagnostics(vm.BuildDiagnosticsReport()));

        // ----- aperçu -----
        string CategoryLabelText()
        {
            // Array.Find would return a default tuple on no match, but selected is only ever set
            // to an id taken from Categories, so a label is always found.
            var ct = Array.Find(Categories, c => c.id == selected);
            return Loc.Get(ct.label);
        }
        // Each call takes a fresh snapshot of the form: the email is trimmed, the message is kept
        // as typed, and Diagnostics is null when the box is unchecked.
        ContactService.Draft BuildDraft() => new()
        {
            Email = (emailBox.Text ?? string.Empty).Trim(),
            Category = selected,
            CategoryLabel = CategoryLabelText(),
            Message = msgBox.Text ?? string.Empty,
            Diagnostics = diagCheck.IsChecked == true ? DiagReport() : null
        };
        void UpdatePreview()
        {
            // Does nothing while the preview is hidden, so the text-change handlers below cost
            // little until the user opens it.
            if (previewBox.Visibility == Visibility.Visible)
                previewBox.Text = ContactService.BuildPreview(BuildDraft(), Loc.Get);
        }
        previewLink.Click += (_, __) =>
        {
            // The same click shows or hides the preview box and its note together, and switches
            // the link text between show and hide.
            bool show = previewBox.Visibility != Visibility.Visible;
            previewBox.Visibility = previewNote.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            previewLink.Content = Loc.Get(show ? "ContactPreviewHide" : "ContactPreviewBtn");
            // Runs after the box becomes visible, so opening the preview fills it immediately.
            UpdatePreview();
        };
        diagCheck.Checked += (_, __) => UpdatePreview();
        diagCheck.Unchecked += (_, __) => UpdatePreview();
        msgBox.TextChanged += (_, __) => UpdatePreview();
        emailBox.TextChanged += (_, __) => UpdatePreview();

        // ----- état d'envoi -----
        var status = new InfoBar { IsOpen = false, IsClosable = false };

        // ----- fallback (manuel) -----
        var fallback = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        fallback.Children.Add(new TextBlock { Text = Loc.Get("ContactFailFallback"), TextWrapping = TextWrapping.Wrap, FontSize = 13 });
        // Selectable so the user can copy the address by hand if both buttons fail them.
        fallback.Children.Add(new TextBlock { Text = ContactService.SupportAddress, IsTextSelectionEnabled = true, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 14 });

        var copyBtn = new Button { Content = Loc.Get("ContactCopyBtn") };
        var mailBtn = new Button { Content = Loc.Get("ContactMailtoBtn") };
        var fallbackBtns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { copyBtn, mailBtn } };
        fallback.Children.Add(fallbackBtns);

        copyBtn.Click += (_, __) =>
        {
            // Copies the full preview, including diagnostics when checked, and reports success in
            // the shared status bar.
            ProfilesPage.CopyToClipboard(ContactService.BuildPreview(BuildDraft(), Loc.Get));
            status.Severity = InfoBarSeverity.Success;
            status.Title = Loc.Get("ContactCopied");
            status.Message = string.Empty;
            status.IsOpen = true;
        };

        // « Messagerie » : copie l'aperçu puis ouvre le client mail avec un corps court.
        mailBtn.Click += (_, __) =>
        {
            var draft = BuildDraft();
            // The full report goes to the clipboard first, because the mailto link only carries a
            // short localized body.
            ProfilesPage.CopyToClipboard(ContactService.BuildPreview(draft, Loc.Get));
            // The subject uses the localized label of the current category.
            string subject = "[DeskProfiles] " + draft.CategoryLabel;
            try
            {
                // A failure to launch the mail client is only logged; the clipboard still holds
                // the report.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    ContactService.BuildMailto(subject, Loc.Get("ContactMailtoShortBody"))) { UseShellExecute = true });
            }
            catch (Exception ex) { DiagLog.Write("contact: mailto impossible : " + ex.Message); }
        };

        // ----- assemblage du dialogue -----
        var body = new StackPanel { Spacing = 10, MinWidth = 440, MaxWidth = 480 };
        // The order of these Add calls is the top-to-bottom layout of the form.
        body.Children.Add(intro);
        body.Children.Add(emailBox);
        body.Children.Add(emailError);
        body.Children.Add(catLabel);
        body.Children.Add(catGrid);
        body.Children.Add(msgBox);
        body.Children.Add(msgError);
        body.Children.Add(diagCheck);
        body.Children.Add(previewLink);
        body.Children.Add(previewNote);
        body.Children.Add(previewBox);
        body.Children.Add(status);
        body.Children.Add(fallback);
        updateBar = UpdateBanner.Attach(body, 0, "contact " + selected);
        // Mirrors the click handler's rule for the initial category, since Attach runs after the
        // toggles were created.
        if (selected == "idea") updateBar.Visibility = Visibility.Collapsed;

        var dialog = new ContentDialog
        {
            Title = Loc.Get("ContactTitle"),
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = Loc.Get("ContactSend"),
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Root
        };

        // ----- boucle d'envoi -----
        bool sending = false;
        bool sent = false;
        string sentTo = string.Empty;

        // Every press sets args.Cancel, so only dialog.Hide after a successful send closes the
        // dialog through this path. The sending flag ignores presses made while a send is still
        // awaited.
        dialog.PrimaryButtonClick += async (s, args) =>
        {
            args.Cancel = true; // on garde le dialogue ouvert pour afficher le résultat / la validation
            if (sending) return;

            // Validation en ligne.
            string email = (emailBox.Text ?? string.Empty).Trim();
            bool valid = true;
            // Both checks always run, so both error lines can appear at once.
            if (!ContactService.IsValidEmail(email))
            {
                emailError.Visibility = Visibility.Visible;
                valid = false;
            }
            else emailError.Visibility = Visibility.Collapsed;

            // The message must be at least 3 characters after trimming, e.g. "  ab " trims to "ab"
            // (length 2) and is rejected.
            if ((msgBox.Text ?? string.Empty).Trim().Length < 3)
            {
                msgError.Visibility = Visibility.Visible;
                valid = false;
            }
            else msgError.Visibility = Visibility.Collapsed;
            if (!valid) return;

            // confort : repropose l'email au prochain contact
            settings.ContactEmail = email;
            // Saved after validation but before sending, so the email is kept even if the send
            // fails.
            settings.Save();

            sending = true;
            // Disables the button and hides any earlier fallback before awaiting, so a retry
            // starts from a clean state.
            dialog.IsPrimaryButtonEnabled = false;
            dialog.PrimaryButtonText = Loc.Get("ContactSending");
            fallback.Visibility = Visibility.Collapsed;
            status.Severity = InfoBarSeverity.Informational;
            status.Title = Loc.Get("ContactSending");
            status.Message = string.Empty;
            status.IsOpen = true;

            var draft = BuildDraft();
            // The draft is built after validation; the handler resumes after the await on the UI
            // context, so the control updates below stay on the UI thread.
            var r = await ContactService.SendAsync(draft);
            sending = false;

            if (r.Status == ContactService.SendStatus.Success)
            {
                // sent and sentTo are set before Hide so the code after ShowDialogAsync sees them.
                sent = true;
                sentTo = email;
                dialog.Hide();
                return;
            }

            // On any failure the button comes back as Retry; Rejected and ServerError insert
            // r.Detail into their message, or "?" when it is null.
            dialog.IsPrimaryButtonEnabled = true;
            dialog.PrimaryButtonText = Loc.Get("ContactRetry");
            status.Severity = InfoBarSeverity.Error;
            status.Title = Loc.Get("ContactFailTitle");
            status.Message = r.Status switch
            {
                ContactService.SendStatus.Timeout => Loc.Get("ContactFailTimeout"),
                ContactService.SendStatus.Unavailable => Loc.Get("ContactFailUnavailable"),
                ContactService.SendStatus.Rejected => string.Format(Loc.Get("ContactFailRejected"), r.Detail ?? "?"),
                ContactService.SendStatus.ServerError => string.Format(Loc.Get("ContactFailServer"), r.Detail ?? "?"),
                _ => Loc.Get("ContactFailNetwork")
            };
            status.IsOpen = true;
            ProfilesPage.CopyToClipboard(ContactService.BuildPreview(draft, Loc.Get)); // filet « rien n'est perdu »
            // Reveals the manual address and the copy and mail buttons only after a failed
            // attempt.
            fallback.Visibility = Visibility.Visible;
        };

        // Once this returns, sent tells whether the dialog closed through a successful send or
        // through Cancel.
        await HelpCenter.ShowDialogAsync(dialog);

        // ----- confirmation : seulement après un envoi réussi -----
        if (sent)
        {
            // Shows the trimmed email the message was sent from.
            var conf = new ContentDialog
            {
                Title = Loc.Get("ContactSentTitle"),
                Content = new TextBlock
                {
                    Text = string.Format(Loc.Get("ContactSentMsg"), sentTo),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420
                },
                CloseButtonText = "OK"
            };
            await HelpCenter.ShowDialogAsync(conf);
        }
    }
}

/*
 * Settings page code-behind. Each time the page is navigated to, it fills its controls from the
 * view model's settings and license. After that, control events become settings writes, license
 * calls and external launches. A shared _initializing flag mutes the Toggled handlers while code
 * sets toggle states, so only user changes reach the settings. Localized text is reapplied on
 * every language change while the page is the navigation target. License state decides which
 * panels, badges and buttons are visible, and the switcher toggle and hotkey editor stay locked
 * unless the view model reports Pro.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DeskProfiles.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace DeskProfiles.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Assigned only in OnNavigatedTo from the navigation parameter, which must be a MainViewModel
    /// or the cast throws; every handler below reads it.
    /// </summary>
    private DeskProfiles.ViewModels.MainViewModel ViewModel { get; set; } = null!;

    // Cibles préférence GPU : calculées au chargement depuis le chemin
    // localisé, réutilisées telles quelles pour appliquer/lire (pas de re-localisation
    // au clic) ; vides → carte GPU masquée.
    private IReadOnlyList<string> _gpuTargets = Array.Empty<string>();

    /// <summary>
    /// True while code, not the user, sets toggle states; each Toggled handler returns early when
    /// it is set, because assigning IsOn raises Toggled too.
    /// </summary>
    private bool _initializing;

    public SettingsPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // The flag is raised before any IsOn assignment below, so restoring saved values does not
        // write them back or apply them again.
        ViewModel = (DeskProfiles.ViewModels.MainViewModel)e.Parameter;
        _initializing = true;
        // Removing before adding keeps exactly one subscription when the page is navigated to
        // repeatedly.
        Loc.LanguageChanged -= ApplyLocalization;
        Loc.LanguageChanged += ApplyLocalization;

        // The text shown here is reused as the path for the GPU targets below, so both always come
        // from the same located value.
        PathValue.Text = App.Current.ViewModel.AppFound ? GetAppPath() : Loc.Get("AppNotFound");
        StartupToggle.IsOn = ViewModel.Settings.StartWithWindows;
        NotifyAttentionToggle.IsOn = ViewModel.Settings.NotifyOnAttention;
        TelemetryToggle.IsOn = ViewModel.Settings.TelemetryEnabled;
        // A stored SwitcherEnabled still shows as off when the license is not Pro.
        SwitcherToggle.IsOn = ViewModel.Settings.SwitcherEnabled && ViewModel.IsPro;
        // When the app is not found, null is passed, and an empty target list hides the GPU card
        // on the next line.
        _gpuTargets = GpuPreferenceService.GetTargets(
            App.Current.ViewModel.AppFound ? PathValue.Text : null);
        GpuCard.Visibility = GpuPreferenceService.IsRelevant() && _gpuTargets.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The toggle reflects what is already applied for the captured targets rather than a saved
        // setting.
        GpuToggle.IsOn = GpuPreferenceService.IsApplied(_gpuTargets);
        _initializing = false;
        // Text and the license panel are filled now; ApplyLocalization queues its work, so
        // RefreshLicensePanel runs once directly and again from the queued update.
        ApplyLocalization();
        RefreshLicensePanel();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Without unsubscribing, language changes would keep updating this page after it is left.
        Loc.LanguageChanged -= ApplyLocalization;
    }

    private static string GetAppPath()
    {
        // The locator is disposed when the method returns; a null result falls back to the same
        // not-found text used by OnNavigatedTo.
        using var locator = new DeskProfiles.Services.ChatGptLocatorService();
        return locator.Locate() ?? Loc.Get("AppNotFound");
    }

    private void ApplyLocalization()
    {
        // All updates are queued on the page's dispatcher, so they run on the UI thread whichever
        // thread raised LanguageChanged, and they apply after the current call returns.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Section Licence
            LicenseTitleLabel.Text              = Loc.Get("LicenseSectionTitle");
            LicenseKeyLabel.Text                = Loc.Get("LicenseKeyLabel");
            LicenseKeyBox.PlaceholderText       = Loc.Get("LicenseKeyPlaceholder");
            ActivateBtnText.Text                = Loc.Get("LicenseActivate");
            BuyStandardBtnText.Text             = Loc.Get("BuyStandard");
            BuyProBtnText.Text                  = Loc.Get("BuyPro");
            UpgradeProBtnText.Text              = Loc.Get("UpgradeToPro");
            ToolTipService.SetToolTip(UpgradeProBtn, Loc.Get("UpgradeFromStandardHint"));
            DeactivateBtnText.Text              = Loc.Get("LicenseDeactivate");
            // Rebuilt here because its status and badge text are localized strings too.
            RefreshLicensePanel();

            PathLabel.Text                      = Loc.Get("AppPathLabel");
            PathStatus.Text                     = Loc.Get("AppPathAuto");
            StartupLabel.Text                   = Loc.Get("StartWithWindows");
            StartupDesc.Text                    = Loc.Get("StartWithWindowsDesc");
            // Export and import share one card, so the label and description join both strings.
            TransferLabel.Text                  = Loc.Get("ExportProfiles") + " / " + Loc.Get("ImportProfiles");
            TransferDesc.Text                   = Loc.Get("ExportProfilesDesc") + " · " + Loc.Get("ImportProfilesDesc");
            ExportBtnText.Text                  = Loc.Get("ExportProfiles");
            ImportBtnText.Text                  = Loc.Get("ImportProfiles");
            SwitcherLabel.Text                  = Loc.Get("SwitcherSection");
            SwitcherDesc.Text                   = Loc.Get("SwitcherSectionDesc");
            // The hotkey is formatted from the stored modifiers and key, not from a localized
            // string, but it is refreshed along with everything else.
            SwitcherHotkeyText.Text             = HotKeyService.FormatHotKey(ViewModel.Settings.SwitcherModifiers, ViewModel.Settings.SwitcherVKey);
            SwitcherProBadgeText.Text           = Loc.Get("ProLabel");
            NotifyAttentionLabel.Text           = Loc.Get("NotifyAttentionLabel");
            NotifyAttentionDesc.Text            = Loc.Get("NotifyAttentionDesc");
            TelemetryLabel.Text                 = Loc.Get("TelemetryLabel");
            TelemetryDesc.Text                  = Loc.Get("TelemetryDesc");
            LegalNote.Text                      = Loc.Get("LegalNotAffiliated");
            GpuLabel.Text                       = Loc.Get("GpuPreferenceLabel");
            GpuDesc.Text                        = Loc.Get("GpuPreferenceDesc");
            GpuRestartHint.Message              = Loc.Get("GpuPreferenceRestart");
            DiagLabel.Text                      = Loc.Get("DiagSection");
            DiagDesc.Text                       = Loc.Get("DiagSectionDesc");
            CopyDiagBtnText.Text                = Loc.Get("CopyDiagnostics");
            OpenDiagBtnText.Text                = Loc.Get("OpenDiagFolder");
            ContactBtnText.Text                 = Loc.Get("HelpMenuContact");
        });
    }

    private void CopyDiagBtn_Click(object sender, RoutedEventArgs e)
    {
        // The report is built from the view model and copied through ProfilesPage's helper; the
        // shared feedback InfoBar then confirms it with no message body.
        ProfilesPage.CopyToClipboard(ViewModel.BuildDiagnosticsReport());
        ImportFeedback.Severity = InfoBarSeverity.Success;
        ImportFeedback.Title    = Loc.Get("DiagCopied");
        ImportFeedback.Message  = string.Empty;
        ImportFeedback.IsOpen   = true;
    }

    private void ContactBtn_Click(object sender, RoutedEventArgs e)
    {
        // Started without awaiting, so the click handler returns at once.
        _ = ContactDialog.ShowAsync(null, null, false);
    }

    // Sélectionne le journal dans l'explorateur, ou ouvre son dossier
    private void OpenDiagBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the log file exists, Explorer opens with it selected; otherwise its folder is
            // opened through the shell. Any launch failure is caught and ignored, so the click
            // simply does nothing.
            if (File.Exists(DiagLog.FilePath))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{DiagLog.FilePath}\""));
            else
                Process.Start(new ProcessStartInfo(Path.GetDirectoryName(DiagLog.FilePath)!)
                { UseShellExecute = true });
        }
        catch { }
    }

    // ── Licence ───────────────────────────────────────────────────────────────

    private void RefreshLicensePanel()
    {
        // Anything other than Standard or Pro, including Free, maps to the free status text.
        var tier = ViewModel.License.Tier;
        bool isLicensed   = tier != LicenseService.LicenseTier.Free;
        LicenseStatusLabel.Text     = Loc.Get(tier switch
        {
            LicenseService.LicenseTier.Standard => "LicenseStatusStandard",
            LicenseService.LicenseTier.Pro      => "LicenseStatusPro",
            _                                   => "LicenseStatusFree"
        });

        // Badge de licence coloré (Standard / Pro)
        ProBadge.Visibility = isLicensed ? Visibility.Visible : Visibility.Collapsed;
        // Badge colour and text are set only for paid tiers; for Free the badge is just collapsed.
        if (isLicensed)
        {
            ProBadge.Background = tier == LicenseService.LicenseTier.Pro
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 29, 158, 117))   // teal
                : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 180, 110, 10)); // amber
            ProBadgeText.Text = Loc.Get(tier == LicenseService.LicenseTier.Pro
                ? "LicenseProBadge" : "LicenseStandardBadge");
        }

        // Afficher soit la carte d'activation soit la carte de statut
        LicenseInputPanel.Visibility  = isLicensed ? Visibility.Collapsed : Visibility.Visible;
        // The activation input and the active-license card are mutually exclusive: exactly one is
        // visible.
        LicenseActivePanel.Visibility = isLicensed ? Visibility.Visible   : Visibility.Collapsed;

        // Afficher "Passer à Pro" uniquement pour les licences Standard
        UpgradeProBtn.Visibility = tier == LicenseService.LicenseTier.Standard
            ? Visibility.Visible : Visibility.Collapsed;

        // Le Switcher de profils est réservé Pro : verrouillé avec le badge
        SwitcherProBadge.Visibility = ViewModel.IsPro
            ? Visibility.Collapsed : Visibility.Visible;
        // The caller's flag is saved and restored instead of cleared, because this runs both
        // during initialization and after activation or deactivation. The switcher toggle is
        // resynced so that losing Pro turns it off without writing the setting.
        bool wasInitializing = _initializing;
        _initializing = true;
        SwitcherToggle.IsOn = ViewModel.Settings.SwitcherEnabled && ViewModel.IsPro;
        _initializing = wasInitializing;

        // The masked key is refreshed only for paid tiers; for Free the active panel is hidden
        // anyway.
        if (isLicensed)
            LicenseKeyDisplay.Text = ViewModel.License.MaskedKey;
    }

    private async void ActivateBtn_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding whitespace is trimmed, and an empty or blank key does nothing, leaving any
        // previous feedback as it is.
        string key = LicenseKeyBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key)) return;

        // The button stays disabled until the await completes, so a second click cannot start a
        // parallel activation.
        ActivateBtn.IsEnabled  = false;
        ActivateBtnText.Text   = Loc.Get("LicenseActivating");
        LicenseFeedback.IsOpen = false;

        var result = await ViewModel.License.ActivateAsync(key);

        ActivateBtn.IsEnabled  = true;
        ActivateBtnText.Text   = Loc.Get("LicenseActivate");

        if (result == LicenseService.ActivationResult.Success)
        {
            // The view model is notified before the panel is rebuilt, since RefreshLicensePanel
            // reads both the license tier and IsPro from it.
            ViewModel.OnLicenseChanged();
            RefreshLicensePanel();
            LicenseFeedback.Severity = InfoBarSeverity.Success;
            LicenseFeedback.Title    = Loc.Get("LicenseSuccess");
            LicenseFeedback.Message  = string.Empty;
        }
        else
        {
            // NetworkError and Refunded have their own messages; every other failure result is
            // reported as an invalid key.
            string msg = result == LicenseService.ActivationResult.NetworkError
                ? Loc.Get("LicenseNetworkError")
                : result == LicenseService.ActivationResult.Refunded
                    ? Loc.Get("LicenseRefunded")
                    : Loc.Get("LicenseInvalidKey");
            LicenseFeedback.Severity = InfoBarSeverity.Error;
            LicenseFeedback.Title    = msg;
            LicenseFeedback.Message  = string.Empty;
        }
        LicenseFeedback.IsOpen = true;
    }

    private async void DeactivateBtn_Click(object sender, RoutedEventArgs e)
    {
        // The dialog shows the masked key for confirmation. Close is the default button, so
        // pressing Enter cancels instead of deactivating.
        var dialog = new ContentDialog
        {
            Title = Loc.Get("LicenseDeactivate"),
            Content = new TextBlock
            {
                Text       = ViewModel.License.MaskedKey,
                FontFamily  = new FontFamily("Consolas")
            },
            PrimaryButtonText   = Loc.Get("LicenseDeactivate"),
            CloseButtonText     = Loc.Get("Cancel"),
            DefaultButton       = ContentDialogButton.Close,
            XamlRoot            = XamlRoot
        };

        var result = await DialogLog.ShowLoggedAsync(dialog);
        // Only the primary button deactivates; Cancel or dismissal leaves the license untouched.
        if (result != ContentDialogResult.Primary) return;

        ViewModel.License.Deactivate();
        ViewModel.OnLicenseChanged();
        RefreshLicensePanel();
        // Any earlier activation message is hidden because it no longer matches the state.
        LicenseFeedback.IsOpen = false;
    }

    private void BuyStandardBtn_Click(object sender, RoutedEventArgs e)
    {
        // Each purchase button logs its tier and source before opening the product URL through the
        // shell; launch failures are swallowed.
        DiagLog.Write("offre : page d'achat ouverte palier=Standard depuis=settings");
        try { Process.Start(new ProcessStartInfo(LicenseService.GumroadProductUrl) { UseShellExecute = true }); }
        catch { }
    }

    private void BuyProBtn_Click(object sender, RoutedEventArgs e)
    {
        DiagLog.Write("offre : page d'achat ouverte palier=Pro depuis=settings");
        try { Process.Start(new ProcessStartInfo(LicenseService.GumroadProductUrlPro) { UseShellExecute = true }); }
        catch { }
    }

    private void UpgradeProBtn_Click(object sender, RoutedEventArgs e)
    {
        DiagLog.Write("offre : page d'achat ouverte palier=Pro (mise à niveau) depuis=settings");
        // The checkout URL is built from the current tier and the "settings" source; this button
        // is visible only for Standard licenses.
        try { Process.Start(new ProcessStartInfo(LicenseService.ProCheckoutUrl(ViewModel.License.Tier, "settings")) { UseShellExecute = true }); }
        catch { }
    }

    private void StartupToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        // The settings object applies the choice; whether it also persists it is left to
        // ApplyStartWithWindows.
        ViewModel.Settings.ApplyStartWithWindows(StartupToggle.IsOn);
    }

    private void NotifyAttentionToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        // The attention setting is saved immediately on each toggle.
        ViewModel.Settings.NotifyOnAttention = NotifyAttentionToggle.IsOn;
        ViewModel.Settings.Save();
    }

    private void TelemetryToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        ViewModel.SetTelemetryEnabled(TelemetryToggle.IsOn);
    }

    // La bascule applique la préférence avec les chemins capturés au chargement —
    // jamais de relocalisation au moment du clic, pour garantir que le retrait
    // retrouve exactement les valeurs posées. Le redémarrage reste à l'initiative
    // de l'utilisateur (bandeau informatif).
    private void GpuToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        GpuPreferenceService.Apply(GpuToggle.IsOn, _gpuTargets);
        // The restart hint opens on every toggle, whether the preference was applied or removed.
        GpuRestartHint.IsOpen = true;
    }

    private void SwitcherToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        // For non-Pro licenses the toggle is forced back off under the flag, so the reset does not
        // re-enter this handler. The Pro offer dialog is shown without awaiting it.
        if (!ViewModel.IsPro)
        {
            // Verrouillé : l'action palier désengage le toggle
            _initializing = true;
            SwitcherToggle.IsOn = false;
            _initializing = false;
            _ = ProFeatureDialog.ShowAsync(XamlRoot,
                "SwitcherSection", "SwitcherSectionDesc", "settings_palette");
            return;
        }
        // The setting is saved before the hotkey is applied, so a failed registration still leaves
        // the user's choice stored.
        ViewModel.Settings.SwitcherEnabled = SwitcherToggle.IsOn;
        ViewModel.Settings.Save();
        // When the toggle is turned off, the banner simply closes whatever ok returns; a warning
        // appears only when turning on fails to register the combo.
        bool ok = ViewModel.ApplySwitcherHotKey();
        // Combo indisponible → feedback explicite
        if (SwitcherToggle.IsOn && !ok)
        {
            ImportFeedback.Severity = InfoBarSeverity.Warning;
            ImportFeedback.Title    = Loc.Get("HotKeyUnavailable");
            ImportFeedback.Message  = string.Format(Loc.Get("HotKeyConflictMsg"),
                HotKeyService.FormatHotKey(ViewModel.Settings.SwitcherModifiers,
                                           ViewModel.Settings.SwitcherVKey));
            ImportFeedback.IsOpen = true;
        }
        else
        {
            ImportFeedback.IsOpen = false;
        }
    }

    private async void SwitcherEditHotKeyBtn_Click(object sender, RoutedEventArgs e)
    {
        // Non-Pro users get the offer dialog instead of the editor, and nothing is changed.
        if (!ViewModel.IsPro)
        {
            // Verrouillé : l'action palier ouvre l'offre
            await ProFeatureDialog.ShowAsync(XamlRoot,
                "SwitcherSection", "SwitcherSectionDesc", "settings_palette");
            return;
        }
        // Le combo affiché pendant la capture peut être un hotkey Pro encore
        // global : le moindre geste global re-déclencherait son action pendant
        // le choix — suspendu le temps du dialogue.
        ViewModel.SuspendProHotKeys();
        // comboOk gates the Save button. It starts true because the starting values are the stored
        // combo, so saving without pressing a key writes the same values back.
        bool comboOk = true; // combo validable (même modèle qu'Ajouter/Modifier un profil)
        uint capturedMods = ViewModel.Settings.SwitcherModifiers;
        uint capturedVKey = ViewModel.Settings.SwitcherVKey;

        // With no stored key (vkey 0), the prompt text is shown instead of a formatted combo.
        var hint = new TextBlock
        {
            Text = capturedVKey != 0
                ? HotKeyService.FormatHotKey(capturedMods, capturedVKey)
                : Loc.Get("HotKeyPressPrompt"),
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"]
        };

        // TextBox invisible focus-only capture keystrokes
        var capture = new TextBox
        {
            Width = 0, Height = 0, Opacity = 0, IsTabStop = true
        };

        // The zero-size box exists only to take focus and receive key presses; each key is marked
        // handled so it is not routed further.
        capture.KeyDown += (_, ke) =>
        {
            ke.Handled = true;
            var key = ke.Key;
            // A key alone, or a modifier key itself, gives 0 and is ignored, so the previous
            // capture stays. For example, holding Ctrl and Shift then pressing K gives
            // MOD_CONTROL|MOD_SHIFT with the K key code.
            uint mods = HeldHotKeyModifiers(key);
            if (mods == 0) return;
            capturedMods = mods;
            capturedVKey = (uint)key;

            // Checks run in order: too common, then owned by a profile hotkey, then taken
            // elsewhere. The first failure shows a red hint, sets comboOk to false and stops.
            var formatted = HotKeyService.FormatHotKey(capturedMods, capturedVKey);
            // Trop commun : refus immédiat, Save désactivé
            if (!HotKeyService.IsSafeGlobalHotKey(capturedMods, capturedVKey))
            {
                hint.Text       = formatted + "  " + Loc.Get("HotKeyTooCommon");
                hint.Foreground = new SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 220, 80, 60));
                comboOk = false;
                return;
            }
            // Conflit avec un raccourci de profil → refus immédiat + nom
            string? owner = ViewModel.HotKeyOwner(capturedMods, capturedVKey, "__sw__");
            if (owner != null)
            {
                hint.Text = formatted + "  " + string.Format(Loc.Get("HotKeyUsedBy"), owner);
                hint.Foreground = new SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 220, 80, 60));
                comboOk = false;
                return;
            }
            // Le combo actuel ne se compare pas ; un nouveau combo doit être libre
            bool changed = capturedMods != ViewModel.Settings.SwitcherModifiers
                        || capturedVKey != ViewModel.Settings.SwitcherVKey;
            // Availability is checked only for a changed combo, because the stored one may be
            // registered by this app and would otherwise be reported as taken.
            if (changed && !ViewModel.HotKeys.IsHotKeyAvailable(capturedMods, capturedVKey))
            {
                hint.Text = formatted + "  " + Loc.Get("HotKeyAlreadyUsed");
                hint.Foreground = new SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 220, 80, 60));
                comboOk = false;
                return;
            }
            // A combo that passes every check restores the accent colour and re-enables Save.
            hint.Text = formatted + "  ✓";
            hint.Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"];
            comboOk = true;
        };

        var panel = new StackPanel { Spacing = 16, MinWidth = 320 };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("HotKeyDesc"), TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            FontSize = 13
        });
        var hintBorder = new Border
        {
            Padding      = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background   = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            Child        = hint
        };
        // Tapping the hint refocuses the hidden box, in case focus moved to a dialog button.
        hintBorder.Tapped += (_, _) => capture.Focus(FocusState.Programmatic);
        panel.Children.Add(hintBorder);
        panel.Children.Add(capture);

        var dialog = new ContentDialog
        {
            Title               = string.Format(Loc.Get("HotKeyDialogTitle"), Loc.Get("SwitcherTitle")),
            Content             = panel,
            PrimaryButtonText   = Loc.Get("Save"),
            CloseButtonText     = Loc.Get("Cancel"),
            DefaultButton       = ContentDialogButton.Primary,
            XamlRoot            = XamlRoot
        };

        // Focus goes to the hidden box as soon as the dialog loads, so the first key press is
        // captured.
        dialog.Loaded += (_, _) => capture.Focus(FocusState.Programmatic);
        // Combo refusé (trop commun / conflit) → Save ne ferme pas le dialog,
        // pas de capture fantôme ni de faux feedback "indisponible"
        dialog.PrimaryButtonClick += (_, args) => { if (!comboOk) args.Cancel = true; };

        // The finally block re-registers the Pro hotkeys on every exit, including an exception
        // from showing the dialog.
        ContentDialogResult result;
        try
        {
            result = await DialogLog.ShowLoggedAsync(dialog);
        }
        finally
        {
            // Réactive les hotkeys Pro
            ViewModel.ApplyProHotKeys();
        }
        if (result != ContentDialogResult.Primary) return;
        // A key code of 0 means nothing was ever captured or stored, so there is nothing to save.
        if (capturedVKey == 0) return;
        // Refus explicite (combo trop commun / indisponible) : l'enregistrer
        // écraserait le combo actuel et le bandeau afficherait un faux verdict
        if (!HotKeyService.IsSafeGlobalHotKey(capturedMods, capturedVKey)) return;
        // Safety and availability are checked again against the final capture, with the same rule
        // that an unchanged combo skips the availability test.
        if ((capturedMods != ViewModel.Settings.SwitcherModifiers
            || capturedVKey != ViewModel.Settings.SwitcherVKey)
            && !ViewModel.HotKeys.IsHotKeyAvailable(capturedMods, capturedVKey)) return;

        ViewModel.Settings.SwitcherModifiers = capturedMods;
        ViewModel.Settings.SwitcherVKey      = capturedVKey;
        ViewModel.Settings.Save();
        // The new combo is stored and applied, and its text shown, whatever the result. A warning
        // appears only if the switcher is enabled and registration failed; otherwise the banner is
        // hidden.
        bool applied = ViewModel.ApplySwitcherHotKey();
        SwitcherHotkeyText.Text = HotKeyService.FormatHotKey(capturedMods, capturedVKey);
        // Combo pris ailleurs → feedback au lieu d'un faux succès
        if (ViewModel.Settings.SwitcherEnabled && !applied)
        {
            ImportFeedback.Severity = InfoBarSeverity.Warning;
            ImportFeedback.Title    = Loc.Get("HotKeyUnavailable");
            ImportFeedback.Message  = string.Format(Loc.Get("HotKeyConflictMsg"),
                HotKeyService.FormatHotKey(capturedMods, capturedVKey));
            ImportFeedback.IsOpen = true;
        }
        else
        {
            ImportFeedback.IsOpen = false;
        }
    }

    /// <summary>
    /// Modifiers held with <paramref name="key"/>, as Win32 MOD_* bits; 0 when the key is itself a
    /// modifier or none is held. Shared with the profile hotkey dialog (ProfilesPage).
    /// </summary>
    internal static uint HeldHotKeyModifiers(VirtualKey key)
    {
        // Returning 0 for modifier keys makes the capture handler wait until a non-modifier key
        // arrives.
        if (key is VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.Shift  or VirtualKey.LeftShift  or VirtualKey.RightShift
            or VirtualKey.Menu   or VirtualKey.LeftMenu   or VirtualKey.RightMenu
            or VirtualKey.LeftWindows or VirtualKey.RightWindows) return 0;

        // IsKeyDown plutôt que VirtualKeyModifiers flags : évite les bugs connus
        static bool IsDown(VirtualKey k) =>
            Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(k)
                       .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Each modifier is read from the current thread's live key state; Ctrl and Shift use their
        // generic codes, while Windows is checked as Left or Right because there is no generic
        // code for it.
        bool ctrl  = IsDown(VirtualKey.Control);
        bool shift = IsDown(VirtualKey.Shift);
        bool alt   = IsDown(VirtualKey.Menu);
        bool win   = IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows);
        // The held modifiers are ORed together as MOD_* bits, for example Ctrl+Alt gives
        // MOD_CONTROL|MOD_ALT.
        return (ctrl ? HotKeyService.MOD_CONTROL : 0) | (shift ? HotKeyService.MOD_SHIFT : 0)
             | (alt ? HotKeyService.MOD_ALT : 0) | (win ? HotKeyService.MOD_WIN : 0);
    }

    private async void ExportBtn_Click(object sender, RoutedEventArgs e)
    {
        // A WinUI desktop picker must be tied to the main window's handle before it is shown.
        var hwnd          = WindowNative.GetWindowHandle(App.Current.MainWindow);
        var picker        = new FileSavePicker();
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        picker.FileTypeChoices.Add("JSON", new List<string> { ".json" });
        picker.SuggestedFileName      = "deskprofiles-profiles";

        StorageFile? sf = await picker.PickSaveFileAsync();
        // A null file means the user cancelled; nothing is written and no feedback is shown.
        if (sf is null) return;
        try
        {
            // Any exception from building or writing the export is shown with its message in the
            // error banner.
            string json = ViewModel.ExportProfiles();
            await FileIO.WriteTextAsync(sf, json);
            ShowFeedback(Loc.Get("ExportProfiles"), $"✓ {sf.Name}", isError: false);
        }
        catch (Exception ex)
        {
            ShowFeedback(Loc.Get("ImportError"), ex.Message, isError: true);
        }
    }

    private async void ImportBtn_Click(object sender, RoutedEventArgs e)
    {
        var hwnd    = WindowNative.GetWindowHandle(App.Current.MainWindow);
        var picker  = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        picker.FileTypeFilter.Add(".json");

        StorageFile? sf = await picker.PickSingleFileAsync();
        if (sf is null) return;
        try
        {
            string json = await FileIO.ReadTextAsync(sf);
            // A positive count reports the number imported, zero reports nothing new, and a
            // negative count is treated as an error.
            int imported = ViewModel.ImportProfiles(json);
            if (imported > 0)
                ShowFeedback(Loc.Get("ImportProfiles"),
                    string.Format(Loc.Get("ImportDone"), imported), isError: false);
            else if (imported == 0)
                ShowFeedback(Loc.Get("ImportProfiles"), Loc.Get("ImportNone"), isError: false);
            else
                ShowFeedback(Loc.Get("ImportError"), Loc.Get("ImportError"), isError: true);
        }
        catch
        {
            // Read failures and exceptions thrown by ImportProfiles give the same generic error as
            // a negative count.
            ShowFeedback(Loc.Get("ImportError"), Loc.Get("ImportError"), isError: true);
        }
    }

    /// <summary>
    /// This fills the shared ImportFeedback InfoBar, which is also used by the diagnostics copy and
    /// the switcher hotkey warnings.
    /// </summary>
    private void ShowFeedback(string title, string message, bool isError)
    {
        ImportFeedback.Severity = isError ? InfoBarSeverity.Error : InfoBarSeverity.Success;
        ImportFeedback.Title    = title;
        ImportFeedback.Message  = message;
        ImportFeedback.IsOpen   = true;
    }
}

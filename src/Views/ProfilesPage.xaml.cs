/*
 * Builds the profiles dashboard in code from a MainViewModel passed as the navigation parameter:
 * one card per profile, plus rows for orphan instances and account folders, and info bars for a
 * missing app, sign-in tips, launch repair and the session-limit countdown. OnNavigatedTo
 * subscribes to collection, property and view-model events, and OnNavigatedFrom removes the same
 * handlers. Each handler queues work on the page's DispatcherQueue, where the Refresh methods
 * clear their panel and rebuild it from scratch instead of binding. Card buttons and menu items
 * start async dialogs (rename, edit, hotkey, delete, data folder) that report their result back to
 * the view model.
 */
using System.Diagnostics;
using DeskProfiles.Helpers;
using DeskProfiles.Models;
using DeskProfiles.Services;
using DeskProfiles.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;

namespace DeskProfiles.Views;

/// <summary>
/// Tableau de bord : une carte par profil (état, connexion, attention, actions et options), les
/// instances orphelines, les dossiers de compte, ChatGPT introuvable et la limite de sessions.
/// </summary>
public sealed partial class ProfilesPage : Page
{
    /// <summary>
    /// Assigned from the navigation parameter in OnNavigatedTo. Every refresh and handler reads it,
    /// so none of them may run before the page has been navigated to.
    /// </summary>
    private MainViewModel ViewModel { get; set; } = null!;
    // Décompte de la temporisation (seulement tant qu'une échéance est en cours).
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _countdown;

    public ProfilesPage()
    {
        InitializeComponent();
    }

    /// <summary>Copie un texte dans le presse-papiers (il y reste après la fermeture de l'app).</summary>
    public static void CopyToClipboard(string text)
    {
        // Any clipboard exception is caught and logged by type name only, so a failed copy never
        // reaches the caller.
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            Clipboard.Flush();
        }
        catch (Exception ex) { DiagLog.Write("presse-papiers : copie impossible " + ex.GetType().Name); }
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // The navigation parameter must be a MainViewModel; any other value makes this cast throw.
        ViewModel = (MainViewModel)e.Parameter;
        // Both collections share one handler. The handler attaches per-profile listeners for items
        // added later, while the loop below covers profiles that already exist.
        ViewModel.Profiles.CollectionChanged += OnListsChanged;
        ViewModel.OrphanInstances.CollectionChanged += OnListsChanged;
        ViewModel.PropertyChanged += OnViewModelChanged;
        ViewModel.LimitStateChanged += OnLimitStateChanged;
        ViewModel.SignInTipSuggested += OnSignInTipSuggested;
        foreach (var pvm in ViewModel.Profiles) pvm.PropertyChanged += OnProfileChanged;
        // A new timer is created on every navigation, but only RefreshLimit starts it, and only
        // while a deadline is pending. Each tick just redraws the countdown bar.
        _countdown = DispatcherQueue.CreateTimer();
        _countdown.Interval = TimeSpan.FromSeconds(1);
        _countdown.Tick += (_, _) => RefreshLimit();

        // Static texts are set before the first RefreshAll, so the bars and sections are never
        // shown with empty captions.
        ApplyLocalization();
        // Badges de connexion à jour dès l'arrivée sur l'onglet, sans attendre le tour de 60 s.
        ViewModel.RefreshSignInStates();
        RefreshAll();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Each subscription made in OnNavigatedTo is removed here so a page that is no longer
        // shown stops rebuilding itself. The timer is stopped, not discarded; the next visit
        // creates a fresh one.
        base.OnNavigatedFrom(e);
        ViewModel.Profiles.CollectionChanged -= OnListsChanged;
        ViewModel.OrphanInstances.CollectionChanged -= OnListsChanged;
        ViewModel.PropertyChanged -= OnViewModelChanged;
        ViewModel.LimitStateChanged -= OnLimitStateChanged;
        ViewModel.SignInTipSuggested -= OnSignInTipSuggested;
        foreach (var pvm in ViewModel.Profiles) pvm.PropertyChanged -= OnProfileChanged;
        _countdown?.Stop();
    }

    private void ApplyLocalization()
    {
        // Only the fixed texts declared in XAML are localized here. Card texts come from the
        // ProfileViewModel label properties each time a card is built.
        AppNotFoundBar.Title = Loc.Get("AppNotFoundBarTitle");
        AppNotFoundBar.Message = Loc.Get("AppNotFoundBarMsg");
        RedetectBtn.Content = Loc.Get("Redetect");
        NotDetectedHelpLink.Content = Loc.Get("HelpMenuTrouble");
        NotFoundReportLink.Content = Loc.Get("NotFoundReportLink");
        OpenAppSettingsBtn.Content = Loc.Get("OpenAppSettingsBtn");
        EmptyText.Text = Loc.Get("EmptyProfiles");
        EmptyHint.Text = Loc.Get("EmptyProfilesHint");
        AddProfileBtn.Content = Loc.Get("AddProfile");
        OrphanSectionTitle.Text = Loc.Get("OrphanSectionTitle");
        OrphanSectionDesc.Text = Loc.Get("OrphanSectionDesc");
        SessionsSectionTitle.Text = Loc.Get("SessionsSectionTitle");
        SessionsSectionDesc.Text = Loc.Get("SessionsSectionDesc");
        UpsellFooterText.Text = Loc.Get("UpsellFooterText");
        UpsellFooterStandardLink.Content = Loc.Get("UpsellFooterStandard");
        UpsellFooterProLink.Content = Loc.Get("UpsellFooterPro");
    }

    // ── Rafraîchissements ─────────────────────────────────────────────────────

    private void OnListsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // OfType keeps only ProfileViewModel items, so changes to OrphanInstances, which use the
        // same handler, attach nothing. NewItems and OldItems are null for some actions such as
        // Reset, and the empty fallback covers that case.
        foreach (ProfileViewModel pvm in e.NewItems?.OfType<ProfileViewModel>() ?? Enumerable.Empty<ProfileViewModel>())
            pvm.PropertyChanged += OnProfileChanged;
        foreach (ProfileViewModel pvm in e.OldItems?.OfType<ProfileViewModel>() ?? Enumerable.Empty<ProfileViewModel>())
            pvm.PropertyChanged -= OnProfileChanged;
        // The rebuild is queued rather than run inline, so it happens on the page's UI thread
        // after the collection change has finished.
        DispatcherQueue.TryEnqueue(RefreshAll);
    }

    // Un changement d'état notifie plusieurs propriétés d'un coup : une seule reconstruction.
    private bool _profilesRefreshQueued;

    private void OnProfileChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Coalescing: the first notification sets the flag and queues one rebuild, and any later
        // notifications before that rebuild runs return here. For example, a status change that
        // raises IsRunning, StatusLabel and StopLabel causes one rebuild, not three.
        if (_profilesRefreshQueued) return;
        _profilesRefreshQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            // The flag is cleared before rebuilding, so a change raised while cards are being
            // built queues one more pass instead of being lost.
            _profilesRefreshQueued = false;
            RefreshProfiles();
        });
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only AppFound affects this page's own state; every other property name is ignored
        // because profile changes arrive through OnProfileChanged.
        if (e.PropertyName == nameof(MainViewModel.AppFound)) DispatcherQueue.TryEnqueue(RefreshAppFound);
    }

    private void OnLimitStateChanged() => DispatcherQueue.TryEnqueue(RefreshLimit);

    private void OnSignInTipSuggested(ProfileViewModel pvm) => DispatcherQueue.TryEnqueue(() =>
    {
        // L'assistant de premier démarrage accompagne déjà cette connexion.
        if (OnboardingFlow.IsActive) return;
        // The profile name fills the placeholder in both the title and the message.
        SignInTipBar.Title = string.Format(Loc.Get("SignInTipTitle"), pvm.Name);
        SignInTipBar.Message = string.Format(Loc.Get("SignInTipMsg"), pvm.Name);
        SignInTipBar.IsOpen = true;
    });

    private void RefreshAll()
    {
        // Each section rebuilds from the current view-model state, so the order only affects
        // layout work, not the result.
        RefreshAppFound();
        RefreshProfiles();
        RefreshOrphans();
        RefreshSessions();
        RefreshLimit();
    }

    /// <summary>
    /// The bar is open exactly while the app is not found.
    /// </summary>
    private void RefreshAppFound() => AppNotFoundBar.IsOpen = !ViewModel.AppFound;

    private void RefreshProfiles()
    {
        // Every card is recreated, flyout included, so button sets and toggle check marks always
        // reflect the profile's current values.
        ProfileList.Children.Clear();
        foreach (var pvm in ViewModel.Profiles)
            ProfileList.Children.Add(BuildCard(pvm));
        // The empty panel stays visible while the only profiles are default ones. For example, a
        // list holding just the default profile still shows the hint and the Add button.
        EmptyPanel.Visibility = ViewModel.Profiles.Any(p => !p.IsDefaultProfile) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshLimit()
    {
        var tier = ViewModel.License.Tier;
        var deadline = ViewModel.ParallelLimitDeadline;
        if (deadline is { } d && tier != LicenseService.LicenseTier.Pro)
        {
            // Remaining time is measured against local time and clamped at zero, so a passed
            // deadline shows 00:00 rather than a negative value.
            var left = d - DateTime.Now;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            bool standard = tier == LicenseService.LicenseTier.Standard;
            // The mm\:ss format shows the minutes and seconds components, so 90 seconds left
            // renders as 01:30. Standard users get different texts and an upgrade-to-Pro button
            // instead of the first-purchase one.
            UpsellBar.Title = string.Format(Loc.Get(standard ? "UpsellBarTitleStandard" : "UpsellBarTitle"), left.ToString(@"mm\:ss"));
            UpsellBar.Message = Loc.Get(standard ? "UpsellBarMsgStandard" : "UpsellBarMsg");
            UpsellBuyBtn.Content = Loc.Get(standard ? "UpgradeToPro" : "PaywallBuy");
            UpsellBar.IsOpen = true;
            // The timer is started only if it is idle. Its ticks call back here, so it keeps
            // running, even past 00:00, until the deadline is cleared or the tier becomes Pro and
            // the else branch stops it.
            if (_countdown is { IsRunning: false }) _countdown.Start();
        }
        else
        {
            UpsellBar.IsOpen = false;
            _countdown?.Stop();
        }
        // Pro hides the whole footer. The text and the Standard link show only for Free, so a
        // Standard user sees just the Pro link.
        UpsellFooter.Visibility = tier == LicenseService.LicenseTier.Pro ? Visibility.Collapsed : Visibility.Visible;
        UpsellFooterText.Visibility = UpsellFooterStandardLink.Visibility =
            tier == LicenseService.LicenseTier.Free ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Carte d'un profil ─────────────────────────────────────────────────────

    private FrameworkElement BuildCard(ProfileViewModel pvm)
    {
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        title.Children.Add(new TextBlock { Text = pvm.Name, Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] });
        // A small orange dot beside the name marks a profile that needs attention.
        if (pvm.NeedsAttention)
            title.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xE8, 0x8A, 0x1A))
            });
        // Only the view model's default profile gets the explanatory tooltip on its title.
        if (pvm == ViewModel.DefaultProfile)
            ToolTipService.SetToolTip(title, Loc.Get("Help_DefaultProfile"));

        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The status uses the accent brush while running and the tertiary brush otherwise.
        status.Children.Add(new TextBlock
        {
            Text = pvm.StatusLabel, FontSize = 12,
            Foreground = Res(pvm.IsRunning ? "AccentTextFillColorPrimaryBrush" : "TextFillColorTertiaryBrush")
        });
        if (pvm.ShowSignInWarning)
            status.Children.Add(new TextBlock
            {
                Text = "⚠ " + pvm.SignInWarningLabel, FontSize = 12,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xA3, 0x2D, 0x2D))
            });
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { title, status } };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // A running profile gets Focus and Stop buttons. A stopped one gets a single accent-styled
        // Launch button, which is the card's primary action.
        if (pvm.IsRunning)
        {
            buttons.Children.Add(Button(pvm.FocusBtnLabel, Loc.Get("Focus"), () => ViewModel.FocusNotifyingFailure(pvm)));
            buttons.Children.Add(Button(pvm.StopLabel, pvm.StopTooltip, () =>
            {
                DiagLog.Write($"profil '{pvm.Name}' : arrêt demandé");
                ViewModel.Kill(pvm);
            }));
        }
        else
        {
            var launch = Button(pvm.LaunchLabel, pvm.LaunchTooltip, () => _ = LaunchAsync(pvm));
            launch.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            buttons.Children.Add(launch);
        }
        // The options flyout is built together with the card, so its entries match the running
        // state at build time.
        var options = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 14 }, Flyout = BuildOptions(pvm) };
        ToolTipService.SetToolTip(options, pvm.OptionsTooltip);
        buttons.Children.Add(options);

        // The badge is 40 px with an 18 px glyph. BadgeRow stretches the text column between the
        // badge and the buttons.
        return new Border
        {
            Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Background = Res("CardBackgroundFillColorDefaultBrush"), BorderBrush = Res("CardStrokeColorDefaultBrush"),
            Child = BadgeRow(ProfileBadge(pvm, 40, 18, 8), text, buttons, 12)
        };
    }

    /// <summary>Pastille d'un profil : son icône sur sa couleur (carte et palette).</summary>
    internal static Border ProfileBadge(ProfileViewModel pvm, double size, double glyphSize, double cornerRadius) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(cornerRadius), Background = pvm.IconBackground,
        Child = new FontIcon { Glyph = pvm.IconGlyph, FontSize = glyphSize, Foreground = pvm.IconForeground, FontFamily = new FontFamily("Segoe MDL2 Assets") }
    };

    /// <summary>Pastille à gauche, texte étiré au milieu, et ce qui se tient à droite.</summary>
    internal static Grid BadgeRow(FrameworkElement badge, FrameworkElement middle, FrameworkElement trailing, double spacing)
    {
        // The badge stays in column 0, the default, and the star column absorbs the remaining
        // width, so the trailing element stays against the right edge.
        var grid = new Grid { ColumnSpacing = spacing };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(middle, 1);
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(badge);
        grid.Children.Add(middle);
        grid.Children.Add(trailing);
        return grid;
    }

    private MenuFlyout BuildOptions(ProfileViewModel pvm)
    {
        var menu = new MenuFlyout();
        // Local helper: it creates the item, wires its click to the given action and appends it to
        // this menu in call order.
        MenuFlyoutItem Item(string text, Action action)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
        // Focus, Relaunch and Save position apply only to a running profile, followed by a
        // separator from the general options.
        if (pvm.IsRunning)
        {
            Item(pvm.FocusLabel, () => ViewModel.FocusNotifyingFailure(pvm));
            Item(pvm.RelaunchLabel, () => _ = RelaunchAsync(pvm));
            Item(pvm.SavePositionLabel, () => ViewModel.SaveWindowPosition(pvm));
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        Item(pvm.RenameLabel, () => _ = RenameAsync(pvm));
        Item(pvm.EditLabel, () => _ = EditAsync(pvm));
        // Check marks start from the profile's current values. The click only asks the view model
        // to toggle; the card is rebuilt when the profile notifies a change.
        var autoLaunch = new ToggleMenuFlyoutItem { Text = pvm.AutoLaunchLabel, IsChecked = pvm.AutoLaunch };
        autoLaunch.Click += (_, _) => ViewModel.ToggleAutoLaunch(pvm);
        menu.Items.Add(autoLaunch);
        var autoRestart = new ToggleMenuFlyoutItem { Text = pvm.AutoRestartLabel, IsChecked = pvm.AutoRestart };
        autoRestart.Click += (_, _) => ViewModel.ToggleAutoRestart(pvm);
        menu.Items.Add(autoRestart);
        Item(pvm.HotKeyLabel, () => _ = EditHotKeyAsync(pvm));
        Item(pvm.DataFolderLabel, () => _ = ShowDataFolderAsync(pvm));
        Item(pvm.OptHelpLabel, () => _ = HelpCenter.ShowOptionsHelpAsync());
        // Delete appears only when the profile allows it, set apart by its own separator.
        if (pvm.CanDelete)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            Item(pvm.DeleteLabel, () => _ = DeleteAsync(pvm));
        }
        return menu;
    }

    // ── Actions ───────────────────────────────────────────────────────────────

    private async Task LaunchAsync(ProfileViewModel pvm)
    {
        DiagLog.Write($"profil '{pvm.Name}' : lancement demandé");
        // Stops if the user does not confirm. A successful launch then ends the method here.
        if (!await HelpCenter.ConfirmLaunchAsync(pvm)) return;
        if (ViewModel.LaunchNotifyingFailure(pvm)) return;
        // Un paquet « à réparer » ne repartira pas tout seul : le chemin vers la réparation.
        if (ChatGptLocatorService.GetPackageHealth() is { Found: true, Block: PackageBlockKind.NeedsRepair })
        {
            LaunchRepairBar.Title = string.Format(Loc.Get("LaunchFailTitle"), pvm.Name);
            LaunchRepairBar.Message = Loc.Get("LaunchFailNeedsRepair");
            LaunchRepairBar.IsOpen = true;
        }
    }

    private async Task RelaunchAsync(ProfileViewModel pvm)
    {
        // Stops the process with a reason string, waits a fixed 1.5 s, then goes through the full
        // launch path, confirmation included.
        ViewModel.Kill(pvm, "bouton Relancer");
        // Laisse le processus se fermer avant de relancer le même dossier.
        await Task.Delay(1500);
        await LaunchAsync(pvm);
    }

    private async Task RenameAsync(ProfileViewModel pvm)
    {
        // The profile's own name is excluded, so keeping it is not reported as a duplicate.
        var others = ViewModel.GetExistingNames().Where(n => n != pvm.Name).ToList();
        var (ok, name) = await AskNameAsync(string.Format(Loc.Get("RenameDialogTitle"), pvm.Name), pvm.Name, others, Loc.Get("Save"));
        // The returned name is trimmed. A rename happens only on confirm and when the trimmed text
        // differs from the current name.
        if (ok && name != pvm.Name) ViewModel.RenameProfile(pvm, name);
    }

    /// <summary>Dialogue d'un nom, validé par les règles de ProfileNameValidator.</summary>
    private async Task<(bool Ok, string Name)> AskNameAsync(string title, string initial, IEnumerable<string> existing, string primary)
    {
        // MaxLength stops typing at the validator's maximum, so TooLong can only come from text
        // set by code.
        var box = new TextBox { Text = initial, MaxLength = ProfileNameValidator.MaxLength };
        var hint = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new StackPanel { Spacing = 6, MinWidth = 320, Children = { box, hint } },
            PrimaryButtonText = primary,
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        void Check()
        {
            var cleaned = ProfileNameValidator.FilterInput(box.Text);
            // Rewriting Text raises TextChanged again, which re-runs Check on text that is already
            // clean. The caret moves to the end so typing continues naturally.
            if (cleaned != box.Text) { box.Text = cleaned; box.SelectionStart = cleaned.Length; }
            var r = ProfileNameValidator.Validate(cleaned, existing);
            hint.Text = Loc.Get(r switch
            {
                ProfileNameValidator.Result.Valid => "NameOk",
                ProfileNameValidator.Result.TooShort => "ErrTooShort",
                ProfileNameValidator.Result.TooLong => "ErrTooLong",
                ProfileNameValidator.Result.InvalidChars => "ErrInvalidChars",
                ProfileNameValidator.Result.Reserved => "ErrReserved",
                ProfileNameValidator.Result.Duplicate => "ErrDuplicate",
                _ => "ProfileNameHint",
            });
            // The primary button is enabled only for a Valid result, so the dialog can confirm
            // only a name that passes every rule.
            dialog.IsPrimaryButtonEnabled = r == ProfileNameValidator.Result.Valid;
        }
        box.TextChanged += (_, _) => Check();
        // Runs once before showing, so the hint and button state match the initial text. For
        // example, an empty initial name opens with Save disabled.
        Check();
        bool ok = await DialogLog.ShowLoggedAsync(dialog) == ContentDialogResult.Primary;
        // The trimmed text is returned even on cancel; callers must check Ok first.
        return (ok, box.Text.Trim());
    }

    private async Task EditAsync(ProfileViewModel pvm)
    {
        // Items are added in preset order, so a grid's SelectedIndex is directly an index into
        // IconPresets or ColorPresets.
        var icons = new GridView { SelectionMode = ListViewSelectionMode.Single };
        foreach (var (glyph, _) in ProfileViewModel.IconPresets)
            icons.Items.Add(new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(6), Background = Res("ControlFillColorDefaultBrush"),
                Child = new FontIcon { Glyph = glyph, FontSize = 20, FontFamily = new FontFamily("Segoe MDL2 Assets") }
            });
        var colors = new GridView { SelectionMode = ListViewSelectionMode.Single };
        // Converts a colour string from the preset table into a brush through the XAML type
        // converter.
        static SolidColorBrush Brush(string hex) => new((Windows.UI.Color)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Windows.UI.Color), hex));
        foreach (var (primary, background) in ProfileViewModel.ColorPresets)
            colors.Items.Add(new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(99), BorderThickness = new Thickness(2),
                Background = Brush(background), BorderBrush = Brush(primary)
            });
        // The modulo keeps a stored index inside the preset range. For example, a stored index of
        // 9 with 8 presets selects item 1.
        icons.SelectedIndex = pvm.Profile.IconIndex % ProfileViewModel.IconPresets.Length;
        colors.SelectedIndex = pvm.Profile.ColorIndex % ProfileViewModel.ColorPresets.Length;
        var dialog = new ContentDialog
        {
            Title = string.Format(Loc.Get("EditDialogTitle"), pvm.Name),
            Content = new StackPanel { Spacing = 12, Children = { icons, colors } },
            PrimaryButtonText = Loc.Get("Save"),
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        if (await DialogLog.ShowLoggedAsync(dialog) != ContentDialogResult.Primary) return;
        // No selection gives -1, which Math.Max turns into the first preset. Note that the colour
        // index comes before the icon index.
        ViewModel.EditProfile(pvm, Math.Max(0, colors.SelectedIndex), Math.Max(0, icons.SelectedIndex));
    }

    private async Task DeleteAsync(ProfileViewModel pvm)
    {
        // Close is the default button, so pressing Enter cancels rather than deletes.
        var dialog = new ContentDialog
        {
            Title = Loc.Get("DeleteConfirmTitle"),
            Content = new TextBlock { Text = string.Format(Loc.Get("DeleteConfirmMsg"), pvm.Name), TextWrapping = TextWrapping.Wrap, MaxWidth = 380 },
            PrimaryButtonText = pvm.DeleteLabel,
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await DialogLog.ShowLoggedAsync(dialog) != ContentDialogResult.Primary) return;
        ViewModel.RemoveProfile(pvm);
    }

    private async Task EditHotKeyAsync(ProfileViewModel pvm)
    {
        // Non-Pro users only see the feature dialog, and the method returns before any hotkeys are
        // suspended.
        if (!ViewModel.IsPro)
        {
            await ProFeatureDialog.ShowAsync(XamlRoot, "HotKeyLabel", "HotKeyDesc", "profil_raccourci");
            return;
        }
        // Les raccourcis actifs se déclencheraient pendant la capture : suspendus le temps du dialogue.
        ViewModel.SuspendProHotKeys();
        // Capture starts from the stored combination; a vkey of 0 means no hotkey is set.
        uint mods = pvm.Profile.HotKeyModifiers, vkey = pvm.Profile.HotKeyVKey;
        bool comboOk = true;
        var hint = new TextBlock
        {
            Text = vkey != 0 ? HotKeyService.FormatHotKey(mods, vkey) : Loc.Get("HotKeyPressPrompt"),
            FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Foreground = Res("AccentTextFillColorPrimaryBrush")
        };
        // A zero-size, transparent TextBox receives the key presses. Tapping the display area or
        // loading the dialog gives it focus.
        var capture = new TextBox { Width = 0, Height = 0, Opacity = 0, IsTabStop = true };
        capture.KeyDown += (_, ke) =>
        {
            // Every key is marked handled so it does not route further while being captured.
            ke.Handled = true;
            uint m = SettingsPage.HeldHotKeyModifiers(ke.Key);
            // Presses with no modifier held are ignored, so a bare key never replaces the
            // combination.
            if (m == 0) return;
            mods = m;
            vkey = (uint)ke.Key;
            string formatted = HotKeyService.FormatHotKey(mods, vkey);
            string? owner = ViewModel.HotKeyOwner(mods, vkey, pvm.Profile.Id);
            // A combination is rejected if it is too common or already owned by another profile.
            // The hint shows the reason, or a check mark when it is accepted.
            comboOk = HotKeyService.IsSafeGlobalHotKey(mods, vkey) && owner == null;
            hint.Text = formatted + "  " + (!HotKeyService.IsSafeGlobalHotKey(mods, vkey) ? Loc.Get("HotKeyTooCommon")
                : owner != null ? string.Format(Loc.Get("HotKeyUsedBy"), owner) : "✓");
        };
        var area = new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(8), Background = Res("CardBackgroundFillColorDefaultBrush"), Child = hint };
        area.Tapped += (_, _) => capture.Focus(FocusState.Programmatic);
        var dialog = new ContentDialog
        {
            Title = string.Format(Loc.Get("HotKeyDialogTitle"), pvm.Name),
            Content = new StackPanel
            {
                Spacing = 16, MinWidth = 320,
                Children = { new TextBlock { Text = Loc.Get("HotKeyDesc"), TextWrapping = TextWrapping.Wrap }, area, capture }
            },
            PrimaryButtonText = Loc.Get("Save"),
            SecondaryButtonText = Loc.Get("Clear"),
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        dialog.Loaded += (_, _) => capture.Focus(FocusState.Programmatic);
        // With a rejected combination, Save cancels the close and the dialog stays open.
        dialog.PrimaryButtonClick += (_, args) => { if (!comboOk) args.Cancel = true; };
        ContentDialogResult result;
        // The finally block re-registers the active hotkeys even if showing the dialog throws.
        try { result = await DialogLog.ShowLoggedAsync(dialog); }
        finally { ViewModel.ApplyProHotKeys(); }

        // Save with nothing captured (vkey 0) and Cancel both count as success without changes.
        // Clear stores 0,0, and only a false result from SetHotKey shows the conflict dialog.
        bool saved = result switch
        {
            ContentDialogResult.Primary when vkey != 0 => ViewModel.SetHotKey(pvm, mods, vkey),
            ContentDialogResult.Secondary => ViewModel.SetHotKey(pvm, 0, 0),
            _ => true,
        };
        if (!saved)
        {
            await HelpCenter.ShowDialogAsync(new ContentDialog
            {
                Title = Loc.Get("HotKeyUnavailable"),
                Content = new TextBlock { Text = Loc.Get("HotKeyConflict"), TextWrapping = TextWrapping.Wrap },
                CloseButtonText = "OK",
                XamlRoot = XamlRoot
            });
        }
    }

    private async Task ShowDataFolderAsync(ProfileViewModel pvm)
    {
        string dir = ViewModel.GetProfileDataDir(pvm);
        var size = new TextBlock { Text = Loc.Get("Calculating") };
        var dialog = new ContentDialog
        {
            Title = string.Format(Loc.Get("DataFolderTitle"), pvm.Name),
            Content = new StackPanel
            {
                Spacing = 8, MaxWidth = 420,
                Children =
                {
                    new TextBlock { Text = dir, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontFamily = new FontFamily("Consolas"), FontSize = 12 },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new TextBlock { Text = Loc.Get("DataFolderSizeLabel") }, size } }
                }
            },
            PrimaryButtonText = Loc.Get("OpenFolder"),
            CloseButtonText = Loc.Get("CloseBtn"),
            XamlRoot = XamlRoot
        };
        // The size is computed on the thread pool while the dialog is open. The continuation posts
        // the formatted text back to the UI thread; if the dialog is already closed, it updates a
        // TextBlock no longer shown.
        _ = Task.Run(() => MainViewModel.GetDirectorySizeBytes(dir))
            .ContinueWith(t => DispatcherQueue.TryEnqueue(() => size.Text = FormatSize(t.Result)), TaskScheduler.Default);
        if (await DialogLog.ShowLoggedAsync(dialog) != ContentDialogResult.Primary) return;
        // The folder opens through the shell, and any failure is only logged.
        try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); }
        catch (Exception ex) { DiagLog.Write("dossier de données : ouverture impossible " + ex.Message); }
    }

    /// <summary>1536 → « 1.5 Ko » : unités de la langue courante.</summary>
    private static string FormatSize(long bytes)
    {
        string[] units = { "UnitB", "UnitKB", "UnitMB", "UnitGB", "UnitTB" };
        double value = bytes;
        int unit = 0;
        // Divides by 1024 until the value is below 1024 or the unit reaches TB. For example,
        // 5,000,000 bytes gives 4882.8 and then 4.77, shown as "4.8" with the MB unit.
        while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        // Plain bytes show no decimals; larger units show at most one.
        return (unit == 0 ? value.ToString("0") : value.ToString("0.#")) + " " + Loc.Get(units[unit]);
    }

    // ── Instances orphelines ──────────────────────────────────────────────────

    private void RefreshOrphans()
    {
        OrphanList.Children.Clear();
        foreach (var orphan in ViewModel.OrphanInstances)
        {
            var adopt = Button(Loc.Get("AdoptOrphan"), Loc.Get("AdoptOrphanTooltip"), () => _ = AdoptAsync(orphan));
            OrphanList.Children.Add(Row(new TextBlock
            {
                Text = $"pid {orphan.ProcessId} · {orphan.DataRoot ?? OrphanInfo.DefaultAccountText()}",
                TextWrapping = TextWrapping.Wrap
            }, adopt));
        }
        // The section is shown only while orphan instances exist.
        OrphanSection.Visibility = ViewModel.OrphanInstances.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task AdoptAsync(OrphanInfo orphan)
    {
        var existing = ViewModel.GetExistingNames().ToList();
        // Starts at 2 and counts up past every suggestion already taken, ignoring case. For
        // example, if suggestions 2 and 3 exist, the dialog proposes 4.
        int n = 2;
        while (existing.Contains(string.Format(Loc.Get("AdoptNameSuggestion"), n), StringComparer.OrdinalIgnoreCase)) n++;
        var (ok, name) = await AskNameAsync(Loc.Get("AdoptOrphanTooltip"), string.Format(Loc.Get("AdoptNameSuggestion"), n), existing, Loc.Get("AdoptOrphan"));
        // The chosen name has passed the same validation as a rename before the orphan is adopted.
        if (ok) ViewModel.AdoptOrphan(orphan, name);
    }

    // ── Dossiers de compte sous .deskprofiles ─────────────────────────────────

    private void RefreshSessions()
    {
        SessionsList.Children.Clear();
        // A null owner marks a folder that no profile uses; it gets the primary brush, while owned
        // folders are dimmed and show their owner's name.
        foreach (var (path, owner) in ViewModel.GetAllProfileDataDirs())
        {
            var delete = Button(Loc.Get("Delete"), null, () => _ = DeleteDataDirAsync(path, owner));
            SessionsList.Children.Add(Row(new TextBlock
            {
                Text = Path.GetFileName(path) + (owner != null ? " · " + owner : string.Empty),
                Foreground = Res(owner != null ? "TextFillColorTertiaryBrush" : "TextFillColorPrimaryBrush")
            }, delete));
        }
        // Visibility follows the number of rows just built, so an empty folder list hides the
        // section.
        SessionsSection.Visibility = SessionsList.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task DeleteDataDirAsync(string path, string? owner)
    {
        string name = Path.GetFileName(path);
        var dialog = new ContentDialog
        {
            Title = Loc.Get("DeleteSessionTitle"),
            Content = new TextBlock
            {
                Text = owner != null ? string.Format(Loc.Get("DeleteLinkedSessionDesc"), owner, name) : string.Format(Loc.Get("DeleteSessionDesc"), name),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 380
            },
            PrimaryButtonText = Loc.Get("DeleteSessionConfirm"),
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await DialogLog.ShowLoggedAsync(dialog) != ContentDialogResult.Primary) return;
        // If the folder still exists after the delete call, the processes found holding files in
        // it are logged, or "?" when none are found.
        ViewModel.DeleteOrphanDataDir(path);
        // Échec : on note qui tient encore des fichiers du dossier.
        if (Directory.Exists(path))
            DiagLog.Write($"dossier '{name}' encore présent, verrouillé par : {string.Join(", ", FileLockHolders.Find(path).DefaultIfEmpty("?"))}");
        // Rebuilt after every confirmed delete, so the list matches what remains on disk.
        RefreshSessions();
    }

    // ── Boutons des barres ────────────────────────────────────────────────────

    private async void RedetectBtn_Click(object sender, RoutedEventArgs e)
    {
        DiagLog.Write("ChatGPT introuvable : re-détection demandée");
        // The button stays disabled while the search runs, so overlapping retries cannot start.
        RedetectBtn.IsEnabled = false;
        // La recherche tourne hors du fil d'interface, comme dans l'aide.
        await Task.Run(() => ViewModel.RetryLocate());
        RedetectBtn.IsEnabled = true;
        RefreshAppFound();
    }

    private void NotDetectedHelpLink_Click(object sender, RoutedEventArgs e) => _ = HelpCenter.ShowNotDetectedHelpAsync();

    /// <summary>
    /// Opens the incident report for the not-found case, passing no profile.
    /// </summary>
    private void NotFoundReportLink_Click(object sender, RoutedEventArgs e)
        => _ = SignInReportDialog.ShowAsync(null, honest: false, kind: IncidentKind.NotFound);

    /// <summary>
    /// The ms-settings URI opens the Windows installed-apps settings page.
    /// </summary>
    private void OpenAppSettingsBtn_Click(object sender, RoutedEventArgs e) => OpenUrl("ms-settings:appsfeatures", "réglages Windows (applis)");

    /// <summary>
    /// Switches the main window to the add-profile page.
    /// </summary>
    private void AddProfileBtn_Click(object sender, RoutedEventArgs e) => App.Current.MainWindow.NavigateTo("add");

    /// <summary>
    /// Standard users are sent to the Pro checkout and Free users to the Standard checkout, both
    /// tagged with the "countdown" source.
    /// </summary>
    private void UpsellBuyBtn_Click(object sender, RoutedEventArgs e)
        => OpenUrl(ViewModel.License.Tier == LicenseService.LicenseTier.Standard
            ? LicenseService.ProCheckoutUrl(LicenseService.LicenseTier.Standard, "countdown")
            : LicenseService.CheckoutUrl(LicenseService.LicenseTier.Standard, "countdown"), "page d'achat (décompte)");

    private void UpsellFooterStandardLink_Click(object sender, RoutedEventArgs e)
        => OpenUrl(LicenseService.CheckoutUrl(LicenseService.LicenseTier.Standard, "footer"), "page d'achat palier=Standard (pied de page)");

    /// <summary>
    /// Passes the current tier so the Pro checkout link can depend on what the user already owns.
    /// </summary>
    private void UpsellFooterProLink_Click(object sender, RoutedEventArgs e)
        => OpenUrl(LicenseService.ProCheckoutUrl(ViewModel.License.Tier, "footer"), "page d'achat palier=Pro (pied de page)");

    private static void OpenUrl(string url, string what)
    {
        // The log line records only the label, and it is written before the attempt, so it appears
        // even when opening fails, which is silently ignored.
        DiagLog.Write("ouvert : " + what);
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    private static Button Button(string text, string? tooltip, Action click)
    {
        var b = new Button { Content = text };
        // A null tooltip leaves the button without one.
        if (tooltip != null) ToolTipService.SetToolTip(b, tooltip);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Ligne d'une liste : un texte, et son bouton à droite.</summary>
    private static Grid Row(TextBlock text, Button action)
    {
        // The given TextBlock is modified in place. The text takes the star column and the button
        // sits in the auto-width column on the right.
        text.FontSize = 12;
        text.VerticalAlignment = VerticalAlignment.Center;
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(action, 1);
        row.Children.Add(text);
        row.Children.Add(action);
        return row;
    }

    /// <summary>
    /// Looks up the key in the application resources and casts it, so each key passed here must
    /// name a Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
}

/*
 * Runs the page for creating a new profile: it builds icon and color pickers from the
 * ProfileViewModel presets, checks the typed name on every edit, and mirrors name, icon and color
 * into a live preview. It also shows either a chosen data folder or the automatic path under
 * ProfilesRoot. OnNavigatedTo must run first, because it sets ViewModel from the navigation
 * parameter, and validation, orphan listing and creation all call into it. Leftover data folders
 * reported by the view model are listed so one can be reused as the new profile's folder or
 * deleted. Create re-validates the name, passes the selections to the view model, resets the
 * fields and returns to the profiles page.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using DeskProfiles.ViewModels;
using DeskProfiles.Helpers;
using DeskProfiles.Services;

namespace DeskProfiles.Views;

public sealed partial class AddProfilePage : Page
{
    /// <summary>
    /// Index into ColorPresets; UpdatePreview wraps it with modulo before use.
    /// </summary>
    private int _selectedColor;
    /// <summary>
    /// Index into IconPresets, kept equal to the picker position because BuildIconPicker adds one
    /// item per preset in order.
    /// </summary>
    private int _selectedIcon;
    /// <summary>
    /// Null means the profile gets the automatic folder; otherwise it holds a path chosen by
    /// browsing or from the recovery list.
    /// </summary>
    private string? _customDataDir;
    /// <summary>
    /// Set by ValidateName together with CreateBtn.IsEnabled, so the two always agree.
    /// </summary>
    private bool _nameValid;

    public AddProfilePage() => InitializeComponent();

    private ViewModels.MainViewModel ViewModel { get; set; } = null!;

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // LanguageChanged is reached through the type, not an instance, so the handler is removed
        // here to stop it from updating a page that is no longer shown.
        Services.Loc.LanguageChanged -= ApplyLocalization;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        ViewModel = (ViewModels.MainViewModel)e.Parameter;
        // Removing before adding leaves exactly one subscription even if the page is navigated to
        // twice without leaving.
        Services.Loc.LanguageChanged -= ApplyLocalization;
        Services.Loc.LanguageChanged += ApplyLocalization;
        // The pickers are filled before UpdatePreview so the preview reads valid indexes. Setting
        // SelectedIndex to 0 in the builders also raises the selection handlers.
        BuildIconPicker();
        BuildColorPicker();
        ApplyLocalization();
        UpdatePreview();
        LoadOrphanDirs();
    }

    private void RefreshSignInInfo()
    {
        // An empty or blank name shows "…" in the sign-in tip instead of an empty placeholder.
        var name = NameBox.Text.Trim();
        SignInInfo.Title = Services.Loc.Get("AddSignInTipTitle");
        SignInInfo.Message = string.Format(
            Services.Loc.Get("AddSignInTipMsg"),
            string.IsNullOrEmpty(name) ? "…" : name);
    }

    private void ApplyLocalization()
    {
        // Queued on the page's dispatcher so the updates run on the UI thread. When called from
        // OnNavigatedTo, it runs only after that method has returned.
        DispatcherQueue.TryEnqueue(() =>
        {
            NameLabel.Text = Services.Loc.Get("ProfileName");
            NameBox.PlaceholderText = Services.Loc.Get("ProfileNamePlaceholder");
            NameHint.Text = Services.Loc.Get("ProfileNameHint");
            IconLabel.Text = Services.Loc.Get("IconLabel");
            ColorLabel.Text = Services.Loc.Get("ColorLabel");
            DataDirLabel.Text = Services.Loc.Get("DataDirLabel");
            DataDirDesc.Text = Services.Loc.Get("DataDirDesc");
            BrowseBtnText.Text = Services.Loc.Get("BrowseBtn");
            ClearDirBtnText.Text = Services.Loc.Get("ClearDataDir");
            CreateBtnText.Text = Services.Loc.Get("CreateProfile");
            CancelBtnText.Text = Services.Loc.Get("Cancel");
            RefreshSignInInfo();
            RecoverSectionTitle.Text = Loc.Get("RecoverSectionTitle");
            RecoverSectionDesc.Text = Loc.Get("RecoverSectionDesc");
            // Called again so the localized DataDirAuto wording is applied to the automatic path
            // text.
            RefreshDataDirBox();
        });
    }

    // ── Récupération de dossiers ─────────────────────────────────────────────

    private void LoadOrphanDirs()
    {
        // Sorted alphabetically. The whole recovery section is hidden when the view model reports
        // no leftover folders.
        var orphans = ViewModel.GetOrphanDataDirs().OrderBy(d => d).ToList();
        RecoverSection.Visibility = orphans.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;

        RecoverList.Children.Clear();
        foreach (var dir in orphans)
            RecoverList.Children.Add(BuildOrphanRow(dir));
    }

    /// <summary>
    /// Each row holds a wide button showing the folder name and full path, which selects the
    /// folder, and a narrow delete button. Both store the full path in Tag for their click
    /// handlers.
    /// </summary>
    private UIElement BuildOrphanRow(string dir)
    {
        string name = Path.GetFileName(dir);

        var useBtn = new Button
        {
            Tag                = dir,
            HorizontalAlignment     = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing     = 10,
                Children =
                {
                    new FontIcon
                    {
                        Glyph      = "\uE8B7",
                        FontSize   = 13,
                        Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Text  = name,
                                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
                            },
                            new TextBlock
                            {
                                Text       = dir,
                                FontSize   = 11,
                                Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"],
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                        },
                    },
                },
            },
        };
        useBtn.Click += OrphanDirUseBtn_Click;

        var deleteBtn = new Button
        {
            Tag = dir,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(10, 0, 10, 0),
            Content = new FontIcon
            {
                Glyph    = "\uE74D",
                FontSize = 14,
            }
        };
        ToolTipService.SetToolTip(deleteBtn, Loc.Get("DeleteSessionTitle"));
        deleteBtn.Click += OrphanDirDeleteBtn_Click;

        // The star column lets the select button take the remaining width, while the auto column
        // sizes the delete button to its icon.
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition
            { Width = GridLength.Auto });
        Grid.SetColumn(useBtn, 0);
        Grid.SetColumn(deleteBtn, 1);
        row.Children.Add(useBtn);
        row.Children.Add(deleteBtn);

        return row;
    }

    private void OrphanDirUseBtn_Click(object sender, RoutedEventArgs e)
    {
        string dir = (string)((Button)sender).Tag;
        // Selecting a recovered folder overrides both the automatic path and any folder chosen by
        // browsing.
        _customDataDir = dir;

        // Proposer le nom du profil depuis le nom du dossier si le champ est vide.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
            NameBox.Text = Path.GetFileName(dir).Replace('-', ' ').Trim();

        // Called explicitly because a name that was already filled in leaves NameBox unchanged, so
        // TextChanged does not refresh the box.
        RefreshDataDirBox();
        // The section stays hidden until LoadOrphanDirs runs again on the next navigation to this
        // page.
        RecoverSection.Visibility = Visibility.Collapsed;
    }

    private async void OrphanDirDeleteBtn_Click(object sender, RoutedEventArgs e)
    {
        string dir = (string)((Button)sender).Tag;
        string name = Path.GetFileName(dir);

        // Close is the default button, so pressing Enter cancels. Only an explicit Primary choice
        // deletes the folder.
        var dlg = new ContentDialog
        {
            Title = Loc.Get("DeleteSessionTitle"), Content = new TextBlock
            {
                Text = string.Format(Loc.Get("DeleteSessionDesc"), name),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 340
            },
            PrimaryButtonText = Loc.Get("DeleteSessionConfirm"), CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot
        };
        if (await DialogLog.ShowLoggedAsync(dlg) != ContentDialogResult.Primary) return;

        // Deletion errors are swallowed. The list is rebuilt either way, so a row disappears only
        // if the view model stops reporting that folder.
        try { Directory.Delete(dir, recursive: true); } catch { }
        LoadOrphanDirs();
    }

    /// <summary>
    /// A custom folder is shown as-is in the primary text color, with the clear button visible.
    /// Otherwise the box shows a dimmed preview of the automatic path. For example, the name "Work"
    /// gives Path.Combine(ProfilesRoot, ToSafeDirectoryName("Work")) inserted into the DataDirAuto
    /// text.
    /// </summary>
    private void RefreshDataDirBox()
    {
        if (_customDataDir is not null)
        {
            DataDirBox.Text       = _customDataDir;
            DataDirBox.Foreground = (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
            ClearDirBtn.Visibility = Visibility.Visible;
        }
        else
        {
            string name     = NameBox.Text.Trim();
            string safe     = string.IsNullOrEmpty(name) ? "…" : Models.Profile.ToSafeDirectoryName(name);
            DataDirBox.Text = string.Format(
                Services.Loc.Get("DataDirAuto"),
                string.IsNullOrEmpty(name) ? "…"
                    : Path.Combine(Models.Profile.ProfilesRoot, safe)
            );
            DataDirBox.Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"];
            ClearDirBtn.Visibility = Visibility.Collapsed;
        }
    }

    // ── Icône ─────────────────────────────────────────────────────────────────

    private void BuildIconPicker()
    {
        // Builds one 40-by-40 tile per icon preset, using the glyph in Segoe MDL2 Assets. The
        // tile's position is the index later stored in _selectedIcon.
        IconPicker.Items.Clear();
        var cardBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ControlFillColorDefaultBrush"];
        var iconBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
        foreach (var (glyph, _) in ViewModels.ProfileViewModel.IconPresets)
        {
            var border = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 40, Height = 40,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                Background = cardBrush,
                Child = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = glyph,
                    FontSize = 20,
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe MDL2 Assets"),
                    Foreground = iconBrush,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
                }
            };
            IconPicker.Items.Add(border);
        }
        if (IconPicker.Items.Count > 0) IconPicker.SelectedIndex = 0;
    }

    // ── Couleur ───────────────────────────────────────────────────────────────

    private void BuildColorPicker()
    {
        ColorPicker.Items.Clear();
        // Builds one round swatch per color preset, filled with the card color and ringed with the
        // accent color. A corner radius of 99 on a 28-pixel square yields a full circle.
        foreach (var (accentHex, cardHex) in ViewModels.ProfileViewModel.ColorPresets)
        {
            var accent = ParseHex(accentHex);
            var card   = ParseHex(cardHex);

            var border = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 28, Height = 28,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(99),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(card),
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(accent),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(2)
            };
            ColorPicker.Items.Add(border);
        }
        if (ColorPicker.Items.Count > 0) ColorPicker.SelectedIndex = 0;
    }

    // ── Validation du nom ────────────────────────────────────────────────────

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        string raw = NameBox.Text;
        string cleaned = ProfileNameValidator.FilterInput(raw);
        if (raw != cleaned)
        {
            // If the filter drops characters, the caret moves back by the number removed. For
            // example, one character dropped with the caret at 5 moves it to 4. Math.Max keeps the
            // caret from going below 0.
            int cursor = NameBox.SelectionStart;
            NameBox.Text = cleaned;
            NameBox.SelectionStart = Math.Max(0, cursor - (raw.Length - cleaned.Length));
        }

        // The counter shows the trimmed length against the validator's maximum, so leading and
        // trailing spaces are not counted.
        CharCount.Text = $"{cleaned.Trim().Length}/{ProfileNameValidator.MaxLength}";

        // Validation, preview, data-folder text and sign-in tip all read the new text, so each one
        // is refreshed on every edit.
        ValidateName(cleaned);
        UpdatePreview();
        RefreshDataDirBox();
        RefreshSignInInfo();
    }

    private void ValidateName(string raw)
    {
        // Maps each validator result to a message, a color and a validity flag. Empty shows the
        // neutral hint rather than an error, and only Valid enables Create.
        var result = ProfileNameValidator.Validate(raw, ViewModel.GetExistingNames());
        (string msg, bool isError, bool valid) = result switch
        {
            ProfileNameValidator.Result.Valid        => (Loc.Get("NameOk"),           false, true),
            ProfileNameValidator.Result.Empty        => (Loc.Get("ProfileNameHint"),   false, false),
            ProfileNameValidator.Result.TooShort     => (Loc.Get("ErrTooShort"),       true,  false),
            ProfileNameValidator.Result.TooLong      => (Loc.Get("ErrTooLong"),        true,  false),
            ProfileNameValidator.Result.InvalidChars => (Loc.Get("ErrInvalidChars"),   true,  false),
            ProfileNameValidator.Result.Reserved     => (Loc.Get("ErrReserved"),       true,  false),
            ProfileNameValidator.Result.Duplicate    => (Loc.Get("ErrDuplicate"),      true,  false),
            _                                        => (string.Empty,                false, false),
        };

        NameHint.Text = msg;
        // Errors are shown in a fixed dark red and a valid name in a fixed dark green. Empty and
        // unknown results use the theme's secondary text brush.
        NameHint.Foreground = isError
            ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xA3, 0x2D, 0x2D))
            : result == ProfileNameValidator.Result.Valid
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x27, 0x50, 0x0A))
                : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

        _nameValid           = valid;
        CreateBtn.IsEnabled  = valid;
    }

    private void IconPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 while nothing is selected, for example after the items are cleared,
        // so the index falls back to the first preset.
        _selectedIcon = IconPicker.SelectedIndex >= 0 ? IconPicker.SelectedIndex : 0;
        UpdatePreview();
    }

    private void ColorPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedColor = ColorPicker.SelectedIndex >= 0 ? ColorPicker.SelectedIndex : 0;
        UpdatePreview();
    }

    private void IconPicker_ItemClick(object sender, ItemClickEventArgs e) { }
    private void ColorPicker_ItemClick(object sender, ItemClickEventArgs e) { }

    private async void BrowseBtn_Click(object sender, RoutedEventArgs e)
    {
        // In a desktop WinUI app, the folder picker must be tied to the main window's handle
        // before it is shown.
        var hwnd   = WindowNative.GetWindowHandle(App.Current.MainWindow);
        var picker = new Windows.Storage.Pickers.FolderPicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
        picker.FileTypeFilter.Add("*");

        var folder = await picker.PickSingleFolderAsync();
        // Cancelling the picker returns null and keeps the previous choice unchanged.
        if (folder is null) return;

        _customDataDir = folder.Path;
        RefreshDataDirBox();
    }

    private void ClearDirBtn_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the automatic folder derived from the name.
        _customDataDir = null;
        RefreshDataDirBox();
    }

    private void UpdatePreview()
    {
        var name     = NameBox.Text.Trim();

        PreviewName.Text = string.IsNullOrEmpty(name) ? "…" : name;

        // The modulo keeps any stored index inside the preset arrays.
        var (accentHex, cardHex) = ViewModels.ProfileViewModel.ColorPresets[_selectedColor % ViewModels.ProfileViewModel.ColorPresets.Length];
        var icon                 = ViewModels.ProfileViewModel.IconPresets[_selectedIcon % ViewModels.ProfileViewModel.IconPresets.Length].Glyph;

        var accentBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(ParseHex(accentHex));
        var cardBrush   = new Microsoft.UI.Xaml.Media.SolidColorBrush(ParseHex(cardHex));

        PreviewIconBg.Background = cardBrush;
        PreviewIcon.Text        = icon;
        PreviewIcon.Foreground  = accentBrush;
    }

    private void CreateBtn_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        // Re-checks the trimmed name against the current existing names rather than relying on the
        // enabled state of the button.
        if (ProfileNameValidator.Validate(name, ViewModel.GetExistingNames()) != ProfileNameValidator.Result.Valid)
            return;

        DeskProfiles.Services.DiagLog.Write($"nouveau profil '{name}' créé depuis la page Nouveau profil");
        ViewModel.AddProfile(name, _selectedColor, _selectedIcon, _customDataDir);
        // Clearing the name raises TextChanged, which resets the hint, preview and counter.
        // _customDataDir is then cleared so the next visit starts on the automatic folder.
        NameBox.Text = string.Empty;
        _customDataDir = null;
        App.Current.MainWindow?.NavigateTo("profiles");
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        App.Current.MainWindow?.NavigateTo("profiles");
    }

    /// <summary>
    /// Reads the first three two-digit hex pairs after an optional leading '#' as red, green and
    /// blue, with full opacity. For example, "#1E90FF" gives 30, 144 and 255. Characters beyond six
    /// are ignored, and fewer than six make the range slice throw.
    /// </summary>
    private static Windows.UI.Color ParseHex(string hex)
    {
        hex = hex.TrimStart('#');
        return Windows.UI.Color.FromArgb(255,
            Convert.ToByte(hex[..2], 16),
            Convert.ToByte(hex[2..4], 16),
            Convert.ToByte(hex[4..6], 16));
    }
}

/*
 * Shows a small, borderless, always-on-top palette window for picking a profile by name from the
 * keyboard. Every text change rebuilds the list from the view model's profiles and selects the
 * first match. Arrow keys move the selection with wraparound, Enter acts on the selected row, and
 * Escape closes the window. Picking a row, Escape and loss of focus all close the window through a
 * single guarded path. Each list row carries its ProfileViewModel in Tag, which is how a click or
 * Enter finds the profile.
 */
using DeskProfiles.Services;
using DeskProfiles.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT.Interop;

namespace DeskProfiles.Views;

/// <summary>
/// Palette ouverte par son raccourci (Pro) : une recherche au-dessus des profils. Taper filtre,
/// ↑↓ déplacent, Entrée met au premier plan un profil lancé ou lance un profil arrêté (comme le
/// raccourci d'un profil) ; Entrée, Échap ou la perte du focus ferment la palette.
/// </summary>
public sealed class SwitcherWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly TextBox _search = new();
    private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 360 };
    /// <summary>
    /// Set on the first close so that later close triggers, such as the deactivation that follows
    /// closing, do nothing.
    /// </summary>
    private bool _closing;

    public SwitcherWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = Loc.Get("SwitcherTitle");

        _search.PlaceholderText = Loc.Get("SwitcherPlaceholder");
        _search.TextChanged += (_, _) => Refill();
        _search.PreviewKeyDown += OnKey;
        _list.IsItemClickEnabled = true;
        // Rows are the built elements themselves, so the profile is read back from the clicked
        // element's Tag.
        _list.ItemClick += (_, e) => Open(((FrameworkElement)e.ClickedItem).Tag as ProfileViewModel);

        var root = new StackPanel { Spacing = 8, Padding = new Thickness(12) };
        root.Children.Add(_search);
        root.Children.Add(_list);
        Content = new Border
        {
            Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
            Child = root
        };
        Refill();

        // Petite fenêtre sans bordure ni barre de titre, toujours devant, centrée.
        try
        {
            // Any failure while shaping or placing the window is ignored, and the window keeps its
            // default frame.
            var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
            appWindow.Resize(new Windows.Graphics.SizeInt32(460, 420));
            if (appWindow.Presenter is OverlappedPresenter p)
            {
                p.SetBorderAndTitleBar(false, false);
                p.IsResizable = false;
                p.IsAlwaysOnTop = true;
            }
            var area = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            // Centred horizontally and placed a quarter of the way down the work area; for a
            // 1920-wide area at X 0, X is (1920 - 460) / 2 = 730.
            appWindow.Move(new Windows.Graphics.PointInt32(area.X + (area.Width - 460) / 2, area.Y + area.Height / 4));
        }
        catch { }

        Activated += (_, e) =>
        {
            // Focus loss closes the palette; any other activation puts the caret in the search box
            // so typing works at once.
            if (e.WindowActivationState == WindowActivationState.Deactivated) CloseOnce("focus perdu");
            else _search.Focus(FocusState.Programmatic);
        };
        DiagLog.Write("palette : ouverte");
    }

    private void Refill()
    {
        // An empty filter matches every name, because Contains with an empty string is true, so
        // the whole list shows.
        string filter = _search.Text.Trim();
        _list.Items.Clear();
        foreach (var pvm in _vm.Profiles.Where(p => p.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)))
            _list.Items.Add(Row(pvm));
        // The first match is preselected so Enter works without touching the arrows.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private static FrameworkElement Row(ProfileViewModel pvm)
    {
        var name = new TextBlock { Text = pvm.Name, VerticalAlignment = VerticalAlignment.Center };
        var status = new TextBlock
        {
            Text = pvm.StatusLabel, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources[pvm.IsRunning ? "AccentTextFillColorPrimaryBrush" : "TextFillColorTertiaryBrush"]
        };
        var row = ProfilesPage.BadgeRow(ProfilesPage.ProfileBadge(pvm, 28, 14, 6), name, status, 10);
        row.Tag = pvm;
        return row;
    }

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        int count = _list.Items.Count;
        switch (e.Key)
        {
            case VirtualKey.Down when count > 0:
                // Wraps around: in a 3-row list, Down from index 2 gives (2 + 1) % 3 = 0.
                _list.SelectedIndex = (_list.SelectedIndex + 1) % count;
                break;
            case VirtualKey.Up when count > 0:
                // Adding count keeps the value non-negative: Up from index 0 in 3 rows gives (0 -
                // 1 + 3) % 3 = 2.
                _list.SelectedIndex = (_list.SelectedIndex - 1 + count) % count;
                break;
            case VirtualKey.Enter:
                // With no rows or no selection this passes null, and Open then does nothing.
                Open((_list.SelectedItem as FrameworkElement)?.Tag as ProfileViewModel);
                break;
            case VirtualKey.Escape:
                CloseOnce("Échap");
                break;
            default:
                // Other keys return without setting Handled, so they reach the search box as typed
                // text.
                return;
        }
        e.Handled = true;
    }

    private void Open(ProfileViewModel? pvm)
    {
        if (pvm == null) return;
        DiagLog.Write($"palette : profil '{pvm.Name}' (running={pvm.IsRunning})");
        // The palette closes before the profile is focused or launched.
        CloseOnce("profil choisi");
        if (pvm.IsRunning) _vm.FocusNotifyingFailure(pvm);
        else _vm.LaunchNotifyingFailure(pvm);
    }

    private void CloseOnce(string why)
    {
        if (_closing) return;
        _closing = true;
        DiagLog.Write("palette : fermée (" + why + ")");
        Close();
    }
}

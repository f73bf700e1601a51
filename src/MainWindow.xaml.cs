/*
 * Hosts the app's main window. The constructor wires the native AppWindow, a custom title bar, the
 * tray icon, localization, footer refresh and licence dialogs, then opens the profiles tab.
 * Closing or minimizing hides the window to the tray; only QuitApp sets _forceClose, so only its
 * Close really ends the window. Both the tab radio buttons and NavigateTo drive ContentFrame, and
 * _suppressTabEvent keeps a programmatic tab check from navigating twice. Work coming from tray
 * callbacks, language changes, view-model notifications and the Activated handlers is queued on
 * DispatcherQueue before it touches XAML.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Diagnostics;
using DeskProfiles.Services;
using DeskProfiles.ViewModels;
using DeskProfiles.Views;
using WinRT.Interop;

namespace DeskProfiles;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Raised only while NavigateTo sets IsChecked, so that Tab_Checked ignores any Checked event
    /// the change raises and the frame does not navigate a second time.
    /// </summary>
    private bool _suppressTabEvent;
    private AppWindow _appWindow;
    /// <summary>
    /// Null if the presenter is not an OverlappedPresenter; every use goes through ?., so minimize
    /// and restore checks then do nothing.
    /// </summary>
    private OverlappedPresenter _presenter;
    /// <summary>
    /// Set from the moment a minimized state is seen until the queued Hide has run, so further
    /// Changed events in that gap do not queue a second Hide.
    /// </summary>
    private bool _hidingOnMinimize;
    /// <summary>
    /// Set only by QuitApp; while it is false, OnWindowClosing cancels every close and hides the
    /// window instead.
    /// </summary>
    private bool _forceClose;

    /// <summary>
    /// Inline logo that InitIconsAsync tries first; the ICO file under Assets is used only if this
    /// fails to load.
    /// </summary>
    private const string LogoSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 200 200\"><rect x=\"47\" y=\"22\" width=\"143\" height=\"109\" rx=\"15\" fill=\"#1E2A38\"/><rect x=\"29\" y=\"46\" width=\"143\" height=\"109\" rx=\"15\" fill=\"#34495E\"/><rect x=\"10\" y=\"70\" width=\"143\" height=\"109\" rx=\"15\" fill=\"#5D7A99\"/><rect x=\"10\" y=\"70\" width=\"143\" height=\"24\"  rx=\"15\" fill=\"#4E6A87\"/><rect x=\"10\" y=\"83\" width=\"143\" height=\"11\"  fill=\"#4E6A87\"/><circle cx=\"31\" cy=\"82\" r=\"5\" fill=\"white\" fill-opacity=\"0.35\"/><circle cx=\"47\" cy=\"82\" r=\"5\" fill=\"white\" fill-opacity=\"0.35\"/><circle cx=\"63\" cy=\"82\" r=\"5\" fill=\"white\" fill-opacity=\"0.35\"/><path d=\"M 68,114 V 158 H 80 A 22,22 0 0 0 80,114 Z\" fill=\"none\" stroke=\"white\" stroke-opacity=\"0.92\" stroke-width=\"12\" stroke-linejoin=\"round\"/></svg>";

    public MainWindow()
    {
        InitializeComponent();

        // The native handle is needed both for the AppWindow lookup and for the tray icon created
        // below.
        var hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        _presenter = _appWindow.Presenter as OverlappedPresenter;

        // AppWindow sizes are in physical pixels, so the visible size depends on display scaling.
        _appWindow.Resize(new Windows.Graphics.SizeInt32(600, 540));
        _appWindow.Title = "DeskProfiles";

        // Custom title bar: we drag via our header.
        _appWindow.TitleBar.ExtendsContentIntoTitleBar = true;
        // HeaderGrid becomes the drag region; UpdateHeaderPadding keeps its content clear of the
        // caption buttons.
        SetTitleBar(HeaderGrid);
        // Transparent caption buttons let the header background show through behind them.
        _appWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
        _appWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;

        // The taskbar icon does not always appear on activation : re-apply it (with small+big sizes)
        // once, to guarantee it is visible in the taskbar.
        this.Activated += OnWindowFirstActivatedIcon;

        // Logo loaded asynchronously (SVG, ICO as fallback).
        this.Activated += OnWindowFirstActivated;

        // System tray icon.
        TrayIcon = new TrayIconService(hwnd);
        // ShowWindow and QuitApp are handed to the tray as callbacks, so they may run off the UI
        // thread; both queue their XAML work on DispatcherQueue.
        TrayIcon.Initialize(ViewModel, ShowWindow, QuitApp);
        TrayIcon.OnWindowAttention = ViewModel.NotifyWindowAttention;

        // Close = hide in the tray (except QuitApp).
        _appWindow.Changed += OnAppWindowChanged;
        // Closed fires before the window goes away, so setting Handled in OnWindowClosing cancels
        // the close.
        this.Closed += OnWindowClosing;

        // Localization
        Loc.LanguageChanged += ApplyLocalization;

        // The footer status bar stays in sync with the background checks.
        ViewModel.PropertyChanged += (_, e) =>
        {
            // Only the two status texts trigger a refresh. It is queued because the notification
            // can come from a background check on another thread.
            if (e.PropertyName == nameof(MainViewModel.AppStatusText)
                || e.PropertyName == nameof(MainViewModel.InstanceStatusText))
                DispatcherQueue.TryEnqueue(RefreshStatusBar);
        };

        // The ViewModel (a service) tells us : if the limit is reached, no new instance can be added,
        // and at startup, if the kept licence is no longer eligible (refund).
        ViewModel.ParallelLimitReached += OnParallelLimitReached;
        ViewModel.LicenseRevoked += OnLicenseRevoked;

        // Apply initial language
        ApplyLocalization();

        // Initial tab
        NavigateTo("profiles");
        TabProfiles.IsChecked = true;
    }

    /// <summary>
    /// Read from App on each access; the window keeps no copy of the view model.
    /// </summary>
    private MainViewModel ViewModel => App.Current.ViewModel;
    /// <summary>
    /// Assigned in the constructor before any handler can use it; null! only satisfies the nullable
    /// checker.
    /// </summary>
    public TrayIconService TrayIcon { get; private set; } = null!;

    // ---- Lifecycle: hide/show ----

    public void ShowWindow()
    {
        // May be called from another thread : marshal to the UI thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            // A minimized window is restored first so that it reappears in its normal state rather
            // than staying minimized after Show.
            if (_presenter?.State == OverlappedPresenterState.Minimized)
                _presenter.Restore();

            _appWindow?.Show();
            _presenter?.Restore();
            this.Activate();
        });
    }

    private void QuitApp()
    {
        // Logs how many profiles are still running before they are stopped.
        DiagLog.Write($"quitter : demandé depuis l'icône de notification (instances={ViewModel.Profiles.Count(p => p.IsRunning)})");
        // Instances are stopped and the clean exit recorded synchronously, before the queued close
        // below runs.
        ViewModel.KillAllNonDefaultFreeInstances();
        CrashForensics.MarkCleanExit();
        // The tray icon is disposed and _forceClose set on the UI thread just before Close, so
        // OnWindowClosing lets this one close through.
        DispatcherQueue.TryEnqueue(() =>
        {
            TrayIcon?.Dispose();
            _forceClose = true;
            this.Close();
        });
    }

    // On close (X or QuitApp), hide instead of closing (except QuitApp triggering the real close).
    private void OnWindowClosing(object sender, WindowEventArgs args)
    {
        if (_forceClose) return;
        // Marking the event handled cancels the close; the window is hidden and the app keeps
        // running in the tray.
        args.Handled = true;
        _appWindow?.Hide();
    }

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Example: the user clicks minimize, State becomes Minimized, the flag is set and a Hide
        // is queued; the flag clears only once that Hide has run.
        if (!_hidingOnMinimize && _presenter?.State == OverlappedPresenterState.Minimized)
        {
            // Minimizing = hide completely (like everything in the tray).
            _hidingOnMinimize = true;
            DispatcherQueue.TryEnqueue(() =>
            {
                _appWindow?.Hide();
                _hidingOnMinimize = false;
            });
        }

        // Runs on every AppWindow change, so resizes and scale changes re-measure the
        // caption-button inset.
        UpdateHeaderPadding();
    }

    private void UpdateHeaderPadding()
    {
        if (_appWindow is null) return;
        // RightInset is in physical pixels while Padding is in effective pixels, hence the
        // division; an inset of 276 at scale 1.5 gives 184, for a right padding of 192. Before
        // XamlRoot exists the scale defaults to 1.
        double scale = HeaderGrid.XamlRoot?.RasterizationScale ?? 1.0;
        double rightInset = _appWindow.TitleBar.RightInset / scale;
        HeaderGrid.Padding = new Thickness(16, 10, rightInset + 8, 10);
    }

    // ---- Navigation ----

    public void NavigateTo(string tag)
    {
        DiagLog.Write("onglet : " + tag + " (ouvert par l'application)");
        _suppressTabEvent = true;
        // Unknown tags navigate nowhere and leave the tab selection unchanged.
        switch (tag)
        {
            case "profiles":
                ContentFrame.Navigate(typeof(ProfilesPage), ViewModel);
                TabProfiles.IsChecked = true;
                break;
            case "add":
                ContentFrame.Navigate(typeof(AddProfilePage), ViewModel);
                TabAdd.IsChecked = true;
                break;
            case "settings":
                ContentFrame.Navigate(typeof(SettingsPage), ViewModel);
                TabSettings.IsChecked = true;
                break;
        }
        _suppressTabEvent = false;
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppressTabEvent) return;
        // Each tab's Tag must be one of the three strings below; any other value does nothing.
        var tag = (string)((RadioButton)sender).Tag;
        DiagLog.Write("onglet : " + tag);
        switch (tag)
        {
            case "profiles":
                ContentFrame.Navigate(typeof(ProfilesPage), ViewModel);
                break;
            case "add":
                ContentFrame.Navigate(typeof(AddProfilePage), ViewModel);
                break;
            case "settings":
                ContentFrame.Navigate(typeof(SettingsPage), ViewModel);
                break;
        }
    }

    // ---- Localization ----

    private void ApplyLocalization()
    {
        // The LanguageChanged event may fire from another thread:
        // we re-marshal onto the UI thread for any XAML access.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Runs once at construction and again on every Loc.LanguageChanged; it ends with
            // RefreshStatusBar so the footer and tray tooltip are rebuilt from the view model at
            // the same time.
            AppTitle.Text = Loc.Get("AppName");
            TabProfilesText.Text = Loc.Get("Profiles");
            TabAddText.Text = Loc.Get("NewProfile");
            TabSettingsText.Text = Loc.Get("Settings");
            LangTooltip.Content = Loc.Get("Tooltip_Language");
            LangLabel.Text = Loc.CurrentLang.ToUpper();
            HelpLabel.Text = Loc.Get("HelpTooltip");
            HelpTooltip.Content = Loc.Get("HelpMenuTooltip");
            AutomationProperties.SetName(HelpBtn, Loc.Get("HelpMenuTooltip"));
            HelpOnboardingItem.Text = Loc.Get("HelpMenuOnboarding");
            HelpTroubleItem.Text = Loc.Get("HelpMenuTrouble");
            HelpContactItem.Text = Loc.Get("HelpMenuContact");
            RefreshStatusBar();
        });
    }

    // ---- Status bar (footer) : application and instance status ----

    private void RefreshStatusBar()
    {
        // Must run on the UI thread: it is reached from ApplyLocalization's queued block or
        // through TryEnqueue from the property-change handler.
        AppStatusText.Text = ViewModel.AppStatusText;
        InstanceStatusText.Text = ViewModel.InstanceStatusText;
        // Both the glyph and the colour depend only on AppFound.
        AppStatusIcon.Glyph = ViewModel.AppFound ? "\uE73E" : "\uE783";
        AppStatusIcon.Foreground = new SolidColorBrush(ViewModel.AppFound
            ? Windows.UI.Color.FromArgb(255, 39, 80, 10)     // Valid
            : Windows.UI.Color.FromArgb(255, 163, 45, 45));  // Error

        // The tray tooltip mirrors the instance status shown in the footer.
        TrayIcon?.UpdateTooltip("DeskProfiles · " + ViewModel.InstanceStatusText);
    }

    // ---- Licences ----

    private void OnParallelLimitReached()
    {
        var tier = ViewModel.License.Tier;
        // The Standard tier is offered an upgrade to Pro. Any other tier gets the base purchase
        // dialog plus a link to buy Pro directly.
        bool buyPro = tier == LicenseService.LicenseTier.Standard;

        object content;
        if (buyPro)
        {
            content = new TextBlock
            {
                Text = Loc.Get("PaywallDescStandard") + "\n\n" + Loc.Get("UpgradeFromStandardHint"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"]
            };
        }
        else
        {
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock
            {
                Text = Loc.Get("PaywallDesc"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
            var buyBtn = new HyperlinkButton { Content = Loc.Get("PaywallBuyPro"), Padding = new Thickness(0) };
            buyBtn.Click += (_, _) =>
            {
                try
                {
                    // Launching the URL through the shell opens it in the default browser; a
                    // launch failure is ignored so the dialog stays usable.
                    Process.Start(new ProcessStartInfo(LicenseService.GumroadProductUrlPro) { UseShellExecute = true });
                }
                catch { }
            };
            panel.Children.Add(buyBtn);
            content = panel;
        }

        // ContentDialog in a desktop window needs a XamlRoot to show; ContentFrame's is used.
        var dialog = new ContentDialog
        {
            Title = Loc.Get(buyPro ? "PaywallTitleStandard" : "PaywallTitle"),
            Content = content,
            PrimaryButtonText = Loc.Get(buyPro ? "UpgradeToPro" : "PaywallBuy"),
            SecondaryButtonText = Loc.Get("PaywallHaveKey"),
            CloseButtonText = Loc.Get("PaywallLater"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = ContentFrame.XamlRoot
        };
        DiagLog.Write($"paywall : limite atteinte, palier={tier} sessions={ViewModel.ActiveCountForLog}");
        DialogLog.LogOpened(dialog);
        // Measures how long the dialog stayed open; the time is passed to DialogLog on close.
        var sw = Stopwatch.StartNew();
        dialog.ShowAsync().Completed = (op, _) =>
        {
            // The result is handled through DispatcherQueue so that NavigateTo touches XAML on the
            // UI thread wherever Completed runs.
            DispatcherQueue.TryEnqueue(() =>
            {
                var r = op.GetResults();
                DialogLog.LogClosed(dialog, r, sw.Elapsed);
                if (r == ContentDialogResult.Primary)
                {
                    // Primary opens a checkout URL built for a Standard-to-Pro upgrade from the
                    // paywall, or the base product URL for other tiers; Secondary opens settings
                    // so a key can be entered; Close does nothing.
                    string url = buyPro ? LicenseService.ProCheckoutUrl(LicenseService.LicenseTier.Standard, "paywall") : LicenseService.GumroadProductUrl;
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                }
                else if (r == ContentDialogResult.Secondary)
                {
                    NavigateTo("settings");
                }
            });
        };
    }

    private void OnLicenseRevoked()
    {
        // Same flow as the paywall but with fixed texts: Primary opens the purchase page,
        // Secondary opens settings, Close does nothing.
        var dialog = new ContentDialog
        {
            Title = Loc.Get("LicenseRevokedTitle"),
            Content = new TextBlock
            {
                Text = Loc.Get("LicenseRevokedDesc"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"]
            },
            PrimaryButtonText = Loc.Get("PaywallBuy"),
            SecondaryButtonText = Loc.Get("PaywallHaveKey"),
            CloseButtonText = Loc.Get("PaywallLater"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = ContentFrame.XamlRoot
        };
        DiagLog.Write("licence révoquée (remboursement / contestation) : dialogue affiché");
        DialogLog.LogOpened(dialog);
        var sw = Stopwatch.StartNew();
        dialog.ShowAsync().Completed = (op, _) =>
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                var r = op.GetResults();
                DialogLog.LogClosed(dialog, r, sw.Elapsed);
                if (r == ContentDialogResult.Primary)
                {
                    try { Process.Start(new ProcessStartInfo(LicenseService.GumroadProductUrl) { UseShellExecute = true }); }
                    catch { }
                }
                else if (r == ContentDialogResult.Secondary)
                {
                    NavigateTo("settings");
                }
            });
        };
    }

    // ---- Handlers ----

    private void LangBtn_Click(object sender, RoutedEventArgs e)
    {
        // The flyout opens automatically; it's the items' Click events that do the real work
    }

    private void HelpOnboardingItem_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click returns at once while the flow runs on its own.
        _ = OnboardingFlow.RunAsync(ViewModel, fromMenu: true);
    }

    private void HelpTroubleItem_Click(object sender, RoutedEventArgs e)
    {
        _ = HelpCenter.ShowTroubleAsync();
    }

    private void HelpContactItem_Click(object sender, RoutedEventArgs e)
    {
        _ = ContactDialog.ShowAsync();
    }

    private void LangItem_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the language code, which is also shown upper-cased on the language button.
        var lang = (string)(sender as MenuFlyoutItem).Tag;
        ViewModel.SetLanguage(lang);
        LangLabel.Text = lang.ToUpper();

        // Re-navigate to the current page so it picks up the new language
        if (ContentFrame.Content is ProfilesPage) NavigateTo("profiles");
        else if (ContentFrame.Content is AddProfilePage) NavigateTo("add");
        else if (ContentFrame.Content is SettingsPage) NavigateTo("settings");
    }

    private async void OnWindowFirstActivated(object sender, WindowActivatedEventArgs args)
    {
        // Unsubscribing first makes this run only on the first activation, even though the await
        // below yields back to the event loop.
        Activated -= OnWindowFirstActivated;
        DiagLog.Write("startup fenêtre activée");

        // Compute the TitleBar inset once the window has its actual size
        UpdateHeaderPadding();

        // Logs which logo source ended up in use: svg, ico or none.
        await InitIconsAsync();
        DiagLog.Write("startup logo : " + (AppLogoImage.Source is SvgImageSource ? "svg" : (AppLogoImage.Source != null ? "ico" : "aucun")));
    }

    private async System.Threading.Tasks.Task InitIconsAsync()
    {
        try
        {
            // Load the logo as an SVG.
            byte[] svgBytes = System.Text.Encoding.UTF8.GetBytes(LogoSvg);
            // SvgImageSource loads from a stream, so the markup is written to an in-memory one.
            // DetachStream keeps the stream open when the writer is disposed, and Seek(0) rewinds
            // it before reading.
            var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            using (var writer = new Windows.Storage.Streams.DataWriter(stream))
            {
                writer.WriteBytes(svgBytes);
                await writer.StoreAsync();
                writer.DetachStream();
            }
            stream.Seek(0);
            var svg = new SvgImageSource();
            // A status other than Success falls through to the ICO, just as an exception does.
            if (await svg.SetSourceAsync(stream) == SvgImageSourceLoadStatus.Success)
            {
                AppLogoImage.Source = svg;
                return;
            }
        }
        catch { /* fallback: the ICO below */ }

        try
        {
            string icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            // If the ICO is missing as well, the logo stays empty.
            if (File.Exists(icoPath))
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(icoPath);
                using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
                var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                await image.SetSourceAsync(stream);
                AppLogoImage.Source = image;
            }
        }
        catch { }
    }

    // The taskbar icon does not always appear on activation : re-apply it (small+big)
    // once, via the native HWND, when the window opens.
    private void OnWindowFirstActivatedIcon(object sender, WindowActivatedEventArgs args)
    {
        // Removed on first activation so the icon is applied only once.
        Activated -= OnWindowFirstActivatedIcon;
        string icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (!File.Exists(icoPath)) return;
        nint hwnd = WindowNative.GetWindowHandle(this);
        // The same ICO is loaded at 16×16 for the small icon and 32×32 for the big one; a zero
        // handle means loading failed and that size is skipped.
        nint hSmall = LoadImage(0, icoPath, IMAGE_ICON, 16, 16, LR_LOADFROMFILE);
        nint hBig = LoadImage(0, icoPath, IMAGE_ICON, 32, 32, LR_LOADFROMFILE);
        if (hSmall != 0) SendMessage(hwnd, WM_SETICON, ICON_SMALL, hSmall);
        if (hBig != 0) SendMessage(hwnd, WM_SETICON, ICON_BIG, hBig);
    }

    // ---- Native Win32 API ----

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "LoadImage")]
    private static extern nint LoadImage(nint hinst, string lpszName, uint uType, int cx, int cy, uint fuLoad);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);
    /// <summary>
    /// Values of the Win32 constants of the same names, used by LoadImage and WM_SETICON.
    /// </summary>
    private const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x00000010, WM_SETICON = 0x0080;
    private static readonly nint ICON_SMALL = 0, ICON_BIG = 1;
}

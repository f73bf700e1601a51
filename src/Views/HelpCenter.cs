using System.Diagnostics;
using DeskProfiles.Services;
using DeskProfiles.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DeskProfiles.Views;

/// <summary>
/// Everything visible that is not (yet) in the window or in the tray menu:
/// the help of the options screen, the troubleshooting guide, and the routing
/// of probable causes (not launched, not found yet) to what actually fixes
/// them (another search, the Store, feedback).
/// </summary>
static class HelpCenter
{
    private const string StoreProductId = "STORE_PRODUCT_ID";

    private static XamlRoot Root => App.Current.MainWindow.Content.XamlRoot;
    private static MainViewModel VM => App.Current.ViewModel;

    /// <summary>
    /// Shows a dialog on the main window after a short delay; answers None
    /// when it cannot be shown.
    /// </summary>
    public static async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        // The pause lets a dialog that is just closing finish closing, since a second dialog
        // opened while one is still on screen makes the show call throw.
        await Task.Delay(200);
        if (dialog.XamlRoot == null)
        {
            // A dialog needs the XamlRoot of a window before it can be shown; one already set by
            // the caller is kept.
            dialog.XamlRoot = Root;
        }
        try
        {
            return await dialog.ShowLoggedAsync();
        }
        catch (Exception)
        {
            // No way to show a dialog (another one already on screen):
            // answered as if it had been dismissed.
            return ContentDialogResult.None;
        }
    }

    /// <summary>Closes a dialog still on screen, whoever opened it, and waits for its answer.</summary>
    public static async Task CloseBusyAsync(ContentDialog dialog, Task showing)
    {
        // Up to 50 tries of 100 ms each, about five seconds in all: Hide is repeated because a
        // dialog hidden before it has actually opened still appears afterwards.
        for (int i = 0; i < 50 && !showing.IsCompleted; i++)
        {
            dialog.Hide();
            await Task.WhenAny(showing, Task.Delay(100));
        }
    }

    private static TextBlock Wrap(string text, double maxWidth = 440)
        => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = maxWidth };

    private static Microsoft.UI.Xaml.Media.Brush Res(string key)
        => (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key];

    // --- The application in the Store (install, or check that a version exists) ---

    /// <summary>The application in the Microsoft Store, in the Store itself when it is installed.</summary>
    public static void OpenStoreListing()
    {
        try
        {
            // The ms-windows-store scheme only opens when the Store app handles it; without
            // UseShellExecute, Process.Start would try to run the URI as a file.
            Process.Start(new ProcessStartInfo($"ms-windows-store://pdp/?ProductId={StoreProductId}") { UseShellExecute = true });
            return;
        }
        catch (Exception ex)
        {
            DiagLog.Write("store : application Store indisponible (" + ex.Message + "), repli web");
        }
        try
        {
            // Web fallback for the same product when the Store scheme could not be opened; a
            // failure here is only logged, so the caller never sees an exception.
            Process.Start(new ProcessStartInfo($"https://apps.microsoft.com/detail/{StoreProductId}") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DiagLog.Write("store : ouverture web impossible (" + ex.Message + ")");
        }
    }

    // --- One sign-in window at a time ---

    /// <summary>
    /// Asks before launching while another account is still signing in in its
    /// own window: the text box of that window is wiped by what it is asked to
    /// paste. True to go ahead; nothing is asked when nothing is pending.
    /// </summary>
    public static async Task<bool> ConfirmLaunchAsync(ProfileViewModel target)
    {
        // Null when no other profile is signing in, and then there is nothing to ask.
        ProfileViewModel? other = VM.FindPendingSignIn(target);
        if (other == null)
        {
            return true;
        }
        var dialog = new ContentDialog
        {
            Title = string.Format(Loc.Get("OneSignInTitle"), other.Name),
            Content = Wrap(string.Format(Loc.Get("OneSignInMsg"), other.Name, target.Name)),
            PrimaryButtonText = Loc.Get("OneSignInContinue"),
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        bool go = await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
        DiagLog.Write($"connexion : '{target.Name}' pendant celle de '{other.Name}' → {(go ? "lancé quand même" : "annulé")}");
        return go;
    }

    // --- Troubleshooting guide ---

    /// <summary>
    /// Starts from the symptoms the customer sees, not from their technical
    /// diagnosis, so they recognise their own problem. Each symptom routes to
    /// what actually fixes it rather than publishing a list of causes.
    /// </summary>
    public static async Task ShowTroubleAsync()
    {
        (string LabelKey, string Id)[] symptoms =
        {
            ("Sym_LaunchNothing", "launch"),
            ("Sym_NotDetected", "notfound"),
            ("Sym_FirstAccountOffered", "firstaccount"),
            ("Sym_SameProfile", "same"),
            ("Sym_SignInStuck", "stuck"),
            ("Sym_Limit15", "limit"),
            ("Sym_Other", "other"),
        };

        // Stays null when the dialog is cancelled, dismissed or could not be shown, and then
        // nothing is routed.
        string? chosen = null;
        var dialog = new ContentDialog
        {
            Title = Loc.Get("TroubleTitle"),
            CloseButtonText = Loc.Get("Cancel"),
        };

        var panel = new StackPanel { Spacing = 6, MinWidth = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("TroubleIntro"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Res("TextFillColorSecondaryBrush"),
            Margin = new Thickness(0, 0, 0, 6)
        });
        // The update notice, if any, goes at index 0, above the introduction text added just
        // before.
        UpdateBanner.Attach(panel, 0, "aide");

        foreach ((string labelKey, string id) in symptoms)
        {
            var button = new Button
            {
                Content = new TextBlock { Text = Loc.Get(labelKey), TextWrapping = TextWrapping.Wrap },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 8, 12, 8)
            };
            // The choice is stored before Hide, so it is already set when the awaited show returns
            // with None.
            button.Click += (_, _) => { chosen = id; dialog.Hide(); };
            panel.Children.Add(button);
        }

        // Seven symptoms on a screen that may be small: the dialog scrolls.
        dialog.Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 440,
        };

        await ShowDialogAsync(dialog);

        if (chosen == null)
        {
            return;
        }
        // Only the fixed symptom ids reach the log, never free text.
        DiagLog.Write("aide: symptôme '" + chosen + "'");

        switch (chosen)
        {
            case "launch":
            case "notfound":
                // Both end at the same place: have the applications looked for
                // again and see what they report, rather than a message box that
                // says so and never checks.
                await RouteLaunchAsync();
                break;
            case "firstaccount":
                await RouteSignInAdviceAsync("FixFirstAccountTitle", "FixFirstAccountMsg");
                break;
            case "same":
                await RouteSignInAdviceAsync("FixSameProfileTitle", "FixSameProfileMsg");
                break;
            case "stuck":
                await RouteSignInAdviceAsync("FixSignInStuckTitle", "FixSignInStuckMsg");
                break;
            case "limit":
                await RouteLimitAsync();
                break;
            default:
                // Sym_Other and any id without its own case end here, with no topic and no
                // prefilled text.
                await ContactDialog.ShowAsync(null, null, false);
                break;
        }
    }

    /// <summary>The "not launched / not found" route of the troubleshooting guide, on its own.</summary>
    public static Task ShowNotDetectedHelpAsync() => RouteLaunchAsync();

    /// <summary>
    /// Has the applications looked for again while a progress dialog is shown,
    /// then offers feedback when they are found, or the Store and feedback
    /// when they still are not.
    /// </summary>
    private static async Task RouteLaunchAsync()
    {
        var busyPanel = new StackPanel { Spacing = 12, MaxWidth = 360 };
        busyPanel.Children.Add(new ProgressRing { IsActive = true, Width = 32, Height = 32 });
        busyPanel.Children.Add(Wrap(Loc.Get("Redetecting")));
        var busy = new ContentDialog
        {
            Title = Loc.Get("TroubleTitle"),
            Content = busyPanel,
        };
        // Not awaited: the progress dialog stays up while the search runs, and this task is later
        // handed to CloseBusyAsync.
        Task<ContentDialogResult> showing = ShowDialogAsync(busy);

        // The search runs off the UI thread so the progress ring keeps turning.
        await Task.Run(() => VM.RetryLocate());
        // The short pause keeps the progress dialog on screen long enough to be read when the
        // search ends at once.
        await Task.Delay(400);
        // The busy dialog must be fully closed before the next dialog is shown, or that one cannot
        // open and answers None.
        await CloseBusyAsync(busy, showing);

        // Read only after the new search, so it reflects what that search found.
        if (VM.AppFound)
        {
            var found = new ContentDialog
            {
                Title = Loc.Get("FixLaunchFoundTitle"),
                Content = Wrap(Loc.Get("FixLaunchFoundMsg")),
                PrimaryButtonText = Loc.Get("WriteAuthorBtn"),
                CloseButtonText = Loc.Get("CloseBtn"),
                DefaultButton = ContentDialogButton.Close,
            };
            if (await ShowDialogAsync(found) == ContentDialogResult.Primary)
            {
                await ContactDialog.ShowAsync("launch", null, true);
            }
            return;
        }

        var dialog = new ContentDialog
        {
            Title = Loc.Get("FixNotFoundTitle"),
            Content = Wrap(Loc.Get("FixNotFoundMsg")),
            PrimaryButtonText = Loc.Get("OpenStore"),
            SecondaryButtonText = Loc.Get("WriteAuthorBtn"),
            CloseButtonText = Loc.Get("CloseBtn"),
            DefaultButton = ContentDialogButton.Primary,
        };
        ContentDialogResult result = await ShowDialogAsync(dialog);
        if (result == ContentDialogResult.Primary)
        {
            OpenStoreListing();
        }
        else if (result == ContentDialogResult.Secondary)
        {
            await ContactDialog.ShowAsync("launch", null, true);
        }
    }

    // --- Sign-in ---

    public static Task ShowSignInHelpAsync() => RouteSignInAdviceAsync("FixSignInTitle", "FixSignInMsg");

    /// <summary>
    /// Shows the advice for one sign-in symptom, with a way to write about it
    /// when it does not help.
    /// </summary>
    private static async Task RouteSignInAdviceAsync(string titleKey, string msgKey)
    {
        var dialog = new ContentDialog
        {
            Title = Loc.Get(titleKey),
            Content = Wrap(Loc.Get(msgKey)),
            PrimaryButtonText = Loc.Get("WriteAuthorBtn"),
            CloseButtonText = Loc.Get("CloseBtn"),
            DefaultButton = ContentDialogButton.Close,
        };
        if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary)
        {
            // The symptom title, followed by a line break, prefills the message so the write-up
            // starts with what was read.
            await ContactDialog.ShowAsync("signin", Loc.Get(titleKey) + "\r\n", true);
        }
    }

    private static async Task RouteLimitAsync()
    {
        var dialog = new ContentDialog
        {
            Title = Loc.Get("FixLimitTitle"),
            Content = Wrap(Loc.Get("FixLimitMsg")),
            PrimaryButtonText = Loc.Get("OpenSettingsBtn"),
            CloseButtonText = Loc.Get("CloseBtn"),
            DefaultButton = ContentDialogButton.Close,
        };
        if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary)
        {
            // MainWindow may be null here, and then nothing is opened.
            App.Current.MainWindow?.NavigateTo("settings");
        }
    }

    // --- Options help ---

    /// <summary>Explains each option of the options screen, one at a time.</summary>
    public static async Task ShowOptionsHelpAsync()
    {
        (string LabelKey, string HelpKey)[] entries =
        {
            ("Relaunch", "OptHelp_Relaunch"),
            ("SavePositionLabel", "OptHelp_SavePosition"),
            ("AutoLaunchLabel", "OptHelp_AutoLaunch"),
            ("AutoRestartLabel", "OptHelp_AutoRestart"),
            ("HotKeyLabel", "OptHelp_HotKey"),
            ("DataFolderLabel", "OptHelp_DataFolder"),
        };

        var panel = new StackPanel { Spacing = 10, MinWidth = 420, MaxWidth = 460 };
        foreach ((string labelKey, string helpKey) in entries)
        {
            var item = new StackPanel { Spacing = 2 };
            item.Children.Add(new TextBlock
            {
                // Without the trailing ellipsis the label carries on its own screen.
                Text = Loc.Get(labelKey).TrimEnd('…'),
                Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"]
            });
            item.Children.Add(new TextBlock
            {
                Text = Loc.Get(helpKey),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = Res("TextFillColorSecondaryBrush")
            });
            panel.Children.Add(item);
        }

        var dialog = new ContentDialog
        {
            Title = Loc.Get("OptHelpTitle"),
            Content = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 440
            },
            CloseButtonText = Loc.Get("CloseBtn"),
        };
        await ShowDialogAsync(dialog);
    }
}

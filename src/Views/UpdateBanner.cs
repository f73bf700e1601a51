using DeskProfiles.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DeskProfiles.Views;

/// <summary>
/// The "a newer version exists" notice, inserted into a view's own stack.
///
/// Closing it dismisses it for the session only (InfoBar.IsOpen).
/// </summary>
internal static class UpdateBanner
{
    /// <summary>
    /// Adds the (initially closed) banner at <paramref name="index"/> and fills it once a check
    /// answers. Any non-affirmative verdict leaves it closed. Returns the bar.
    /// </summary>
    public static InfoBar Attach(Microsoft.UI.Xaml.Controls.Panel host, int index, string context)
    {
        var bar = new InfoBar { IsOpen = false, IsClosable = true, Severity = InfoBarSeverity.Warning, Title = Loc.Get("UpdateAvailTitle") };
        // Clamping keeps the insert inside 0..Count, so an out-of-range index lands at the start
        // or the end instead of throwing.
        host.Children.Insert(Math.Clamp(index, 0, host.Children.Count), bar);
        // Fire-and-forget: FillAsync catches its own check errors, so the caller gets the bar
        // right away without waiting for the network.
        _ = FillAsync(bar, context);
        return bar;
    }

    private static async Task FillAsync(InfoBar bar, string context)
    {
        ReleasePage.VersionCheck result;
        // A failed check is treated like "no update": the bar stays closed.
        try { result = await ReleasePage.CheckAsync(context); } catch { return; }
        if (!result.Ok || !result.Newer) return;
        // Filling a bar that is not in the tree yet waits for Loaded; the ActionButton test stops a
        // second fill if Loaded fires again after the bar is shown, even once the user closed it.
        if (bar.IsLoaded) Show(bar, result, context);
        else bar.Loaded += (_, _) => { if (bar.ActionButton == null) Show(bar, result, context); };
    }

    private static void Show(InfoBar bar, ReleasePage.VersionCheck result, string context)
    {
        try
        {
            // The message format receives the latest version first and the installed version
            // second.
            bar.Message = string.Format(Loc.Get("UpdateAvailMsg"), result.Latest, result.Installed);
            var download = new Button { Content = string.Format(Loc.Get("UpdateAvailBtn"), result.Latest) };
            download.Click += (_, _) => ReleasePage.OpenDownload(result, context);
            bar.ActionButton = download;
            bar.IsOpen = true;
            Services.DiagLog.Write("mise à jour : bandeau affiché (" + context + ")");
        }
        catch (Exception ex) { Services.DiagLog.Write("mise à jour : bandeau non affiché (" + context + ") : " + ex.Message); }
    }
}

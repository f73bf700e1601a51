using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DeskProfiles.Services;

namespace DeskProfiles.Views;

/// <summary>Dialogue montré quand une fonction réservée à Pro est demandée :
/// décrit la fonction et ouvre la page d'achat si l'utilisateur accepte.</summary>
internal static class ProFeatureDialog
{
    /// <summary>
    /// medium is logged and passed to the checkout URL to record where the offer was opened from.
    /// </summary>
    public static async Task ShowAsync(XamlRoot root, string featureKey, string descKey,
        string medium)
    {
        var license = App.Current.ViewModel.License;
        var tier = license.Tier;
        // Un utilisateur Standard se voit proposer de passer à Pro plutôt que de l'acheter.
        bool upgradeToPro = tier == LicenseService.LicenseTier.Standard;
        DiagLog.Write($"fonction Pro : dialogue pour '{featureKey}' (palier {tier}, depuis {medium})");

        var body = Loc.Get(descKey) + "\n\n" + Loc.Get("ProOnlyNote")
            + (upgradeToPro ? "\n\n" + Loc.Get("UpgradeFromStandardHint") : string.Empty);

        var dlg = new ContentDialog
        {
            Title = Loc.Get(featureKey).TrimEnd('…'),
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, MaxWidth = 340 },
            PrimaryButtonText = Loc.Get(upgradeToPro ? "UpgradeToPro" : "BuyPro"),
            CloseButtonText = Loc.Get("Cancel"), DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
        };
        ContentDialogResult r;
        // If the dialog cannot be shown, nothing is bought and the method returns quietly.
        try { r = await DialogLog.ShowLoggedAsync(dlg); } catch (Exception) { return; }
        if (r != ContentDialogResult.Primary) return;
        DiagLog.Write($"offre : page d'achat ouverte palier=Pro depuis={medium}");
        // UseShellExecute is needed so the checkout URL opens in the default browser instead of
        // being run as a program.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            LicenseService.ProCheckoutUrl(tier, medium)) { UseShellExecute = true }); } catch { }
    }
}

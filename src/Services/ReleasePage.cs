using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DeskProfiles.Services;

/// <summary>
/// Reads the latest published version from the product's release page on the shop site and
/// opens its download page. DESKPROFILES_RELEASE_URL points it elsewhere.
/// </summary>
public static class ReleasePage
{
    public const string ProductionUrl = "https://www.shop.example/release.html";

    public sealed class VersionCheck
    {
        public bool Ok { get; init; }
        public bool Newer { get; init; }
        public string Latest { get; init; } = "?";
        public string Installed { get; init; } = "?";
    }

    static Uri PageUri
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("DESKPROFILES_RELEASE_URL");
            return new Uri(string.IsNullOrWhiteSpace(env) ? ProductionUrl : env.Trim());
        }
    }

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };

    // <meta name="latest-version" content="1.4.0">
    static readonly Regex LatestVersion = new(@"latest-version[^0-9]{0,40}(\d+(?:\.\d+){1,3})", RegexOptions.IgnoreCase);

    /// <summary>Ok false when the page cannot be read or holds no version.</summary>
    public static async Task<VersionCheck> CheckAsync(string context)
    {
        string installed = ContactService.AppVersion;
        try
        {
            string page = await http.GetStringAsync(PageUri);
            var m = LatestVersion.Match(page);
            if (!m.Success || !Version.TryParse(m.Groups[1].Value, out var latest) || !Version.TryParse(installed, out var mine))
                return new VersionCheck { Installed = installed };
            bool newer = latest > mine;
            DiagLog.Write($"mise à jour ({context}) : publiée {latest} installée {installed}{(newer ? " → plus récente" : "")}");
            return new VersionCheck { Ok = true, Newer = newer, Latest = m.Groups[1].Value, Installed = installed };
        }
        catch (Exception ex)
        {
            DiagLog.Write($"mise à jour ({context}) : page illisible {ex.GetType().Name}");
            return new VersionCheck { Installed = installed };
        }
    }

    /// <summary>The download page, tagged with the context as campaign, in the browser.</summary>
    public static void OpenDownload(VersionCheck check, string context)
    {
        string url = new Uri(PageUri, "download.html") + "?v=" + Uri.EscapeDataString(check.Latest) +
                     "&utm_source=app&utm_medium=update&utm_campaign=" + Uri.EscapeDataString(context);
        DiagLog.Write($"mise à jour : téléchargement ouvert ({context})");
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { DiagLog.Write("mise à jour : navigateur impossible " + ex.Message); }
    }
}

using System.Text;
using System.Text.RegularExpressions;

namespace DeskProfiles.Services;

/// <summary>
/// Sends the contact form, the uninstall feedback and the sign-in report to the site's contact
/// endpoint, and scrubs what is attached to them. DESKPROFILES_CONTACT_URL points it elsewhere.
/// </summary>
public static class ContactService
{
    public const string ProductionEndpoint = "https://contact-site.example/contact.php";
    public const string SupportAddress = "support@contact.example";

    public static string Endpoint
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("DESKPROFILES_CONTACT_URL");
            return string.IsNullOrWhiteSpace(env) ? ProductionEndpoint : env.Trim();
        }
    }

    public static string AppVersion => TelemetryService.AppVersion;
    public static string Arch => TelemetryService.Arch;

    public sealed class Draft
    {
        public string Email { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string CategoryLabel { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string? Diagnostics { get; set; }
    }

    public enum SendStatus { Success, Timeout, Unavailable, Rejected, ServerError, NetworkError }

    public sealed record SendResult(SendStatus Status, string? Detail = null);

    // A slower answer is reported as Timeout.
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Posts the draft: the reply address, the category and the exact previewed text. 2xx is a
    /// success; 404 means the site has no contact service yet; another 4xx is a refusal whose
    /// reason is the answer's text; 5xx a server error.
    /// </summary>
    public static async Task<SendResult> SendAsync(Draft draft)
    {
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["email"] = draft.Email,
                ["category"] = draft.Category,
                ["text"] = BuildPreview(draft, Loc.Get),
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = form };
            req.Headers.UserAgent.ParseAdd("DeskProfiles/" + AppVersion);
            using var resp = await http.SendAsync(req);
            int code = (int)resp.StatusCode;
            string body = (await resp.Content.ReadAsStringAsync()).Trim();
            if (body.Length > 200) body = body.Substring(0, 200) + "…";
            var result = code switch
            {
                >= 200 and < 300 => new SendResult(SendStatus.Success),
                404 => new SendResult(SendStatus.Unavailable, body),
                >= 400 and < 500 => new SendResult(SendStatus.Rejected, body.Length > 0 ? body : "HTTP " + code),
                _ => new SendResult(SendStatus.ServerError, "HTTP " + code + (body.Length > 0 ? " " + body : "")),
            };
            DiagLog.Write($"contact : envoi catégorie={draft.Category} → http={code} {result.Status}");
            return result;
        }
        catch (TaskCanceledException)
        {
            DiagLog.Write($"contact : envoi catégorie={draft.Category} → délai dépassé");
            return new SendResult(SendStatus.Timeout);
        }
        catch (Exception ex)
        {
            DiagLog.Write($"contact : envoi catégorie={draft.Category} → réseau {ex.GetType().Name}: {ex.Message}");
            return new SendResult(SendStatus.NetworkError, ex.Message);
        }
    }

    /// <summary>The exact text that is sent, labelled in the current language.</summary>
    public static string BuildPreview(Draft draft, Func<string, string> loc)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{loc("ContactPreviewEmail")} {(draft.Email.Length > 0 ? draft.Email : "-")}");
        sb.AppendLine($"{loc("ContactPreviewCategory")} {draft.CategoryLabel}");
        sb.AppendLine($"{loc("ContactPreviewApp")} DeskProfiles {AppVersion} · {Arch} · {Loc.CurrentLang}");
        sb.AppendLine();
        sb.AppendLine(draft.Message);
        if (draft.Diagnostics != null)
        {
            sb.AppendLine();
            sb.AppendLine($"--- {loc("ContactPreviewDiag")} ---");
            sb.AppendLine(draft.Diagnostics);
        }
        return sb.ToString();
    }

    public static string BuildMailto(string subject, string body)
        => $"mailto:{SupportAddress}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";

    static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

    public static bool IsValidEmail(string email) => !string.IsNullOrEmpty(email) && EmailPattern.IsMatch(email);

    // XXXX-XXXX-XXXX-XXXX (groups of 4 to 8): the first group stays, the rest is masked.
    static readonly Regex LicenseKey = new(@"\b([A-Z0-9]{4,8})((?:-[A-Z0-9]{4,8}){3})\b", RegexOptions.IgnoreCase);
    // The user's folder name runs to the next backslash (it may hold spaces), else to a blank.
    static readonly Regex UserFolder = new(@"(?i)\b([A-Z]:\\Users\\)(?:[^\\\r\n""'<>|]+(?=\\)|[^\\\s""'<>|]+)");
    static readonly Regex EmailInText = new(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+");
    static readonly Regex Token = new(@"\beyJ[\w-]+\.[\w-]+\.[\w-]*|\bsk-[\w-]{16,}");

    public static string ScrubLicenseKeys(string text)
        => LicenseKey.Replace(text, m => m.Groups[1].Value + Regex.Replace(m.Groups[2].Value, "[A-Za-z0-9]", "*"));

    /// <summary>Licence keys, the user's folder name, e-mail addresses and tokens out of a
    /// report.</summary>
    public static string ScrubDiagnostics(string text)
    {
        text = ScrubLicenseKeys(text);
        text = UserFolder.Replace(text, "$1%USERNAME%");
        text = EmailInText.Replace(text, "<e-mail>");
        return Token.Replace(text, "<jeton>");
    }
}

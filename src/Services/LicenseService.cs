/*
 * Manages the app's paid license tier. ActivateAsync posts a key to the Gumroad verification
 * endpoint for each configured product in turn, and the first product that accepts it sets the
 * tier. The key, tier and two UTC timestamps are saved to license.dat with an HMAC-SHA256
 * signature. Load restores that state at startup, ignores files whose signature does not match,
 * and rewrites the older 2- and 3-line files in the 5-line format. TryReverifyAsync rechecks the
 * key during the first 48 hours; on a refund, or when no product confirms the key, it deactivates
 * and raises TierRevoked. Static helpers build purchase links, and MaxSimultaneousSessions is
 * derived from the tier.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DeskProfiles.Services;

public class LicenseService
{
    /// <summary>
    /// ProCheckoutUrl passes this as the discount code for a Standard holder, and BuildBuyUrl
    /// URL-escapes it into the code parameter.
    /// </summary>
    public const string StandardToProCode = "DPSTDTOPRO";

    // Identifiants produits Gumroad (un par palier payant).
    private const string TestKeyStandard = "YOUR_GUMROAD_PRODUCT_ID_STANDARD";
    private const string TestKeyPro = "YOUR_GUMROAD_PRODUCT_ID_PRO";

    public const string GumroadPermalinkStandard = "deskprofiles-standard";
    public const string GumroadPermalinkPro = "deskprofiles-pro";

    // Recalculés à chaque accès pour suivre la langue courante de l'interface.
    public static string GumroadProductUrl =>
        BuildBuyUrl("standard", "paywall", "standard");

    /// <summary>
    /// Like the Standard link, it uses the "paywall" medium and carries no discount code.
    /// </summary>
    public static string GumroadProductUrlPro =>
        BuildBuyUrl("pro", "paywall", "pro");

    // Lien vers la page d'achat : préfixe de langue pour fr/es/de, palier,
    // code de réduction éventuel et paramètres UTM.
    private static string BuildBuyUrl(string tier, string medium, string campaign, string? code = null)
    {
        // Only fr, es and de get a path prefix such as "de/", and every other language gets the
        // unprefixed page. For example, lang "de" with tier "pro", medium "settings" and no code
        // yields de/buy.html?tier=pro&utm_source=app&utm_medium=settings&utm_campaign=pro.
        string langPrefix, url;
        string lang = Loc.CurrentLang;
        langPrefix = lang == "fr" || lang == "es" || lang == "de" ? Loc.CurrentLang + "/" : "";
        url = "https://www.shop.example/" + langPrefix + "buy.html?tier=" + tier;
        // Only code and medium are URL-escaped, while tier and campaign are appended as given, so
        // callers pass fixed tokens for those.
        if (!string.IsNullOrEmpty(code))
            url += "&code=" + System.Uri.EscapeDataString(code);
        return url + "&utm_source=app&utm_medium=" + System.Uri.EscapeDataString(medium) + "&utm_campaign=" + campaign;
    }

    /// <summary>
    /// Any tier other than Pro, including Free, maps to the Standard checkout.
    /// </summary>
    public static string CheckoutUrl(LicenseTier tier, string medium) =>
        tier == LicenseTier.Pro ? BuildBuyUrl("pro", medium, "pro") : BuildBuyUrl("standard", medium, "standard");

    /// <summary>
    /// A Standard holder gets the Pro page with the pro_upgrade campaign and the upgrade code,
    /// while Free and Pro users get the plain Pro checkout.
    /// </summary>
    public static string ProCheckoutUrl(LicenseTier current, string medium) =>
        current == LicenseTier.Standard
            ? BuildBuyUrl("pro", medium, "pro_upgrade", StandardToProCode)
            : CheckoutUrl(LicenseTier.Pro, medium);

    /// <summary>
    /// This is the HMAC key for all three Sign overloads. Changing it makes every existing
    /// license.dat fail the signature check in Load, which then leaves the service at Free.
    /// </summary>
    private static readonly byte[] SecretSalt = Encoding.UTF8.GetBytes("YOUR_LICENSE_SIGNING_SALT");

    // (product_id, tier)
    internal static (string ProductId, LicenseTier Tier)[] GumroadProducts =
    [
        (TestKeyStandard, LicenseTier.Standard),
        (TestKeyPro, LicenseTier.Pro),
    ];

    /// <summary>
    /// VerifyAsync posts every verification request to this endpoint.
    /// </summary>
    internal static string VerifyUrl = "https://api.gumroad.com/v2/licenses/verify";

    /// <summary>
    /// The file lives in the per-user ApplicationData folder. SaveLicense creates the DeskProfiles
    /// directory, and Deactivate deletes the file.
    /// </summary>
    internal static string LicenseFile = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "DeskProfiles", "license.dat");

    /// <summary>
    /// Both timestamps stay at MinValue while no paid tier is loaded or activated.
    /// </summary>
    private DateTime _activatedAtUtc = DateTime.MinValue;
    private DateTime _lastVerifiedUtc = DateTime.MinValue;

    /// <summary>
    /// This is true when at least one product id is non-empty, and the verification loops skip any
    /// empty ids.
    /// </summary>
    public static bool ProductsConfigured =>
        Array.Exists(GumroadProducts, p => p.ProductId.Length > 0);

    public LicenseTier Tier { get; private set; } = LicenseTier.Free;

    public bool IsActivated => Tier != LicenseTier.Free;

    public string? LicenseKey { get; private set; }

    /// <summary>
    /// Only TryReverifyAsync raises this, after calling Deactivate; a direct Deactivate call or a
    /// failed Load does not raise it.
    /// </summary>
    public event Action? TierRevoked;

    /// <summary>
    /// Free allows 1 session, Standard 2, and Pro is effectively unlimited through int.MaxValue.
    /// </summary>
    public int MaxSimultaneousSessions => Tier switch
    {
        LicenseTier.Standard => 2,
        LicenseTier.Pro => int.MaxValue,
        _ => 1,
    };

    // Lit license.dat ; les anciens formats (2 et 3 lignes) sont réécrits au format actuel.
    public void Load()
    {
        // Any read or parse exception is swallowed. A failure before the fields are assigned
        // leaves the tier at Free, but a failure while rewriting an old format happens after the
        // in-memory state is already set.
        try
        {
            if (!File.Exists(LicenseFile)) return;
            // Each line is trimmed again below so that CRLF line endings still parse. The line
            // count selects the format, and any other count leaves the tier at Free.
            var lines = File.ReadAllText(LicenseFile).Trim().Split('\n');
            if (lines.Length == 5)
            {
                var key = lines[0].Trim();
                // A stored tier of Free is rejected, so the file only ever records a paid tier.
                if (!Enum.TryParse<LicenseTier>(lines[1].Trim(), out var tier) || tier == LicenseTier.Free) return;
                if (!long.TryParse(lines[2].Trim(), out var activatedTicks)) return;
                if (!long.TryParse(lines[3].Trim(), out var lastVerifiedTicks)) return;
                // The signature covers the key, the tier and the activation ticks, but not the
                // last-verified ticks.
                if (Sign(key, tier, activatedTicks) != lines[4].Trim()) return;
                Tier = tier;
                LicenseKey = key;
                _activatedAtUtc = new DateTime(activatedTicks, DateTimeKind.Utc);
                _lastVerifiedUtc = new DateTime(lastVerifiedTicks, DateTimeKind.Utc);
            }
            else if (lines.Length == 3)
            {
                var key = lines[0].Trim();
                if (!Enum.TryParse<LicenseTier>(lines[1].Trim(), out var tier) || tier == LicenseTier.Free) return;
                if (Sign(key, tier) != lines[2].Trim()) return;
                Tier = tier;
                LicenseKey = key;
                // The older formats carry no timestamps, so activation is set 49 hours back. That
                // is outside the 48-hour window, which means TryReverifyAsync never rechecks a
                // migrated license.
                _activatedAtUtc = DateTime.UtcNow - TimeSpan.FromHours(49);
                _lastVerifiedUtc = DateTime.UtcNow;
                // This must come after the timestamps are set, because SaveLicense writes the
                // current field values.
                SaveLicense(key, tier);
            }
            else if (lines.Length == 2)
            {
                var key = lines[0].Trim();
                // The two-line format signs only the key and always means Standard.
                if (Sign(key) != lines[1].Trim()) return;
                Tier = LicenseTier.Standard;
                LicenseKey = key;
                _activatedAtUtc = DateTime.UtcNow - TimeSpan.FromHours(49);
                _lastVerifiedUtc = DateTime.UtcNow;
                SaveLicense(key, LicenseTier.Standard);
            }
        }
        catch
        {
        }
    }

    // Re-vérification silencieuse : seulement dans les 48 h qui suivent l'activation,
    // et au plus une fois toutes les 2 h.
    public async Task TryReverifyAsync()
    {
        if (Tier == LicenseTier.Free || LicenseKey == null) return;
        var now = DateTime.UtcNow;
        // Suppose activation was at hour 0 and the last check at hour 5. At hour 6 only 1 h has
        // passed since that check, so the call skips; at hour 7.5 it proceeds; from hour 48 onward
        // it never runs.
        if (now - _activatedAtUtc > TimeSpan.FromHours(48)) return;
        if (now - _lastVerifiedUtc < TimeSpan.FromHours(2)) return;
        DiagLog.Write($"license: re-vérification début palier={Tier}");

        try
        {
            // The client is shared across both product calls, and a 15 s timeout surfaces as a
            // TaskCanceledException.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            if (!ProductsConfigured)
            {
                DiagLog.Write("license: re-vérification ignorée (aucun produit Gumroad configuré)");
                return;
            }

            // Products are tried in array order, Standard then Pro, and the first successful reply
            // sets the tier, so a recheck can change the tier.
            foreach (var (productId, tier) in GumroadProducts)
            {
                if (productId.Length == 0) continue;
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("product_id", productId),
                    new KeyValuePair<string, string>("license_key", LicenseKey!),
                    new KeyValuePair<string, string>("increment_uses_count", "false"),
                });
                var reply = await VerifyAsync(client, content, tier, "re-vérification");
                // A non-JSON reply just moves on to the next product.
                if (reply is not { } r) continue;
                // Because the using comes before the success check, the reply's JsonDocument is
                // disposed on every path, rejected replies included.
                using var doc = r.Doc;
                if (!r.Success) continue;
                if (r.Refunded)
                {
                    DiagLog.Write($"license: re-vérification → remboursée/contestée produit={tier} → révoquée");
                    Deactivate();
                    TierRevoked?.Invoke();
                    return;
                }
                // Only the last-verified time advances, so the 48-hour window stays anchored to
                // the original activation.
                Tier = tier;
                _lastVerifiedUtc = now;
                SaveLicense(LicenseKey!, Tier);
                DiagLog.Write($"license: re-vérification OK palier={Tier}");
                return;
            }

            // This is reached when no product returned success, including when every reply was
            // non-JSON.
            DiagLog.Write("license: re-vérification → refusée par les deux produits → révoquée");
            Deactivate();
            TierRevoked?.Invoke();
        }
        catch (HttpRequestException ex)
        {
            // Network and timeout failures only log. The tier is kept, and _lastVerifiedUtc is
            // unchanged, so the next call tries again.
            LogFailure("re-vérification", "réseau", ex, LicenseKey);
        }
        catch (TaskCanceledException ex)
        {
            LogFailure("re-vérification", "timeout", ex, LicenseKey);
        }
        catch (Exception ex)
        {
            LogFailure("re-vérification", "inattendue", ex, LicenseKey);
        }
    }

    public async Task<ActivationResult> ActivateAsync(string rawKey)
    {
        // The key is trimmed and uppercased before it is sent, stored or signed.
        var key = rawKey.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(key)) return ActivationResult.InvalidKey;
        DiagLog.Write("license: activation début");
        if (!ProductsConfigured)
        {
            DiagLog.Write("license: activation → aucun produit Gumroad configuré → clé refusée");
            return ActivationResult.InvalidKey;
        }

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            foreach (var (productId, tier) in GumroadProducts)
            {
                if (productId.Length == 0) continue;
                // increment_uses_count is false, so the verification call asks the API not to
                // count this check as a use.
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("product_id", productId),
                    new KeyValuePair<string, string>("license_key", key),
                    new KeyValuePair<string, string>("increment_uses_count", "false"),
                });
                var reply = await VerifyAsync(client, content, tier, "activation");
                if (reply is not { } r) continue;
                using var doc = r.Doc;
                if (!r.Success) continue;
                // A refunded or charged-back purchase returns without changing any state.
                if (r.Refunded)
                {
                    DiagLog.Write($"license: activation → remboursée/contestée produit={tier}");
                    return ActivationResult.Refunded;
                }
                // The timestamps are reset first to open a fresh 48-hour window, because
                // SaveLicense reads them.
                _activatedAtUtc = DateTime.UtcNow;
                _lastVerifiedUtc = DateTime.UtcNow;
                Tier = tier;
                LicenseKey = key;
                SaveLicense(key, tier);
                DiagLog.Write($"license: activation OK palier={tier} → license.dat écrit");
                return ActivationResult.Success;
            }

            DiagLog.Write("license: activation → clé refusée par les deux produits (invalide)");
            return ActivationResult.InvalidKey;
        }
        catch (HttpRequestException ex)
        {
            LogFailure("activation", "réseau", ex, key);
            return ActivationResult.NetworkError;
        }
        catch (TaskCanceledException ex)
        {
            LogFailure("activation", "timeout", ex, key);
            return ActivationResult.NetworkError;
        }
        catch (Exception ex)
        {
            LogFailure("activation", "inattendue", ex, key);
            return ActivationResult.InvalidKey;
        }
    }

    // Appel à l'API de vérification Gumroad ; null si la réponse n'est pas du JSON.
    private static async Task<VerifyReply?> VerifyAsync(HttpClient client, HttpContent content, LicenseTier tier, string phase)
    {
        DiagLog.Write($"license: appel gumroad {phase} produit={tier} …");
        var stopwatch = Stopwatch.StartNew();
        // PostAsync does not throw on an HTTP error status. The status is only logged and the body
        // is parsed anyway, so an error body without success true counts as a rejection.
        var response = await client.PostAsync(VerifyUrl, content);
        var body = await response.Content.ReadAsStringAsync();
        int status = (int)response.StatusCode;

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            DiagLog.Write($"license: réponse gumroad {phase} produit={tier} http={status} {stopwatch.ElapsedMilliseconds} ms → pas du JSON ({body.Length} car.)");
            return null;
        }

        var root = doc.RootElement;
        // Success requires the JSON literal true, so a string "true" or a missing property counts
        // as refused.
        bool success = root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("success", out var successElement)
            && successElement.ValueKind == JsonValueKind.True;
        bool refunded = false;
        // Refund flags are read only for successful replies, and either refunded or chargebacked
        // being true marks the purchase as refunded.
        if (success && root.TryGetProperty("purchase", out var purchase) && purchase.ValueKind == JsonValueKind.Object)
        {
            refunded = (purchase.TryGetProperty("refunded", out var refundedElement) && refundedElement.ValueKind == JsonValueKind.True)
                || (purchase.TryGetProperty("chargebacked", out var chargebackElement) && chargebackElement.ValueKind == JsonValueKind.True);
        }
        DiagLog.Write($"license: réponse gumroad {phase} produit={tier} http={status} {stopwatch.ElapsedMilliseconds} ms → {(success ? (refunded ? "remboursée" : "valide") : "refusée")}");
        // The caller owns Doc and must dispose it.
        return new VerifyReply(doc, success, refunded);
    }

    // Journalise un échec en retirant la clé des messages d'erreur.
    private static void LogFailure(string phase, string kind, Exception ex, string? key)
    {
        try
        {
            var inner = ex.InnerException;
            // Only one level of inner exception is appended, and it is sanitized the same way.
            string innerText = inner != null ? " ← " + inner.GetType().Name + ": " + Sanitize(inner.Message) : "";
            DiagLog.Write($"license: {phase} ÉCHEC {kind} {ex.GetType().Name}: {Sanitize(ex.Message)}{innerText}");
        }
        catch
        {
        }

        // The key is replaced case-insensitively with a placeholder. A null message becomes empty,
        // and a null or empty key leaves the message unchanged.
        string Sanitize(string? m) =>
            key is { Length: > 0 } k && m != null
                ? m.Replace(k, "[clé]", StringComparison.OrdinalIgnoreCase)
                : m ?? "";
    }

    private readonly record struct VerifyReply(JsonDocument Doc, bool Success, bool Refunded);

    public void Deactivate()
    {
        try
        {
            // Errors are ignored so that the in-memory reset below always runs.
            File.Delete(LicenseFile);
        }
        catch
        {
        }
        Tier = LicenseTier.Free;
        LicenseKey = null;
        _activatedAtUtc = DateTime.MinValue;
        _lastVerifiedUtc = DateTime.MinValue;
    }

    public string MaskedKey
    {
        get
        {
            if (LicenseKey == null) return string.Empty;
            // For example, "ABCD-EF12-3456-7890" becomes "ABCD-EF12-****-****"; from the third
            // segment on, each character becomes '*'.
            var parts = LicenseKey.Split('-');
            // A key with fewer than three segments is returned unmasked.
            if (parts.Length < 3) return LicenseKey;
            for (int i = 2; i < parts.Length; i++) parts[i] = new string('*', parts[i].Length);
            return string.Join('-', parts);
        }
    }

    private void SaveLicense(string key, LicenseTier tier)
    {
        long activatedTicks = _activatedAtUtc.Ticks;
        long lastVerifiedTicks = _lastVerifiedUtc.Ticks;
        // The directory is created on first save and left as is if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile)!);
        // Format à 5 lignes : clé, palier, activation, dernière vérification, signature.
        File.WriteAllText(LicenseFile,
            $"{key}\n{tier}\n{activatedTicks}\n{lastVerifiedTicks}\n{Sign(key, tier, activatedTicks)}");
    }

    // null si aucun palier payant n'est actif.
    public DateTime? ActivatedAtUtc => Tier != LicenseTier.Free ? _activatedAtUtc : null;

    /// <summary>
    /// This only checks that the file is present, not that its signature is valid.
    /// </summary>
    public static bool CacheExists => File.Exists(LicenseFile);

    /// <summary>
    /// For key "K", tier Pro and ticks 123, the HMAC is computed over "K:2:123" and returned as
    /// Base64. The tier enters as its integer value.
    /// </summary>
    internal static string Sign(string key, LicenseTier tier, long activatedTicks) =>
        Convert.ToBase64String(HMACSHA256.HashData(SecretSalt,
            Encoding.UTF8.GetBytes($"{key}:{(int)tier}:{activatedTicks}")));

    // Format antérieur à 3 lignes (clé et palier).
    private static string Sign(string key, LicenseTier tier) =>
        Convert.ToBase64String(HMACSHA256.HashData(SecretSalt,
            Encoding.UTF8.GetBytes($"{key}:{(int)tier}")));

    // Ancien format à 2 lignes (clé seule, palier Standard).
    private static string Sign(string key) =>
        Convert.ToBase64String(HMACSHA256.HashData(SecretSalt,
            Encoding.UTF8.GetBytes(key)));

    public enum ActivationResult
    {
        Success = 0,
        InvalidKey = 1,
        NetworkError = 2,
        Refunded = 3,
    }

    /// <summary>
    /// license.dat stores the tier by name but signs it by number. Renaming a member breaks the
    /// TryParse in Load, and changing a member's value breaks existing signatures.
    /// </summary>
    public enum LicenseTier
    {
        Free = 0,
        Standard = 1,
        Pro = 2,
    }
}

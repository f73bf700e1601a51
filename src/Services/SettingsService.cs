using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeskProfiles.Services;

public class SettingsService
{
    private static readonly string AppDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeskProfiles");
    private static readonly string SettingsFile = Path.Combine(AppDataDir, "settings.json");

    public bool StartWithWindows { get; set; } = false;
    public string Language { get; set; } = "en";
    public bool NotifyOnAttention { get; set; } = true;

    public bool SwitcherEnabled { get; set; }

    /// <summary>Modificateurs du raccourci (combinaison MOD_*), persistés.</summary>
    public const uint DefaultSwitcherModifiers = HotKeyService.MOD_ALT | HotKeyService.MOD_CONTROL;
    /// <summary>Touche du raccourci (code virtuel Windows). VK_OEM_3 = 0xC0.</summary>
    public const uint DefaultSwitcherVKey = 0xC0;
    public uint SwitcherModifiers { get; set; } = DefaultSwitcherModifiers;
    public uint SwitcherVKey { get; set; } = DefaultSwitcherVKey;

    /// <summary>Télémétrie d'usage anonyme (Aptabase, optionnelle). Par défaut activée : la
    /// remontée est totalement anonyme (aucun nom de profil, chemin, texte de l'utilisateur) et
    /// désactivable depuis Paramètres → Confidentialité et données.</summary>
    public bool TelemetryEnabled { get; set; } = true;

    public string? ContactEmail { get; set; }

    public bool OnboardingDismissed { get; set; }

    /// <summary>
    /// Excluded from JSON so it is recomputed at each Load and never persisted.
    /// </summary>
    [JsonIgnore]
    public bool IsFreshInstall { get; private set; }

    public void Load()
    {
        Directory.CreateDirectory(AppDataDir);
        if (!File.Exists(SettingsFile))
        {
            // Marqué avant que le magasin de profils soit chargé : c'est dans cette fenêtre
            // seulement qu'on peut distinguer une première installation d'une réinstallation
            // sur un système où les données ont survécu à une désinstallation précédente.
            IsFreshInstall = !ProfileService.StoreExists;
            Language = DetectLanguage();
            return;
        }
        try
        {
            var json = File.ReadAllText(SettingsFile);
            var loaded = JsonSerializer.Deserialize<SettingsService>(json);
            // A null deserialization keeps the property defaults; any exception is swallowed the
            // same way.
            if (loaded == null) return;
            StartWithWindows  = loaded.StartWithWindows;
            // Language is copied as stored and is not checked against the DetectLanguage set.
            Language          = loaded.Language;
            NotifyOnAttention = loaded.NotifyOnAttention;
            SwitcherEnabled   = loaded.SwitcherEnabled;
            SwitcherModifiers = loaded.SwitcherModifiers;
            SwitcherVKey      = loaded.SwitcherVKey;
            // Migration d'un ancien défaut (touche + accent grave, MOD incohérent 0x0002
            // et VK_OEM_3) vers Ctrl+Alt+accent grave. D'autres réglages personnalisés sont
            // respectés.
            if (SwitcherModifiers == HotKeyService.MOD_CONTROL && SwitcherVKey == 0xC0)
            {
                SwitcherModifiers = DefaultSwitcherModifiers;
            }
            TelemetryEnabled  = loaded.TelemetryEnabled;
            ContactEmail      = loaded.ContactEmail;
            OnboardingDismissed = loaded.OnboardingDismissed;
        }
        catch { }
    }

    private static string DetectLanguage() =>
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "fr" => "fr",
            "de" => "de",
            "es" => "es",
            _ => "en"
        };

    public void Save()
    {
        Directory.CreateDirectory(AppDataDir);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        // Écriture atomique : écrire dans un fichier temporaire, puis remplacer.
        var tmpFile = SettingsFile + ".tmp";
        try
        {
            File.WriteAllText(tmpFile, json);
            // File.Replace requires the target to exist, so the first save uses Move instead.
            if (File.Exists(SettingsFile))
                File.Replace(tmpFile, SettingsFile, null);
            else
                File.Move(tmpFile, SettingsFile);
        }
        catch (IOException)
        {
            // Retomber sur l'écriture directe si le remplacement échoue (lock ponctuel, etc.).
            File.WriteAllText(SettingsFile, json);
            // The fallback write is not atomic and can itself throw IOException to the caller.
            try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
        }
    }

    public void ApplyStartWithWindows(bool enable)
    {
        // The setting is saved even when the registry write below fails silently.
        StartWithWindows = enable;
        Save();
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (key == null) return;
            if (enable)
            {
                var exePath = Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Quoted so a path with spaces is read as one executable by the Run key.
                key.SetValue("DeskProfiles", $"\"{exePath}\"");
            }
            else
            {
                key.DeleteValue("DeskProfiles", throwOnMissingValue: false);
            }
        }
        catch { }
    }
}

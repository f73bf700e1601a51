using System.Text.Json.Serialization;

namespace DeskProfiles.Models;

/// <summary>
/// Un profil : un compte ChatGPT isolé dans son propre dossier de données. Stocké dans
/// profiles.json et dans les exports ; les dossiers dérivés ne le sont pas.
/// </summary>
public class Profile
{
    // Créé une fois pour toutes : clé des tables par profil et identifiant de raccourci.
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public bool IsDefaultProfile { get; set; }
    public int ColorIndex { get; set; }
    public int IconIndex { get; set; }
    // Null : le dossier dérive du nom (voir DataRoot).
    public string? CustomDataDir { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool AutoLaunch { get; set; }
    public bool AutoRestart { get; set; }
    public uint HotKeyModifiers { get; set; }
    public uint HotKeyVKey { get; set; }
    public bool RememberWindowPosition { get; set; }
    public string? WindowPlacementBase64 { get; set; }

    /// <summary>Dossier des dossiers de données (%USERPROFILE%\.deskprofiles).</summary>
    public static string ProfilesRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".deskprofiles");

    [JsonIgnore]
    public string DataRoot => CustomDataDir ?? Path.Combine(ProfilesRoot, ToSafeDirectoryName(Name));

    // --user-data-dir de Chromium, CODEX_ELECTRON_USER_DATA_PATH et CODEX_HOME du profil.
    [JsonIgnore] public string ChromiumDir => Path.Combine(DataRoot, "chromium");
    [JsonIgnore] public string AppDataDir => Path.Combine(DataRoot, "app");
    [JsonIgnore] public string CodexHome => Path.Combine(DataRoot, "codex-home");

    /// <summary>« data-&lt;nom&gt; » : espaces en tirets, caractères interdits dans un nom de
    /// dossier retirés.</summary>
    public static string ToSafeDirectoryName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Trim().Select(c => c == ' ' ? '-' : c)
                                          .Where(c => !invalid.Contains(c) && c != '\\' && c != '/').ToArray());
        return "data-" + safe;
    }
}

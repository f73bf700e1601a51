using System.Text.Json;
using DeskProfiles.Models;

namespace DeskProfiles.Services;

public class ProfileService
{
    private static readonly string AppDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeskProfiles");
    private static readonly string ProfileFile = Path.Combine(AppDataDir, "profiles.json");

    /// <summary>Vrai si un magasin de profils existe déjà sur cette machine. Absent, c'est une
    /// première installation (ou une réinstallation après désinstallation qui a supprimé le
    /// dossier %APPDATA%).</summary>
    public static bool StoreExists => File.Exists(ProfileFile);

    private List<Profile> profiles = new();

    public IReadOnlyList<Profile> Profiles => profiles.AsReadOnly();

    internal List<Profile> ProfilesMutable => profiles;

    public void Load()
    {
        Directory.CreateDirectory(AppDataDir);

        if (File.Exists(ProfileFile))
        {
            try
            {
                var json = File.ReadAllText(ProfileFile);
                // A null or unreadable file yields an empty list rather than an exception; the
                // default profile is then recreated and saved, overwriting the bad file, which is
                // first copied to profiles.json.bak so its profiles are not lost.
                profiles = JsonSerializer.Deserialize<List<Profile>>(json) ?? new();
            }
            catch
            {
                try { File.Copy(ProfileFile, ProfileFile + ".bak", true); } catch { }
                profiles = new();
            }
        }

        EnsureDefaultProfile();
    }

    private void EnsureDefaultProfile()
    {
        // At most one default profile is inserted, always at index 0, and Remove never deletes it.
        if (profiles.Any(p => p.IsDefaultProfile)) return;
        var defaultProfile = new Profile { Name = "ChatGPT", IsDefaultProfile = true, ColorIndex = 0, IconIndex = 0 };
        profiles.Insert(0, defaultProfile);
        Save();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDataDir);
        var json = JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ProfileFile, json);
    }

    public Profile Add(string name, int colorIndex, int iconIndex, string? customDataDir = null)
    {
        var p = new Profile
        {
            Name = name.Trim(),
            ColorIndex = colorIndex,
            IconIndex = iconIndex,
            CustomDataDir = string.IsNullOrWhiteSpace(customDataDir) ? null : customDataDir
        };
        // Never collide with an existing profile's data directory
        if (p.CustomDataDir == null)
        {
            // A null CustomDataDir means the name-derived DataRoot is kept; otherwise the first
            // free suffix is frozen, e.g. "data-x" taken gives "data-x-2".
            p.CustomDataDir = FindFreeDataDir(p);
        }
        profiles.Add(p);
        Save();
        return p;
    }

    private string? FindFreeDataDir(Profile p)
    {
        var baseRoot = p.DataRoot;
        // Checks both other profiles and folders already on disk, so leftover data from a
        // reinstall is not reused by a new profile.
        if (!IsDataDirInUse(baseRoot)) return null; // DataRoot name is fine as-is
        for (int i = 2; i < 1000; i++)
        {
            var candidate = $"{baseRoot}-{i}";
            if (!IsDataDirInUse(candidate)) return candidate;
        }
        // After 998 taken suffixes a GUID name is used, so a directory is always returned.
        return $"{baseRoot}-{Guid.NewGuid():N}";
    }

    private bool IsDataDirInUse(string dataRoot)
    {
        // The default profile is excluded from the match, so its DataRoot never counts as in use
        // here.
        if (profiles.Any(x => !x.IsDefaultProfile && string.Equals(x.DataRoot, dataRoot, StringComparison.OrdinalIgnoreCase))) return true;
        return HasProfileData(dataRoot);
    }

    /// <summary>Vrai si le dossier de données contient déjà un profil utilisable (homonyme,
    /// données antérieures à une désinstallation/réinstallation, ou créées en dehors de DeskProfiles).</summary>
    public static bool HasProfileData(string root) =>
        Directory.Exists(Path.Combine(root, "chromium"))
        || Directory.Exists(Path.Combine(root, "app"))
        || Directory.Exists(Path.Combine(root, "codex-home"));

    public void Remove(string id)
    {
        // Only the profile entry is removed; its data folder stays on disk and later shows up as
        // an orphan.
        profiles.RemoveAll(p => p.Id == id && !p.IsDefaultProfile);
        Save();
    }

    public void Rename(string id, string newName)
    {
        var p = profiles.FirstOrDefault(x => x.Id == id);
        if (p == null) return;
        // Sans chemin explicite, DataRoot dérive du nom (« data-<nom> ») : renommer le
        // changerait et perdrait les données existantes. Fige d'abord le dossier courant.
        if (!p.IsDefaultProfile && p.CustomDataDir == null && HasProfileData(p.DataRoot))
            p.CustomDataDir = p.DataRoot;
        p.Name = newName.Trim();
        Save();
    }

    public void UpdateAppearance(string id, int colorIndex, int iconIndex)
    {
        var p = profiles.FirstOrDefault(x => x.Id == id);
        if (p == null) return;
        p.ColorIndex = colorIndex;
        p.IconIndex = iconIndex;
        Save();
    }

    public Profile? GetDefault() => profiles.FirstOrDefault(p => p.IsDefaultProfile);

    /// <summary>Nom de TOUS les profils connus.</summary>
    public IEnumerable<string> GetExistingNames() => profiles.Select(p => p.Name);

    /// <summary>Tous les dossiers de données sous ProfilesRoot, appariés au profil qui les
    /// référence (ou null si aucun — orphelin, typiquement après réinstallation).</summary>
    public IEnumerable<(string Dir, string? ProfileName)> GetAllProfileDataDirs()
    {
        var root = Profile.ProfilesRoot;
        if (!Directory.Exists(root)) return Array.Empty<(string, string?)>();
        // A directory matches a profile only by exact DataRoot, ignoring case; the default profile
        // never owns one.
        return Directory.GetDirectories(root).Select(dir =>
        {
            var owner = profiles.FirstOrDefault(p => !p.IsDefaultProfile && string.Equals(
                p.DataRoot, dir, StringComparison.OrdinalIgnoreCase));
            return (dir, owner?.Name);
        });
    }

    /// <summary>Uniquement les dossiers orphelins — compatibilité, voir GetAllProfileDataDirs.</summary>
    public IEnumerable<string> GetOrphanDataDirs() =>
        GetAllProfileDataDirs().Where(x => x.ProfileName == null).Select(x => x.Dir);
}

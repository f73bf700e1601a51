using Microsoft.Win32;

namespace DeskProfiles.Services;

/// <summary>
/// Préférence GPU Windows : force le GPU intégré (GpuPreference=1) pour les
/// exécutables ciblés. Utilise l'API officielle
/// HKCU:\...\DirectX\UserGpuPreferences, pas de réécriture de raccourci.
/// </summary>
public static class GpuPreferenceService
{
    private const string PREFS_KEY = @"SOFTWARE\Microsoft\DirectX\UserGpuPreferences";
    private const string IGPU_PREFERENCE = "GpuPreference=1;";

    /// <summary>
    /// Machine concernée : portable (PCSystemType 2 = Mobile) ET au moins
    /// 2 GPU physiques (Win32_VideoController filtré sur PNPDeviceID PCI\VEN_).
    /// </summary>
    public static bool IsRelevant()
    {
        // Any WMI failure counts as not relevant, so preferences are never offered on undetectable
        // machines.
        try { return IsPortableChassis() && CountPhysicalGpus() >= 2; }
        catch { return false; }
    }

    /// <summary>
    /// PCSystemType 2 = Mobile.
    /// </summary>
    private static bool IsPortableChassis()
    {
        using var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT PCSystemType FROM Win32_ComputerSystem");
        using var results = searcher.Get();
        foreach (System.Management.ManagementBaseObject system in results.Cast<System.Management.ManagementBaseObject>())
        {
            using (system)
            {
                if (Convert.ToInt32(system["PCSystemType"] ?? 0) == 2)  // Mobile
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adaptateurs physiques uniquement (PNPDeviceID commençant par PCI\VEN_).
    /// </summary>
    private static int CountPhysicalGpus()
    {
        using var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT PNPDeviceID FROM Win32_VideoController");
        using var results = searcher.Get();
        int count = 0;
        foreach (System.Management.ManagementBaseObject controller in results.Cast<System.Management.ManagementBaseObject>())
        {
            using (controller)
            {
                string? pnp = controller["PNPDeviceID"] as string;
                // Only PCI enumerated adapters count, which excludes software and remote display
                // adapters from the two-GPU test.
                if (pnp is not null && pnp.StartsWith(@"PCI\VEN_", StringComparison.OrdinalIgnoreCase))
                    count++;
            }
        }
        return count;
    }

    public static IReadOnlyList<string> GetTargets(string appExePath)
    {
        var targets = new List<string>();
        // Only one app target is added: the located executable wins, and appExePath is used
        // only when it is not found.
        string chatGpt = new ChatGptLocatorService().Locate();
        if (!string.IsNullOrEmpty(chatGpt)) targets.Add(chatGpt);
        else if (!string.IsNullOrEmpty(appExePath)) targets.Add(appExePath);
        // The app's own executable is always included, so with no other target the list still has
        // one entry.
        string? self = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(self)) targets.Add(self);
        return targets;
    }

    public static bool IsApplied(IReadOnlyList<string> targets)
    {
        if (targets.Count == 0) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PREFS_KEY);
            if (key is null) return false;
            // Every target must carry exactly this string; a value with extra settings counts as
            // not applied.
            return targets.All(t => key.GetValue(t) as string == IGPU_PREFERENCE);
        }
        catch { return false; }
    }

    public static void Apply(bool enable, IReadOnlyList<string> targets)
    {
        try
        {
            // CreateSubKey creates the key when absent, so disabling on a fresh profile still
            // succeeds as a no-op.
            using var key = Registry.CurrentUser.CreateSubKey(PREFS_KEY, true);
            if (key is null) return;
            foreach (var target in targets)
            {
                if (enable)
                    key.SetValue(target, IGPU_PREFERENCE, RegistryValueKind.String);
                else
                    key.DeleteValue(target, throwOnMissingValue: false);
            }
            DiagLog.Write($"GpuPreference={(enable ? "iGPU" : "default")} " +
                $"sur {targets.Count} cible(s) : {string.Join(" | ", targets)}");
        }
        catch (Exception ex)
        {
            DiagLog.Write("GpuPreference echec : " + ex.Message);
        }
    }

    /// <summary>État de la préférence iGPU + détection de l'applicabilité
    /// (machine portable multi-GPU), pour le bundle de diagnostic.</summary>
    public static string DescribeForDiagnostics()
    {
        try
        {
            if (!IsRelevant())
                return "machine non concernée (fixe ou mono-GPU)";
            // With no path passed, the path fallback never applies, and the count reflects only
            // what can be located.
            var targets = GetTargets(null);
            return $"portable multi-GPU, préférence iGPU = {IsApplied(targets)} " +
                   $"({targets.Count} cible(s))";
        }
        catch { return "état indéterminable"; }
    }
}

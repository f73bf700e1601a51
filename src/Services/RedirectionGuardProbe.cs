using System.Runtime.InteropServices;

namespace DeskProfiles.Services;

/// <summary>Lit, pour le processus courant, l'état de la politique d'atténuation
/// « RedirectionTrust » (liens symboliques et jonctions). Utilisé par le rapport de
/// diagnostic : lecture seule, aucun effet de bord sur le lancement.</summary>
public static class RedirectionGuardProbe
{
    /// <summary>
    /// Policy class passed to GetProcessMitigationPolicy; the buffer is a single 4-byte flags
    /// value.
    /// </summary>
    private const int ProcessRedirectionTrustPolicy = 16;
    // b0 = politique appliquée, b1 = audit seulement.
    private const uint RedirectionTrustPolicyBlockNonAdminProcessCreation = 0x1;
    private const uint RedirectionTrustPolicyAuditNonAdminProcessCreation = 0x2;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessMitigationPolicy(
        nint hProcess, int policy, ref uint lpBuffer, nint dwLength);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    /// <summary>Libellé de diagnostic de l'état de la politique.</summary>
    public static string DescribeForDiagnostics()
    {
        try
        {
            uint flags = 0;
            // Failure, e.g. on a Windows that lacks this policy class, yields a label rather than
            // an error.
            if (!GetProcessMitigationPolicy(
                    GetCurrentProcess(), ProcessRedirectionTrustPolicy, ref flags, 4))
                return "non disponible sur ce Windows";
            // The enforce bit is tested before audit, so a value with both bits reports ACTIVE.
            if ((flags & RedirectionTrustPolicyBlockNonAdminProcessCreation) != 0)
                return "ACTIVE : liens symboliques et jonctions refusés aux sessions lancées par "
                    + "DeskProfiles (lanceur qui la transmet, ex. installeur) : quitter "
                    + "DeskProfiles puis le relancer depuis le menu Démarrer";
            if ((flags & RedirectionTrustPolicyAuditNonAdminProcessCreation) != 0)
                return "audit seulement";
            return "inactive";
        }
        catch { return "état indéterminable"; }
    }
}

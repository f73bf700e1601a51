using DeskProfiles.Models;

namespace DeskProfiles.Services;

/// <summary>
/// Outil de diagnostic de l'état de connexion, volontairement hors de MainWindow.xaml.cs.
///
/// Réutilisable tel quel pour tout usage de diagnostic futur sur le même sujet.
/// </summary>
/// <param name="State">État de connexion constaté.</param>
/// <param name="AuthBytes">Taille d'auth.json constatée après l'expiration du délai, pour nourrir les
/// rapports d'essais successifs. Zéro si le fichier n'existait pas.</param>
/// <param name="Reason">Motif du jugement.</param>
public sealed record SignInProbe(SignInState State, long AuthBytes, string Reason)
{
    /// <summary>
    /// AuthBytes appears in the undetermined case only when positive, since zero means auth.json
    /// was absent.
    /// </summary>
    public override string ToString() =>
        State switch
        {
            SignInState.SignedOut => $"aucun compte ({Reason})",
            SignInState.SignedIn => $"connecté (auth.json {AuthBytes} o)",
            _ => AuthBytes > 0
                ? $"indéterminé ({Reason}, auth.json {AuthBytes} o)"
                : $"indéterminé ({Reason})",
        };
}

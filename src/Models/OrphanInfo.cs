namespace DeskProfiles.Models;

/// <summary>
/// Instance ChatGPT en cours qui ne se rattache à aucun profil (reconnexion au démarrage, ou
/// profil supprimé pendant qu'elle tournait).
/// </summary>
public class OrphanInfo
{
    /// <summary>Texte affiché à la place d'un chemin absent : l'instance tourne sur le compte
    /// déjà utilisé.</summary>
    public static Func<string> DefaultAccountText { get; set; } = () => string.Empty;

    public int ProcessId { get; set; }

    /// <summary>--user-data-dir de l'instance ; null si lancée sans.</summary>
    public string? ChromiumDir { get; set; }

    /// <summary>Dossier de données qui contient ChromiumDir : adopté, il devient le
    /// CustomDataDir du nouveau profil, qui garde ainsi le même --user-data-dir.</summary>
    public string? DataRoot => ChromiumDir == null ? null : Path.GetDirectoryName(ChromiumDir);
}

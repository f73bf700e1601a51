namespace DeskProfiles.Services;

/// <summary>One version of the Store package, as the package health check
/// sees it.</summary>
public sealed class AppPackageHealth
{
    /// <summary>False when the candidate version has no registered instance at
    /// all for the current user.</summary>
    public bool Found { get; init; }

    public PackageBlockKind Block { get; init; }

    public string? Version { get; init; }

    /// <summary>
    /// Stays "unknown" when the health check sets no status.
    /// </summary>
    public string Status { get; init; } = "unknown";

    public override string ToString()
    {
        // The block part is left out entirely when Block is None. Any kind other than Servicing is
        // written as "needs-repair".
        string block = Block == PackageBlockKind.None
            ? ""
            : " block=" + (Block == PackageBlockKind.Servicing ? "servicing" : "needs-repair");
        // A null Version prints as "?", for example "version=? status=unknown".
        return $"version={Version ?? "?"} status={Status}{block}";
    }
}

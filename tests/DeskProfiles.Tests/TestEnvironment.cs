using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DeskProfiles.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DeskProfiles.Tests;

/// <summary>
/// Every test runs with a private home folder, so profiles.json, settings, the diagnostics log and
/// the data folders of the services land in a temporary tree, never in the user's.
/// </summary>
internal static class TestEnvironment
{
    public static string Home { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Home = Path.Combine(Path.GetTempPath(), "deskprofiles-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        // The application-data folder only resolves while it exists.
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
    }

    /// <summary>Empties the private home, for a test that needs a first start.</summary>
    public static void Reset()
    {
        foreach (var dir in Directory.GetDirectories(Home)) Directory.Delete(dir, true);
        foreach (var file in Directory.GetFiles(Home)) File.Delete(file);
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The stand-in of the outside servers (stubs/SiteStandIn), on 127.0.0.1.</summary>
    public static SiteStandIn StartSite(string latestVersion = "1.0.0")
    {
        var site = new SiteStandIn(FreePort(), Path.Combine(Home, "site-" + Guid.NewGuid().ToString("N")), latestVersion);
        site.Start();
        return site;
    }
}

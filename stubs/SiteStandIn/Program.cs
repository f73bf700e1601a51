// Starts the stand-in of the outside servers (see SiteStandIn.cs) on 127.0.0.1.
// dotnet run --project stubs/SiteStandIn -- [port] [latest-version] [data-folder]
using DeskProfiles.StandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
string latest = args.Length > 1 ? args[1] : "1.0.0";
string data = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "deskprofiles-standin");
using var site = new SiteStandIn(port, data, latest);
site.Start();
Console.WriteLine($"stand-in on {site.BaseUrl} (latest {latest}), keeping requests in {data}");
Console.WriteLine($"DESKPROFILES_CONTACT_URL={site.BaseUrl}contact.php");
Console.WriteLine($"DESKPROFILES_RELEASE_URL={site.BaseUrl}release.html");
Console.WriteLine($"DESKPROFILES_PING_URL={site.BaseUrl}ping.php");
Console.WriteLine("Ctrl+C to stop.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();

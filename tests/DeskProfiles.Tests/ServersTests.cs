/*
 * Exercises the services that reach outside servers (contact form, telemetry queue, licence
 * activation and release-page check) against a local HTTP site that each test starts on its own.
 * Each test points a service at that site, at a page the site lacks, or at a free port with no
 * listener, through an environment variable or the static VerifyUrl. It then checks the returned
 * status and the files the site writes into its contact or ping directories. Background effects
 * such as telemetry retries are awaited with Until, which polls for up to 15 seconds.
 */
using DeskProfiles.Services;
using Xunit;

namespace DeskProfiles.Tests;

/// <summary>The services that talk to outside servers, against the stand-in of stubs/.</summary>
public class ServersTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so Reset runs before each one; the tests change
    /// process-wide environment variables and read the shared DiagLog file.
    /// </summary>
    public ServersTests() => TestEnvironment.Reset();

    /// <summary>
    /// Category and message are fixed, so only the email and the optional diagnostics vary between
    /// cases, and those are what rejection and scrubbing depend on.
    /// </summary>
    static ContactService.Draft Draft(string email, string? diagnostics = null) => new()
    {
        Email = email, Category = "launch", CategoryLabel = "Lancement", Message = "Ça ne démarre pas.", Diagnostics = diagnostics,
    };

    [Fact]
    public async Task A_contact_draft_is_received_whole_with_keys_and_paths_scrubbed()
    {
        using var site = TestEnvironment.StartSite();
        // The endpoint is read from this variable, so it has to be set before SendAsync for the
        // draft to reach the local site.
        Environment.SetEnvironmentVariable("DESKPROFILES_CONTACT_URL", site.BaseUrl + "contact.php");
        // The raw diagnostics hold a four-group key, a Windows path containing a user name, and an
        // email address, which are the three things the assertions below expect ScrubDiagnostics
        // to mask.
        var raw = "licence ABCD1234-EF567890-12345678-9ABCDEF0\nexe C:\\Users\\Jane Doe\\AppData\\x.exe\nrapport de jane@doe.org";
        var draft = Draft("me@example.org", ContactService.ScrubDiagnostics(raw));

        var result = await ContactService.SendAsync(draft);

        Assert.Equal(ContactService.SendStatus.Success, result.Status);
        // Assert.Single also proves that one send wrote exactly one file.
        var received = File.ReadAllText(Assert.Single(Directory.GetFiles(site.ContactDir)));
        Assert.Contains("email: me@example.org", received);
        Assert.Contains("category: launch", received);
        // The sent body must contain the same preview the user sees, built with Loc.Get and with
        // trailing whitespace trimmed, so the preview and what is sent cannot differ.
        Assert.Contains(ContactService.BuildPreview(draft, Loc.Get).TrimEnd(), received);
        Assert.Contains("Ça ne démarre pas.", received);
        // Only the first group of the key survives; each later group becomes eight asterisks.
        Assert.Contains("ABCD1234-********-********-********", received);
        // The user-name segment of the path is replaced by %USERNAME%, so neither part of the name
        // is sent.
        Assert.Contains("C:\\Users\\%USERNAME%\\AppData", received);
        Assert.DoesNotContain("9ABCDEF0", received);
        Assert.DoesNotContain("Jane", received);
        Assert.DoesNotContain("jane@doe.org", received);
    }

    [Fact]
    public async Task A_refusing_or_unreachable_site_gives_the_matching_status()
    {
        using var site = TestEnvironment.StartSite();
        Environment.SetEnvironmentVariable("DESKPROFILES_CONTACT_URL", site.BaseUrl + "contact.php");
        // An email with no @ is refused by the site, and the site's reason text is expected back
        // in Detail alongside Rejected.
        var refused = await ContactService.SendAsync(Draft("no-address"));
        Assert.Equal((ContactService.SendStatus.Rejected, "adresse e-mail invalide"), (refused.Status, refused.Detail));

        // A missing page on a running site gives Unavailable, which differs from the NetworkError
        // of the dead port below; the empty email never reaches a handler here.
        Environment.SetEnvironmentVariable("DESKPROFILES_CONTACT_URL", site.BaseUrl + "nothing-here.php");
        Assert.Equal(ContactService.SendStatus.Unavailable, (await ContactService.SendAsync(Draft(""))).Status);

        Environment.SetEnvironmentVariable("DESKPROFILES_CONTACT_URL", $"http://127.0.0.1:{TestEnvironment.FreePort()}/contact.php");
        Assert.Equal(ContactService.SendStatus.NetworkError, (await ContactService.SendAsync(Draft(""))).Status);
        // None of the three failures may leave a file in the contact directory.
        Assert.Empty(Directory.GetFiles(site.ContactDir));
    }

    [Fact]
    public async Task Telemetry_queued_while_the_collector_is_away_is_sent_once_it_answers()
    {
        // The port is picked while nothing listens on it, so the first ping fails and the event
        // stays queued.
        int port = TestEnvironment.FreePort();
        Environment.SetEnvironmentVariable("DESKPROFILES_PING_URL", $"http://127.0.0.1:{port}/ping.php");
        bool enabled = true;
        // The lambda captures enabled so that the test can switch telemetry off later; the second
        // delegate supplies fields that every ping carries, checked below as "tier: free".
        var telemetry = new TelemetryService(() => enabled, () => new() { ["lang"] = "fr", ["tier"] = "free" });

        telemetry.Track("second_instance_ok");
        // Track sends in the background, and the DiagLog retry line is the signal that the first
        // attempt failed.
        await Until(() => DiagLog.ReadAll().Contains("telemetry retry second_instance_ok"));
        Assert.Equal(1, telemetry.PendingCount);

        // The site is started on the same port afterwards, which makes the queued event
        // deliverable.
        using var site = new DeskProfiles.StandIn.SiteStandIn(port, Path.Combine(TestEnvironment.Home, "site"), "1.0.0");
        site.Start();
        // FlushAsync is retried inside the loop because the listener may not accept at once; the
        // loop ends when the queue is empty.
        await Until(async () => { await telemetry.FlushAsync(); return telemetry.PendingCount == 0; });
        var ping = File.ReadAllText(Assert.Single(Directory.GetFiles(site.PingDir)));
        Assert.Contains("e: second_instance_ok", ping);
        Assert.Contains("tier: free", ping);

        // Telemetry off: nothing is queued, and what waited is dropped.
        Environment.SetEnvironmentVariable("DESKPROFILES_PING_URL", $"http://127.0.0.1:{TestEnvironment.FreePort()}/ping.php");
        // A new dead port makes setup_done queue again, so ClearPending has something to drop.
        telemetry.Track("setup_done");
        await Until(() => DiagLog.ReadAll().Contains("telemetry retry setup_done"));
        telemetry.ClearPending();
        enabled = false;
        // With enabled false, Track must not queue anything, so the count stays 0 after the clear.
        telemetry.Track("setup_started");
        Assert.Equal(0, telemetry.PendingCount);
    }

    [Fact]
    public async Task No_key_is_accepted_by_the_licence_server()
    {
        using var site = TestEnvironment.StartSite();
        // VerifyUrl is static, so the value persists for any later test in the same process.
        LicenseService.VerifyUrl = site.BaseUrl + "v2/licenses/verify";
        var license = new LicenseService();

        // The site accepts no key, and a failed activation must leave the tier at Free, keep no
        // key and write no licence file.
        var result = await license.ActivateAsync("abcd1234-ef567890-12345678-9abcdef0");

        Assert.Equal(LicenseService.ActivationResult.InvalidKey, result);
        Assert.Equal(LicenseService.LicenseTier.Free, license.Tier);
        Assert.Null(license.LicenseKey);
        Assert.False(File.Exists(LicenseService.LicenseFile));
    }

    [Theory]
    [InlineData("99.1.0", true)]
    [InlineData("1.0.0", false)]
    public async Task The_release_page_tells_whether_a_newer_version_is_out(string latest, bool newer)
    {
        // StartSite takes the version the release page advertises; 99.1.0 is reported as newer and
        // 1.0.0 is not.
        using var site = TestEnvironment.StartSite(latest);
        Environment.SetEnvironmentVariable("DESKPROFILES_RELEASE_URL", site.BaseUrl + "release.html");

        var check = await ReleasePage.CheckAsync("aide");

        Assert.True(check.Ok);
        // Installed is expected to equal ContactService.AppVersion, so the release check and the
        // contact form report the same version.
        Assert.Equal((newer, latest, ContactService.AppVersion), (check.Newer, check.Latest, check.Installed));
    }

    [Fact]
    public async Task An_unreachable_release_page_is_not_ok()
    {
        Environment.SetEnvironmentVariable("DESKPROFILES_RELEASE_URL", $"http://127.0.0.1:{TestEnvironment.FreePort()}/release.html");
        // An unreachable page yields Ok false rather than an exception escaping CheckAsync.
        Assert.False((await ReleasePage.CheckAsync("aide")).Ok);
    }

    /// <summary>
    /// Wraps a synchronous condition so that both overloads share one polling loop.
    /// </summary>
    static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    static async Task Until(Func<Task<bool>> condition)
    {
        // The condition is tested first on every round, then the deadline, then a 100 ms wait, so
        // the assertion only fires once the condition is still false after 15 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(100);
        }
    }
}

/*
 * Tests the sign-in probe, auth-log extraction and crash forensics against files built under the
 * test home. The helper creates the profile directory with an optional auth.json; Probe classifies
 * it as signed in, signed out or unknown, and ExtractAuthLog merges matching lines from the tool
 * log and the app's main log. The crash tests call OnStartup, MarkCleanExit and the UI watchdog in
 * sequence, reading the session marker and DiagLog between calls.
 */
using DeskProfiles.Services;
using Xunit;

namespace DeskProfiles.Tests;

public class SignInAndCrashTests
{
    public SignInAndCrashTests() => TestEnvironment.Reset();

    /// <summary>
    /// A null argument writes no auth.json, which covers the missing-file case; an empty string
    /// writes an empty file.
    /// </summary>
    static string CodexHome(string? authJson)
    {
        var dir = Path.Combine(TestEnvironment.Home, ".deskprofiles", "data-T", "codex-home");
        Directory.CreateDirectory(dir);
        if (authJson != null) File.WriteAllText(Path.Combine(dir, "auth.json"), authJson);
        return dir;
    }

    [Fact]
    public void A_token_in_auth_json_means_signed_in_with_its_size()
    {
        // The API key is null but the tokens object is filled; the JSON is ASCII, so its length
        // equals the byte count expected in AuthBytes.
        var json = "{\"OPENAI_API_KEY\":null,\"tokens\":{\"access_token\":\"abc\",\"refresh_token\":\"def\"}}";
        var probe = SignInStateService.Probe(CodexHome(json));
        Assert.Equal(SignInState.SignedIn, probe.State);
        Assert.Equal(json.Length, probe.AuthBytes);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("{\"OPENAI_API_KEY\":null,\"tokens\":null}")]
    public void No_file_or_no_credentials_means_signed_out(string? json)
        => Assert.Equal(SignInState.SignedOut, SignInStateService.Probe(CodexHome(json)).State);

    [Fact]
    public void A_malformed_auth_json_is_unknown()
    {
        // Truncated JSON must give Unknown, and the probe's text form must not mention SignedIn.
        var probe = SignInStateService.Probe(CodexHome("{\"tokens\": {"));
        Assert.Equal(SignInState.Unknown, probe.State);
        Assert.DoesNotContain("SignedIn", probe.ToString());
    }

    [Fact]
    public void The_log_extract_keeps_only_sign_in_and_error_lines_up_to_the_count()
    {
        var home = CodexHome(null);
        Directory.CreateDirectory(Path.Combine(home, "log"));
        File.WriteAllLines(Path.Combine(home, "log", "codex-tui.log"), new[]
        {
            "10:00 INFO starting", "10:01 INFO login started", "10:02 INFO render", "10:03 ERROR network down",
            "10:04 INFO auth refreshed", "10:05 INFO done",
        });
        // The app/logs directory sits beside the home directory, one level up.
        var appLogs = Path.Combine(Path.GetDirectoryName(home)!, "app", "logs");
        Directory.CreateDirectory(appLogs);
        File.WriteAllLines(Path.Combine(appLogs, "main.log"), new[] { "11:00 sign-in window closed" });
        // Dating main.log a minute ahead makes it the newest file, so its line comes last in the
        // merged extract.
        File.SetLastWriteTimeUtc(Path.Combine(appLogs, "main.log"), DateTime.UtcNow.AddMinutes(1));

        // With errors included and a count of 10, four lines survive: login started, the ERROR
        // line, auth refreshed and the main.log line.
        var all = SignInStateService.ExtractAuthLog(home, true, 10).Split(Environment.NewLine);
        Assert.Equal(4, all.Length);
        Assert.DoesNotContain(all, l => l.Contains("render") || l.Contains("starting"));
        Assert.EndsWith("sign-in window closed", all[^1]);

        // Without errors and with a count of 2, only the last two matching lines remain, each
        // prefixed by its file name, so the count keeps the tail.
        var noErrors = SignInStateService.ExtractAuthLog(home, false, 2).Split(Environment.NewLine);
        Assert.Equal(new[] { "codex-tui.log: 10:04 INFO auth refreshed", "main.log: 11:00 sign-in window closed" }, noErrors);

        // A directory that does not exist gives a message starting "(aucun journal" rather than an
        // empty string.
        Assert.StartsWith("(aucun journal", SignInStateService.ExtractAuthLog(CodexHome(null) + "-none", true, 10));
    }

    [Fact]
    public void An_unclean_end_is_reported_at_the_next_start_and_a_clean_one_is_not()
    {
        // With no marker yet, the first start is described as a first launch.
        CrashForensics.OnStartup();
        Assert.Contains("premier démarrage", CrashForensics.DescribeMarker());

        // This start finds a marker without a clean end, logs the unclean end, and writes a new
        // marker carrying this process id.
        CrashForensics.OnStartup();   // the first session never reached MarkCleanExit
        Assert.Contains("NON propre", CrashForensics.DescribeMarker());
        Assert.Contains("SANS sortie propre", DiagLog.ReadAll());
        var marker = Path.Combine(Path.GetDirectoryName(DiagLog.FilePath)!, "session.marker");
        Assert.Contains("pid=" + Environment.ProcessId, File.ReadAllText(marker));

        CrashForensics.MarkCleanExit();
        // Deleting the log means the check below sees only what the third start writes.
        File.Delete(DiagLog.FilePath);
        CrashForensics.OnStartup();
        Assert.EndsWith("fin propre", CrashForensics.DescribeMarker());
        Assert.DoesNotContain("SANS sortie propre", DiagLog.ReadAll());
        // The marker for the new session has not yet recorded a clean end.
        Assert.DoesNotContain("fin=propre", File.ReadAllText(marker));
    }

    [Fact]
    public void The_watchdog_logs_a_freeze_when_posted_work_never_runs()
    {
        // The callback discards the posted work, as a blocked UI thread would, so the watchdog
        // should log a freeze within the 12-second wait.
        CrashForensics.StartUiWatchdog(work => { /* the UI thread never runs it */ });
        var deadline = DateTime.UtcNow.AddSeconds(12);
        while (DateTime.UtcNow < deadline && !DiagLog.ReadAll().Contains("fil d'interface BLOQUÉ"))
            Thread.Sleep(250);
        Assert.Contains("fil d'interface BLOQUÉ", DiagLog.ReadAll());
    }
}

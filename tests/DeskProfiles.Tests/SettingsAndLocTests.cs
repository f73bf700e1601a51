/*
 * Checks that SettingsService values written by one instance are read back by another, and that
 * Loc falls back to English for a language without a table and returns the key itself when no text
 * exists.
 */
using DeskProfiles.Services;
using Xunit;

namespace DeskProfiles.Tests;

public class SettingsAndLocTests
{
    [Fact]
    public void Settings_are_saved_and_read_back()
    {
        // Reset ensures Load finds no saved settings, so the instance reports a fresh install.
        TestEnvironment.Reset();
        var s = new SettingsService();
        s.Load();
        Assert.True(s.IsFreshInstall);
        s.Language = "de";
        s.TelemetryEnabled = false;
        s.SwitcherEnabled = true;
        s.SwitcherVKey = 0x4B;
        s.ContactEmail = "me@example.org";
        s.Save();

        var again = new SettingsService();
        again.Load();
        // A second instance reading what Save wrote no longer counts as fresh.
        Assert.False(again.IsFreshInstall);
        Assert.Equal(("de", false, true, 0x4Bu, "me@example.org"),
            (again.Language, again.TelemetryEnabled, again.SwitcherEnabled, again.SwitcherVKey, again.ContactEmail));
    }

    [Fact]
    public void A_language_without_a_table_or_a_missing_key_falls_back_to_english()
    {
        // Loc's language is static, so the finally block restores French for the other tests.
        try
        {
            Loc.SetLanguage("fr");
            Assert.Equal("Minimum 2 caractères.", Loc.Get("ErrTooShort"));
            Loc.SetLanguage("it");
            Assert.Equal("Minimum 2 characters.", Loc.Get("ErrTooShort"));
            // A key with no text in any table comes back unchanged.
            Assert.Equal("NoSuchKey", Loc.Get("NoSuchKey"));
        }
        finally { Loc.SetLanguage("fr"); }
    }
}

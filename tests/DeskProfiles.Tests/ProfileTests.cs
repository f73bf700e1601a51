/*
 * Tests profile storage, name rules, hotkey checks and command-line parsing against a temporary
 * environment. Each test starts from TestEnvironment.Reset, and Fresh loads a new ProfileService
 * from disk, so creating a second one checks what was actually saved.
 */
using DeskProfiles.Helpers;
using DeskProfiles.Models;
using DeskProfiles.Services;
using Xunit;

namespace DeskProfiles.Tests;

public class ProfileTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the environment is reset before each one.
    /// </summary>
    public ProfileTests() => TestEnvironment.Reset();

    static ProfileService Fresh()
    {
        var s = new ProfileService();
        s.Load();
        return s;
    }

    [Fact]
    public void Adding_profiles_derives_folders_from_names_and_keeps_custom_ones()
    {
        var service = Fresh();
        Assert.Single(service.Profiles, p => p.IsDefaultProfile);

        // The name is trimmed, and its inner space becomes a hyphen in the derived folder name; a
        // derived folder leaves CustomDataDir null.
        var work = service.Add(" Work Mail ", 1, 2);
        Assert.Equal("Work Mail", work.Name);
        Assert.Null(work.CustomDataDir);
        Assert.Equal(Path.Combine(TestEnvironment.Home, ".deskprofiles", "data-Work-Mail"), work.DataRoot);
        Assert.Equal(Path.Combine(work.DataRoot, "chromium"), work.ChromiumDir);
        Assert.Equal(Path.Combine(work.DataRoot, "codex-home"), work.CodexHome);

        // A folder left on disk by an earlier install is not reused: the suffix is frozen.
        Directory.CreateDirectory(Path.Combine(Profile.ProfilesRoot, "data-Home", "chromium"));
        var home = service.Add("Home", 0, 0);
        // The suffixed folder is stored as CustomDataDir, so it stays fixed even if the naming
        // rule would later pick another one.
        Assert.Equal(Path.Combine(Profile.ProfilesRoot, "data-Home-2"), home.CustomDataDir);

        var custom = Path.Combine(TestEnvironment.Home, "elsewhere");
        Assert.Equal(custom, service.Add("Client", 0, 0, custom).DataRoot);

        // Stored and read back, with the same ids.
        var again = Fresh();
        // Compares the profiles in order, including the default profile, after reloading from
        // disk.
        Assert.Equal(service.Profiles.Select(p => (p.Id, p.Name, p.DataRoot)), again.Profiles.Select(p => (p.Id, p.Name, p.DataRoot)));

        // A file caught half written is kept aside before the default profile replaces it.
        var file = Path.Combine(TestEnvironment.Home, ".config", "DeskProfiles", "profiles.json");
        // Keeps only the first 60 characters, which assumes the saved file is longer than that.
        var half = File.ReadAllText(file)[..60];
        File.WriteAllText(file, half);
        Assert.Single(Fresh().Profiles);
        Assert.Equal(half, File.ReadAllText(file + ".bak"));
    }

    [Fact]
    public void Renaming_a_profile_with_data_keeps_its_folder_and_removing_leaves_an_orphan_folder()
    {
        var service = Fresh();
        var p = service.Add("Alpha", 0, 0);
        var root = p.DataRoot;
        var fresh = service.Add("Beta", 0, 0);

        // Creating codex-home gives the profile data on disk, which is what keeps its folder
        // through the rename.
        Directory.CreateDirectory(Path.Combine(root, "codex-home"));
        service.Rename(p.Id, "Gamma");
        Assert.Equal(root, p.DataRoot);
        // Without data the folder simply follows the name.
        service.Rename(fresh.Id, "Delta");
        Assert.EndsWith("data-Delta", fresh.DataRoot);

        // A folder still owned by a profile is not an orphan; it becomes one after removal, and
        // the folder itself is not deleted.
        Assert.DoesNotContain(root, service.GetOrphanDataDirs());
        service.Remove(p.Id);
        Assert.Contains(root, service.GetOrphanDataDirs());
        Assert.True(Directory.Exists(root));
    }

    [Fact]
    public void A_global_hotkey_needs_a_modifier_and_its_text_reads_back_the_same_key()
    {
        // No modifier is refused, Control with a digit alone is refused, and Control plus Alt with
        // a letter is accepted.
        Assert.False(HotKeyService.IsSafeGlobalHotKey(0, 'A'));
        Assert.False(HotKeyService.IsSafeGlobalHotKey(HotKeyService.MOD_CONTROL, '5'));
        Assert.True(HotKeyService.IsSafeGlobalHotKey(HotKeyService.MOD_CONTROL | HotKeyService.MOD_ALT, 'A'));

        // Insert (0x2D) is named by the system, or in hex where it has no name.
        uint mods = HotKeyService.MOD_CONTROL | HotKeyService.MOD_SHIFT;
        // Formatting and then parsing must return the same modifiers and key.
        Assert.Equal((mods, 0x2Du), HotKeyService.ParseHotKey(HotKeyService.FormatHotKey(mods, 0x2D)));
    }

    [Theory]
    [InlineData("Work", ProfileNameValidator.Result.Valid)]
    [InlineData("  Mon-Profil 2 ", ProfileNameValidator.Result.Valid)]
    [InlineData("   ", ProfileNameValidator.Result.Empty)]
    [InlineData(" a ", ProfileNameValidator.Result.TooShort)]
    [InlineData("abcdefghijklmnopqrstuvwxyz12345", ProfileNameValidator.Result.TooLong)]
    [InlineData("a/b", ProfileNameValidator.Result.InvalidChars)]
    [InlineData("con", ProfileNameValidator.Result.Reserved)]
    [InlineData("chatgpt", ProfileNameValidator.Result.Duplicate)]
    public void Name_rules(string name, ProfileNameValidator.Result expected)
        => Assert.Equal(expected, ProfileNameValidator.Validate(name, new[] { "ChatGPT", "Perso" }));

    [Fact]
    public void Typing_filters_disallowed_characters_without_trimming()
        => Assert.Equal(" abc d-e", ProfileNameValidator.FilterInput(" ab/c d-e!"));

    [Theory]
    // Route B: ArgumentList quotes the whole argument when the folder holds a space.
    [InlineData(@"""C:\App\ChatGPT.exe"" ""--user-data-dir=C:\Users\Jane Doe\.deskprofiles\data-W\chromium"" --x", @"C:\Users\Jane Doe\.deskprofiles\data-W\chromium")]
    // Route A: the value itself is quoted.
    [InlineData(@"ChatGPT.exe --user-data-dir=""C:\Users\Jane Doe\p\chromium"" --x", @"C:\Users\Jane Doe\p\chromium")]
    [InlineData(@"ChatGPT.exe --user-data-dir=C:\p\chromium --x", @"C:\p\chromium")]
    [InlineData(@"ChatGPT.exe --type=renderer", null)]
    public void Reads_back_the_user_data_dir_of_a_command_line(string commandLine, string? expected)
        => Assert.Equal(expected, LaunchService.ExtractUserDataDir(commandLine));
}

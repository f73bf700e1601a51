using DeskProfiles.Helpers;
using DeskProfiles.Models;
using DeskProfiles.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace DeskProfiles.ViewModels;

/// <summary>
/// Wraps a <see cref="Profile"/> and exposes running state for the UI.
/// Also holds the colour and icon preset tables.
/// </summary>
public class ProfileViewModel : ObservableObject
{
    // ── Preset tables ─────────────────────────────────────────────────────────

    /// <summary>Each entry is (primaryHex, backgroundHex) for the avatar tile.</summary>
    public static readonly (string Primary, string Background)[] ColorPresets =
    [
        ("#185FA5", "#E6F1FB"),
        ("#854F0B", "#FAEEDA"),
        ("#0F6E56", "#E1F5EE"),
        ("#534AB7", "#EEEDFE"),
        ("#993556", "#FBEAF0"),
        ("#993C1D", "#FAECE7"),
    ];

    /// <summary>Segoe Fluent Icons glyphs (one single character each).</summary>
    public static readonly (string Glyph, string Label)[] IconPresets =
    [
        ("\uE821", "Work"),
        ("\uE80F", "Home"),
        ("\uE779", "Contact"),
        ("\uE734", "Star"),
        ("\uE774", "Globe"),
        ("\uE929", "Fun"),
        ("\uE72E", "Lock"),
        ("\uE74E", "Save"),
    ];

    // ── State ─────────────────────────────────────────────────────────────────
    private bool _isRunning;
    private bool _needsAttention;
    private SignInState _signInState;

    public Profile Profile { get; }

    /// <summary>Whether this profile's browser is currently running.</summary>
    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            // Equal values return early, so bindings are not re-notified and the attention flag is
            // not cleared again.
            if (_isRunning == value) return;
            _isRunning = value;
            Notify(nameof(IsRunning));
            // IsNotRunning and StatusLabel are derived from _isRunning and raise nothing
            // themselves, so this setter must announce them.
            Notify(nameof(IsNotRunning));
            Notify(nameof(StatusLabel));
            // Closing the browser always clears the attention flag, so a stale badge never
            // survives into the next launch. Opening it leaves the flag as it was.
            if (!value) NeedsAttention = false;  // clear flag when browser closes
        }
    }

    /// <summary>
    /// Set when any notification fires while this profile's browser is running.
    /// </summary>
    public bool NeedsAttention
    {
        get => _needsAttention;
        set
        {
            if (_needsAttention == value) return;
            _needsAttention = value;
            Notify(nameof(NeedsAttention));
        }
    }

    /// <summary>
    /// Whether this profile still carries a live account sign-in.
    /// </summary>
    public SignInState SignInState
    {
        get => _signInState;
        set
        {
            if (_signInState == value) return;
            _signInState = value;
            Notify(nameof(SignInState));
            // ShowSignInWarning is computed from this field, so it must be re-announced here or
            // the badge stays stale.
            Notify(nameof(ShowSignInWarning));
        }
    }

    /// <summary>True when the sign-in warning badge should be shown.</summary>
    public bool ShowSignInWarning => _signInState == SignInState.SignedOut;

    /// <summary>Language-appropriate label for the sign-in warning badge.</summary>
    public string SignInWarningLabel => Loc.Get("SignInMissingBadge");

    public bool IsNotRunning => !_isRunning;

    // ── Computed state labels ─────────────────────────────────────────────────

    /// <summary>True for the profile-0 seed — cannot be deleted.</summary>
    public bool IsDefaultProfile => Profile.IsDefaultProfile;

    /// <summary>False for the profile-0 seed — it cannot be deleted.</summary>
    public bool CanDelete => !Profile.IsDefaultProfile;

    /// <summary>Visibility variant of <see cref="CanDelete"/> for XAML binding.</summary>
    public Visibility CanDeleteVisibility => Profile.IsDefaultProfile
        ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Profile display name — used by the options panel "Name" label.</summary>
    public string Name => Profile.Name;

    /// <summary>"Running" or "Stopped" — shown in the status chip.</summary>
    public string StatusLabel => IsRunning ? Loc.Get("Running") : Loc.Get("Stopped");

    // ── Button labels — re-notified on language change ───────────────────────

    public string LaunchLabel => Loc.Get("Launch");
    public string LaunchTooltip => Loc.Get("Tooltip_Launch"); // concept explanation tooltip
    public string RelaunchLabel => Loc.Get("Relaunch");
    public string DeleteLabel => Loc.Get("DeleteProfile");
    public string RenameLabel => Loc.Get("RenameLabel");
    public string EditLabel => Loc.Get("EditLabel");
    public string StopLabel => Loc.Get("Stop");
    public string StopTooltip => Loc.Get("OptHelp_Stop"); // concept explanation tooltip
    public string FocusLabel => Loc.Get("FocusLabel");
    public string FocusBtnLabel => Loc.Get("FocusBtn");
    public string SavePositionLabel => Loc.Get("SavePositionLabel");
    public string AutoLaunchLabel => Loc.Get("AutoLaunchLabel");
    public string AutoRestartLabel => Loc.Get("AutoRestartLabel");
    /// <summary>
    /// The Pro suffix is appended after the ternary, so a non-Pro user sees the plain label plus "
    /// · Pro" even when a hot key is stored. A saved key is only shown formatted while the Pro
    /// check returns true.
    /// </summary>
    public string HotKeyLabel => ((Profile.HotKeyVKey != 0 && IsProProvider())
        ? string.Format(Loc.Get("HotKeySet"),
            HotKeyService.FormatHotKey(Profile.HotKeyModifiers, Profile.HotKeyVKey))
        : Loc.Get("HotKeyLabel")) + (IsProProvider() ? string.Empty : " · " + Loc.Get("ProLabel"));
    public string OptionsTooltip => Loc.Get("Tooltip_Options");
    public string DataFolderLabel => Loc.Get("DataFolderLabel");
    public string OptHelpLabel => Loc.Get("OptHelpLabel");

    /// <summary>
    /// Pro entitlement check; returns false until it is set.
    /// </summary>
    public static Func<bool> IsProProvider { get; set; } = () => false;

    /// <summary>True when this profile is set to auto-launch at startup.</summary>
    public bool AutoLaunch => Profile.AutoLaunch;

    /// <summary>True when this profile is set to auto-restart after a Windows crash.</summary>
    public bool AutoRestart => Profile.AutoRestart;

    /// <summary>Notify the UI that AutoLaunch/AutoRestart and the hot-key label changed.</summary>
    public void RefreshAutoFlags()
    {
        Notify(nameof(AutoLaunch));
        Notify(nameof(AutoRestart));
        Notify(nameof(HotKeyLabel));
    }

    /// <summary>Re-evaluate the Pro-gated hot-key label after a Pro state change.</summary>
    public void RefreshProState()
    {
        Notify(nameof(HotKeyLabel));
    }

    /// <summary>Notify the UI after the profile name is renamed.</summary>
    public void RefreshName() => Notify(nameof(Name));

    /// <summary>Notify the UI after the profile's colour or icon changes.</summary>
    public void RefreshAppearance()
    {
        // These three are computed fresh on each read, so a colour or icon change shows only after
        // they are re-announced.
        Notify(nameof(IconForeground));
        Notify(nameof(IconBackground));
        Notify(nameof(IconGlyph));
    }

    /// <summary>Foreground brush for the avatar tile glyph.</summary>
    public SolidColorBrush IconForeground =>
        new(ParseHex(ColorPresets[Profile.ColorIndex % ColorPresets.Length].Primary));

    /// <summary>Background brush for the avatar tile.</summary>
    public SolidColorBrush IconBackground =>
        new(ParseHex(ColorPresets[Profile.ColorIndex % ColorPresets.Length].Background));

    /// <summary>Segoe Fluent Icons glyph string for the current icon preset.</summary>
    public string IconGlyph => IconPresets[Profile.IconIndex % IconPresets.Length].Glyph;

    /// <summary>
    /// Indexes wrap with modulo, so ColorIndex 7 maps to preset 1 of 6. A negative index still
    /// yields a negative remainder and throws.
    /// </summary>
    public ProfileViewModel(Profile profile)
    {
        Profile = profile;
        // The static event keeps a reference to this instance until Release unsubscribes it.
        Loc.LanguageChanged += OnLangChanged;
    }

    /// <summary>Unsubscribes from language changes once the profile leaves the list.</summary>
    public void Release() => Loc.LanguageChanged -= OnLangChanged;

    /// <summary>
    /// Every Loc-backed label raises here. A new localized property must be added to this list or
    /// it keeps the old language until something else re-notifies it.
    /// </summary>
    private void OnLangChanged()
    {
        Notify(nameof(StatusLabel));
        Notify(nameof(LaunchLabel));
        Notify(nameof(LaunchTooltip));
        Notify(nameof(RelaunchLabel));
        Notify(nameof(DeleteLabel));
        Notify(nameof(StopLabel));
        Notify(nameof(StopTooltip));
        Notify(nameof(FocusLabel));
        Notify(nameof(FocusBtnLabel));
        Notify(nameof(SavePositionLabel));
        Notify(nameof(AutoLaunchLabel));
        Notify(nameof(AutoRestartLabel));
        Notify(nameof(HotKeyLabel));
        Notify(nameof(OptionsTooltip));
        Notify(nameof(DataFolderLabel));
        Notify(nameof(OptHelpLabel));
        Notify(nameof(RenameLabel));
        Notify(nameof(EditLabel));
        Notify(nameof(SignInWarningLabel));
    }

    /// <summary>
    /// Expects "#RRGGBB" or "RRGGBB" with at least six hex digits. Alpha is always 255. For
    /// example, "#185FA5" gives R=0x18 (24), G=0x5F (95), B=0xA5 (165). A shorter string throws,
    /// and so do non-hex characters.
    /// </summary>
    private static Windows.UI.Color ParseHex(string hex)
    {
        hex = hex.TrimStart('#');
        return Windows.UI.Color.FromArgb(
            255,
            Convert.ToByte(hex[..2], 16),
            Convert.ToByte(hex[2..4], 16),
            Convert.ToByte(hex[4..6], 16));
    }
}

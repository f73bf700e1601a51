using System.Runtime.InteropServices;
using System.Text;

namespace DeskProfiles.Services;

/// <summary>
/// Raccourcis clavier globaux (RegisterHotKey/UnregisterHotKey).
/// Le message loop Win32 tourne dans un THREAD DÉDIÉ (pas le thread UI) :
/// la boucle bloquante GetMessage ne doit jamais geler l'interface — le
/// hotkey se dispatche sur ce thread en arrière-plan, l'abonné doit
/// repasser lui-même sur le thread UI.
/// </summary>
public sealed class HotKeyService : IDisposable
{
    // Modificateurs RegisterHotKey (Win32)
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    public const uint MOD_NOREPEAT = 0x4000;

    private const uint WM_HOTKEY = 0x0312;
    private const uint WM_QUIT = 0x0012;
    private const uint WM_LOOP_WORK = 0x8001; // WM_APP + 1 : signal de travail à la boucle
    private const int HWND_MESSAGE = -3;
    private const uint ASFW_ANY = 0xFFFFFFFF;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll")]
    private static extern nint CreateWindowEx(uint dwExStyle, string lpClassName, string? lpWindowName,
        uint dwStyle, int x, int y, int nWidth, int nHeight,
        nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, uint Msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint dwProcessId);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetKeyNameText(int lParam, StringBuilder lpString, int cchSize);

    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    /// <summary>Déclenché (thread du hotkey loop — notifier l'UI côté appelant) quand un raccourci global est pressé.</summary>
public event Action<string>? HotKeyTriggered;

    /// <summary>Code Win32 de la dernière tentative échouée de RegisterHotKey (0 si ok).</summary>
public int LastRegisterError { get; private set; }

    // ── Thread de boucle des messages ──
    private int _nextId = 0x3000;
    private readonly Dictionary<int, string> _idToProfile = new();
    private readonly Dictionary<string, int> _profileToId = new();
    private nint _loopHwnd;
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _loopQueue = new();

    /// <summary>Lance le thread dédié de la boucle de messages Win32.</summary>
    public HotKeyService()
    {
        var t = new Thread(HotKeyLoop) { IsBackground = true, Name = "HotKeyLoop" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // The wait is capped at 5 s; if the thread has not set _ready by then, _loopHwnd stays
        // zero and Register and Unregister return early.
        _ready.Wait(5000);
    }

    /// <summary>
    /// Thread unique, boucle bloquante de messages. WM_HOTKEY se dispatche
    /// ici en arrière-plan, pas de contrainte UI.
    /// </summary>
    private void HotKeyLoop()
    {
        // Message-only window (parent = HWND_MESSAGE) : thread léger, la
        // boucle GetMessage est parfaitement adaptée pour recevoir WM_HOTKEY.
        _loopHwnd = CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0,
            new nint(HWND_MESSAGE), nint.Zero, nint.Zero, nint.Zero);
        // _ready is signalled before the window check so the constructor never blocks the full
        // timeout when creation fails.
        _ready.Set();
        if (_loopHwnd == nint.Zero) return;

        // Hotkeys are registered with a null hWnd, so WM_HOTKEY is posted to this thread's queue,
        // and GetMessage must filter on zero rather than _loopHwnd.
        while (GetMessage(out MSG m, nint.Zero, 0, 0) > 0)
        {
            if (m.message == WM_HOTKEY)
            {
                // Autorise le processus qui traitera le raccourci à prendre le premier plan.
                AllowSetForegroundWindow(ASFW_ANY);
                int id = m.wParam.ToInt32();
                // The dictionaries are touched only on this thread, through queued jobs, so they
                // need no lock.
                if (_idToProfile.TryGetValue(id, out string? profileId) && profileId is not null)
                    HotKeyTriggered?.Invoke(profileId);
            }
            else if (m.message == WM_LOOP_WORK)
            {
                while (_loopQueue.TryDequeue(out var job))
                    job();
                // Work messages are handled in full here and are not dispatched to the STATIC
                // window.
                continue;
            }
            TranslateMessage(ref m);
            DispatchMessage(ref m);
        }
    }

    /// <summary>
    /// Enregistre un raccourci pour un profil. Bloquant : ne retourne que
    /// quand la boucle l'a exécuté (évite une race d'enregistrement).
    /// </summary>
public bool Register(string profileId, uint modifiers, uint vkey)
    {
        if (vkey == 0 || _loopHwnd == nint.Zero) { LastRegisterError = -1; return false; }
        // Ids come from one counter shared with availability probes, so a probe never reuses a
        // live registration's id.
        int id = Interlocked.Increment(ref _nextId);
        var done = new TaskCompletionSource<bool>();
        _loopQueue.Enqueue(() =>
        {
            // Re-registering a profile first releases its old hotkey, so each profile holds at
            // most one.
            if (_profileToId.TryGetValue(profileId, out int old))
            {
                UnregisterHotKey(nint.Zero, old);
                _idToProfile.Remove(old);
                _profileToId.Remove(profileId);
            }
            // MOD_NOREPEAT is always added so holding the keys fires once, not with each
            // auto-repeat.
            bool ok = RegisterHotKey(nint.Zero, id, modifiers | MOD_NOREPEAT, vkey);
            // GetLastWin32Error is valid here because RegisterHotKey runs on this same thread with
            // SetLastError set.
            LastRegisterError = ok ? 0 : Marshal.GetLastWin32Error();
            if (ok)
            {
                _idToProfile[id] = profileId;
                _profileToId[profileId] = id;
            }
            done.TrySetResult(ok);
        });
        PostMessage(_loopHwnd, WM_LOOP_WORK, nint.Zero, nint.Zero);
        // This blocks the caller until the loop runs the job; calling it from the loop thread
        // itself would deadlock.
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Supprime le raccourci du profil. Idempotent.
    /// </summary>
public void Unregister(string profileId)
    {
        if (_loopHwnd == nint.Zero) return;
        _loopQueue.Enqueue(() =>
        {
            if (!_profileToId.TryGetValue(profileId, out int id)) return;
            UnregisterHotKey(nint.Zero, id);
            _idToProfile.Remove(id);
            _profileToId.Remove(profileId);
        });
        PostMessage(_loopHwnd, WM_LOOP_WORK, nint.Zero, nint.Zero);
    }

    /// <summary>Capture d'essai : enregistre un raccourci sur le thread de la boucle puis le désenregistre.</summary>
public bool IsHotKeyAvailable(uint modifiers, uint vkey)
    {
        if (vkey == 0 || _loopHwnd == nint.Zero) return false;
        var done = new TaskCompletionSource<bool>();
        int id = Interlocked.Increment(ref _nextId);
        _loopQueue.Enqueue(() =>
        {
            bool ok = RegisterHotKey(nint.Zero, id, modifiers | MOD_NOREPEAT, vkey);
            // A successful probe is released at once, so the check leaves no hotkey held.
            if (ok) UnregisterHotKey(nint.Zero, id);
            done.TrySetResult(ok);
        });
        PostMessage(_loopHwnd, WM_LOOP_WORK, nint.Zero, nint.Zero);
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Garde-fou des raccourcis GLOBAUX : lettre/chiffre seul, Ctrl+lettre/chiffre, Alt+lettre/chiffre
    /// et Shift+touche captureraient une frappe ordinaire partout dans Windows
    /// tant que le raccourci existe — rejetés.
    /// </summary>
    public static bool IsSafeGlobalHotKey(uint mods, uint vkey)
    {
        // NOREPEAT is masked off so it does not hide a bare Ctrl, Alt or Shift combination.
        uint normalized = mods & ~(MOD_NOREPEAT);
        // 0x41 to 0x5A are A to Z and 0x30 to 0x39 are 0 to 9; for these keys the virtual-key code
        // equals the ASCII code.
        bool isText = (vkey is >= 0x41 and <= 0x5A) || (vkey >= 0x30 && vkey <= 0x39);
        // (rien|Ctrl)+(lettre|chiffre) : rejeté.
        if ((normalized == 0 || normalized == MOD_CONTROL) && isText) return false;
        // Alt+(lettre|chiffre) : sert déjà aux menus Windows, rejeté.
        if (normalized == MOD_ALT && isText) return false;
        // Shift seul + touche : rejeté.
        if (normalized == MOD_SHIFT) return false;
        return true;
    }

    public static string FormatHotKey(uint mods, uint vkey)
    {
        if (vkey == 0) return string.Empty;
        var parts = new List<string>();
        // The output order is fixed (Win, Ctrl, Shift, Alt), so ParseHotKey reads the same text
        // back to the same values.
        if ((mods & MOD_WIN) != 0) parts.Add("Win");
        if ((mods & MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((mods & MOD_SHIFT) != 0) parts.Add("Shift");
        if ((mods & MOD_ALT) != 0) parts.Add("Alt");
        if (vkey is >= 0x41 and <= 0x5A) parts.Add(((char)vkey).ToString());
        else if (vkey is >= 0x30 and <= 0x39) parts.Add(((char)vkey).ToString());
        else if (vkey is >= 0x70 and <= 0x7B) parts.Add($"F{vkey - 0x70 + 1}");
        else if (vkey == 0x20) parts.Add("Space");
        else parts.Add(HumanKeyName(vkey));
        return string.Join("+", parts);
    }

    private static string HumanKeyName(uint vkey)
    {
        try
        {
            uint scan = MapVirtualKey(vkey, 0);
            if (scan != 0)
            {
                var sb = new StringBuilder(32);
                // The scan code goes in bits 16 to 23 of the lParam format that GetKeyNameText
                // expects.
                if (GetKeyNameText((int)scan << 16, sb, sb.Capacity) > 0) return sb.ToString();
            }
        }
        catch { }
        // When no key name is found, 0xC0 falls back to a backtick to match ParseHotKey; other
        // keys show in hex, for example 0x2D.
        return vkey == 0xC0 ? "`" : $"0x{vkey:X2}";
    }

    /// <summary>
    /// Parse un raccourci texte du type "Ctrl+Alt+B" en (mods, vkey).
    /// </summary>
public static (uint mods, uint vkey) ParseHotKey(string text)
    {
        uint mods = 0, vkey = 0;
        foreach (var part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToUpperInvariant())
            {
                case "CTRL" or "CONTROL": mods |= MOD_CONTROL; break;
                case "ALT": mods |= MOD_ALT; break;
                case "SHIFT": mods |= MOD_SHIFT; break;
                case "WIN" or "WINDOWS": mods |= MOD_WIN; break;
                default:
                    // Only ASCII letters map to valid codes; an accented letter passes IsLetter
                    // but gives an unusable vkey.
                    if (part.Length == 1 && char.IsLetter(part[0])) vkey = char.ToUpperInvariant(part[0]);
                    else if (part.Length == 1 && char.IsDigit(part[0])) vkey = part[0];
                    else if (part.StartsWith("F", StringComparison.OrdinalIgnoreCase) && int.TryParse(part[1..], out int f) && f is >= 1 and <= 12) vkey = (uint)(0x70 + f - 1);
                    else if (part.Equals("SPACE", StringComparison.OrdinalIgnoreCase)) vkey = 0x20;
                    else if (part == "`") vkey = 0xC0;
                    // Any other key is read back from the name FormatHotKey gave it (system key
                    // name, or hex such as 0x2D).
                    else
                        for (uint v = 1; v < 0xFF; v++)
                            if (HumanKeyName(v).Equals(part, StringComparison.OrdinalIgnoreCase)) { vkey = v; break; }
                    break;
            }
        }
        // When the text has no recognised key, vkey is 0, and Register and FormatHotKey treat that
        // as empty.
        return (mods, vkey);
    }

    /// <summary>Désenregistre tous les raccourcis et termine la boucle de messages du thread STA.</summary>
public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_loopHwnd == nint.Zero) return;
        _loopQueue.Enqueue(() =>
        {
            // The cleanup runs on the loop thread because hotkeys can only be unregistered by the
            // thread that registered them.
            foreach (int id in _idToProfile.Keys)
                UnregisterHotKey(nint.Zero, id);
            _idToProfile.Clear();
            _profileToId.Clear();
            // WM_QUIT is posted from inside the job, so the loop exits only after the
            // unregistering has run.
            PostMessage(_loopHwnd, WM_QUIT, nint.Zero, nint.Zero);
        });
        PostMessage(_loopHwnd, WM_LOOP_WORK, nint.Zero, nint.Zero);
    }

    private bool _disposed;
}

/// <summary>
/// Motif d'échec du lancement d'une application : type d'échec et détail.
/// </summary>
public sealed class LaunchFailure
{
    public LaunchFailureKind Kind { get; init; }
    public string Detail { get; init; } = string.Empty;
}

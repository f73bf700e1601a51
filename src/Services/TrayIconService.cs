using System.Runtime.InteropServices;
using DeskProfiles.ViewModels;
using Microsoft.UI.Dispatching;

namespace DeskProfiles.Services;

/// <summary>
/// Icône de la zone de notification : infobulle, clic = fenêtre, menu des profils, bulles, et
/// signal « une fenêtre demande l'attention » (clignotement du bouton de barre des tâches).
/// Comme HotKeyService, la boucle de messages Win32 tourne dans un THREAD DÉDIÉ, sur une
/// fenêtre cachée ; tout ce qui touche le view model repasse par le thread UI.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private const uint WM_APP = 0x8000;
    private const uint WM_TRAY_CALLBACK = WM_APP + 2;   // notifications de l'icône
    private const uint WM_TRAY_SHOW_MENU = WM_APP + 3;  // menu prêt (instantané des profils pris)
    private const uint WM_CLOSE = 0x0010;
    private const uint WM_DESTROY = 0x0002;
    private const uint WM_NULL = 0x0000;
    private const uint WM_CONTEXTMENU = 0x007B;
    private const uint WM_LBUTTONDBLCLK = 0x0203;
    private const uint WM_GETICON = 0x007F;
    private const uint NIN_SELECT = 0x0400;
    private const uint NIN_KEYSELECT = 0x0401;
    private const uint NIN_BALLOONHIDE = 0x0403;
    private const uint NIN_BALLOONTIMEOUT = 0x0404;
    private const uint NIN_BALLOONUSERCLICK = 0x0405;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const uint NIF_MESSAGE = 0x01, NIF_ICON = 0x02, NIF_TIP = 0x04, NIF_INFO = 0x10, NIF_SHOWTIP = 0x80;
    private const uint NIIF_INFO = 0x01, NIIF_WARNING = 0x02;
    private const uint NOTIFYICON_VERSION_4 = 4;
    private const uint MF_STRING = 0x0000, MF_CHECKED = 0x0008, MF_SEPARATOR = 0x0800;
    private const uint TPM_RIGHTBUTTON = 0x0002, TPM_BOTTOMALIGN = 0x0020, TPM_RETURNCMD = 0x0100;
    private const int HSHELL_FLASH = 0x8006;  // HSHELL_REDRAW | HSHELL_HIGHBIT
    private const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10;
    private const uint WS_POPUP = 0x80000000;
    private const int CmdShowWindow = 1, CmdQuit = 2, CmdFirstProfile = 100;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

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

    private struct POINT { public int X, Y; }

    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpData);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint dwExStyle, string lpClassName, string? lpWindowName,
        uint dwStyle, int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);
    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG lpMsg);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int nExitCode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);
    [DllImport("user32.dll")]
    private static extern bool RegisterShellHookWindow(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool DeregisterShellHookWindow(nint hWnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint hMenu, uint uFlags, nint uIDNewItem, string? lpNewItem);
    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint hMenu, uint uFlags, int x, int y, nint hWnd, nint lptpm);
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint hMenu);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint uType);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hinst, string lpszName, uint uType, int cx, int cy, uint fuLoad);
    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint hInstance, nint lpIconName);
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    /// <summary>Levé (thread de la boucle) avec le PID d'une fenêtre d'un autre processus qui
    /// clignote pour demander l'attention ; l'abonné repasse lui-même sur le thread UI.</summary>
    public Action<int>? OnWindowAttention { get; set; }

    private readonly nint _mainHwnd;
    private readonly DispatcherQueue _ui;
    private readonly WndProc _wndProc;   // gardé vivant tant que la fenêtre existe
    private readonly ManualResetEventSlim _ready = new(false);
    private nint _hwnd;
    private nint _icon;
    private uint _shellHookMessage;
    private MainViewModel? _viewModel;
    private Action _showWindow = () => { };
    private Action _quitApp = () => { };
    private List<ProfileViewModel> _menuProfiles = new();
    // Suite de la dernière bulle affichée (un clic dessus ramène la fenêtre et/ou ouvre le reste).
    private (bool BringForward, Action? OnRequested) _balloon;
    private bool _disposed;

    public TrayIconService(IntPtr hwnd)
    {
        _mainHwnd = hwnd;
        // Construit sur le thread UI (MainWindow) : c'est là que repassent les actions du menu.
        _ui = DispatcherQueue.GetForCurrentThread();
        _wndProc = WindowProc;
    }

    public void Initialize(MainViewModel viewModel, Action showWindow, Action quitApp)
    {
        _viewModel = viewModel;
        _showWindow = showWindow;
        _quitApp = quitApp;
        var t = new Thread(TrayLoop) { IsBackground = true, Name = "TrayIconLoop" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        _ready.Wait(5000);
    }

    private void TrayLoop()
    {
        try
        {
            nint instance = GetModuleHandle(null);
            var wc = new WNDCLASSEX
            {
                cbSize = Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance = instance,
                lpszClassName = "DeskProfiles.TrayIcon",
            };
            RegisterClassEx(ref wc);
            // Fenêtre de premier niveau cachée (pas message-only) : RegisterShellHookWindow l'exige.
            _hwnd = CreateWindowEx(0, wc.lpszClassName, "DeskProfiles tray", WS_POPUP, 0, 0, 0, 0,
                nint.Zero, nint.Zero, instance, nint.Zero);
            if (_hwnd == nint.Zero) { DiagLog.Write("icône de notification : fenêtre non créée"); return; }

            _shellHookMessage = RegisterWindowMessage("SHELLHOOK");
            RegisterShellHookWindow(_hwnd);
            _icon = LoadTrayIcon();
            var data = NewData(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
            data.szTip = "DeskProfiles";
            bool added = Shell_NotifyIcon(NIM_ADD, ref data);
            data.uVersion = NOTIFYICON_VERSION_4;
            Shell_NotifyIcon(NIM_SETVERSION, ref data);
            DiagLog.Write("icône de notification : " + (added ? "ajoutée" : "ÉCHEC de l'ajout"));
        }
        finally { _ready.Set(); }

        while (GetMessage(out MSG m, nint.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref m);
            DispatchMessage(ref m);
        }
    }

    /// <summary>Assets\app.ico, sinon l'icône de la fenêtre principale, sinon celle de Windows.</summary>
    private nint LoadTrayIcon()
    {
        string ico = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        nint icon = File.Exists(ico) ? LoadImage(nint.Zero, ico, IMAGE_ICON, 16, 16, LR_LOADFROMFILE) : nint.Zero;
        if (icon == nint.Zero) icon = SendMessage(_mainHwnd, WM_GETICON, 2 /* ICON_SMALL2 */, nint.Zero);
        if (icon == nint.Zero) icon = LoadIcon(nint.Zero, 32512 /* IDI_APPLICATION */);
        return icon;
    }

    private NOTIFYICONDATA NewData(uint flags) => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _hwnd,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = WM_TRAY_CALLBACK,
        hIcon = _icon,
        szTip = string.Empty,
        szInfo = string.Empty,
        szInfoTitle = string.Empty,
    };

    private nint WindowProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_TRAY_CALLBACK)
        {
            switch ((uint)(lParam.ToInt64() & 0xFFFF))
            {
                case NIN_SELECT:
                case NIN_KEYSELECT:
                case WM_LBUTTONDBLCLK:
                    _showWindow();
                    break;
                case WM_CONTEXTMENU:
                    // Instantané des profils pris sur le thread UI, puis menu ici.
                    _ui.TryEnqueue(() =>
                    {
                        _menuProfiles = _viewModel?.Profiles.ToList() ?? new();
                        PostMessage(_hwnd, WM_TRAY_SHOW_MENU, nint.Zero, nint.Zero);
                    });
                    break;
                case NIN_BALLOONUSERCLICK:
                    var (bringForward, onRequested) = _balloon;
                    _balloon = default;
                    DiagLog.Write("bulle cliquée");
                    if (bringForward) _showWindow();
                    if (onRequested != null) _ui.TryEnqueue(() => onRequested());
                    break;
                case NIN_BALLOONTIMEOUT:
                case NIN_BALLOONHIDE:
                    _balloon = default;
                    break;
            }
            return nint.Zero;
        }
        if (msg == WM_TRAY_SHOW_MENU)
        {
            ShowMenu();
            return nint.Zero;
        }
        if (msg == _shellHookMessage && _shellHookMessage != 0)
        {
            if ((int)wParam.ToInt64() == HSHELL_FLASH)
            {
                GetWindowThreadProcessId(lParam, out uint pid);
                if (pid != 0 && pid != (uint)Environment.ProcessId)
                    OnWindowAttention?.Invoke((int)pid);
            }
            return nint.Zero;
        }
        if (msg == WM_DESTROY)
        {
            PostQuitMessage(0);
            return nint.Zero;
        }
        return DefWindowProc(hWnd, msg, wParam, lParam);
    }

    private void ShowMenu()
    {
        var profiles = _menuProfiles;
        nint menu = CreatePopupMenu();
        for (int i = 0; i < profiles.Count; i++)
            AppendMenu(menu, MF_STRING | (profiles[i].IsRunning ? MF_CHECKED : 0), CmdFirstProfile + i, profiles[i].Name);
        if (profiles.Count > 0) AppendMenu(menu, MF_SEPARATOR, nint.Zero, null);
        AppendMenu(menu, MF_STRING, CmdShowWindow, Loc.Get("ShowWindow"));
        AppendMenu(menu, MF_STRING, CmdQuit, Loc.Get("QuitApp"));

        GetCursorPos(out POINT pt);
        // Sans premier plan, le menu ne se ferme pas quand on clique ailleurs.
        SetForegroundWindow(_hwnd);
        int cmd = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON | TPM_BOTTOMALIGN, pt.X, pt.Y, _hwnd, nint.Zero);
        PostMessage(_hwnd, WM_NULL, nint.Zero, nint.Zero);
        DestroyMenu(menu);

        if (cmd == CmdShowWindow) _showWindow();
        else if (cmd == CmdQuit) _ui.TryEnqueue(() => _quitApp());
        else if (cmd >= CmdFirstProfile && cmd - CmdFirstProfile < profiles.Count && _viewModel is { } vm)
        {
            var pvm = profiles[cmd - CmdFirstProfile];
            // Comme le raccourci du profil : lancé → premier plan, sinon lancement.
            _ui.TryEnqueue(() =>
            {
                DiagLog.Write($"icône de notification : profil '{pvm.Name}' demandé (running={pvm.IsRunning})");
                if (pvm.IsRunning) vm.FocusNotifyingFailure(pvm);
                else vm.LaunchNotifyingFailure(pvm);
            });
        }
    }

    public void UpdateTooltip(string text)
    {
        if (_hwnd == nint.Zero || _disposed) return;
        var data = NewData(NIF_TIP | NIF_SHOWTIP);
        data.szTip = text.Length > 127 ? text.Substring(0, 127) : text;
        Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    public void ShowBalloon(string title, string message, bool warning = false, bool bringForward = false, Action? onRequested = null)
    {
        if (_hwnd == nint.Zero || _disposed) return;
        _balloon = (bringForward, onRequested);
        var data = NewData(NIF_INFO);
        data.szInfoTitle = title.Length > 63 ? title.Substring(0, 63) : title;
        data.szInfo = message.Length > 255 ? message.Substring(0, 255) : message;
        data.dwInfoFlags = warning ? NIIF_WARNING : NIIF_INFO;
        bool shown = Shell_NotifyIcon(NIM_MODIFY, ref data);
        DiagLog.Write($"bulle{(warning ? " (avertissement)" : "")} « {title} »{(shown ? "" : " NON affichée")}");
    }

    public void Beep() => MessageBeep(0);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_hwnd == nint.Zero) return;
        var data = NewData(0);
        Shell_NotifyIcon(NIM_DELETE, ref data);
        DeregisterShellHookWindow(_hwnd);
        // WM_CLOSE → DestroyWindow (DefWindowProc) sur le thread de la boucle → WM_DESTROY → fin.
        PostMessage(_hwnd, WM_CLOSE, nint.Zero, nint.Zero);
    }
}

using System.Runtime.InteropServices;

namespace DeskProfiles.Services;

/// <summary>
/// Surveille le changement de fenêtre au premier plan via SetWinEventHook
/// (EVENT_SYSTEM_FOREGROUND) et remonte le PID de fenêtre concernée.
/// Hook out-of-context : aucune DLL à injecter côté cible.
/// </summary>
public sealed class ForegroundWatcherService : IDisposable
{
    // Doit être CONSERVÉ : tant que le hook vit, le GC ne doit pas libérer le
    // delegate (instance par service, vivante pour toute la session).
    private WinEventProc? _proc;

    /// <summary>Maintenu pour le cleanup via UnhookWinEvent.</summary>
    private nint _hook = nint.Zero;
    private bool _disposed;
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    private delegate void WinEventProc(nint hWinEventHook, uint eventType, nint hwnd,
        int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodProcess,
        WinEventProc pfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hWinEventHook);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint lpdwProcessId);

    /// <summary>
    /// Déclenché à chaque changement de premier plan avec le PID
    /// de la fenêtre. Le handler doit basculer sur le thread UI.
    /// </summary>
public Action<int>? ForegroundChanged { get; set; }

    /// <summary>
    /// Installe le WinEventHook (EVENT_SYSTEM_FOREGROUND, out-of-context).
    /// Idempotent : sans effet si déjà actif.
    /// </summary>
    public void Start()
    {
        if (_hook != nint.Zero) return;
        // The delegate is stored in a field before the hook is installed, so the GC cannot collect
        // it while native code still calls it.
        _proc = FireEvent;
        // With out-of-context flags and zero process and thread, events come from every process
        // and run on the thread that called Start, which needs a message loop.
        _hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
            nint.Zero, _proc, 0, 0, WINEVENT_OUTOFCONTEXT);
    }

    private void FireEvent(nint hook, uint eventType, nint hwnd,
        int idObject, int idChild, uint thread, uint time)
    {
        // A zero hwnd is skipped because foreground events can arrive with no window.
        if (hwnd == nint.Zero) return;
        GetWindowThreadProcessId(hwnd, out uint pid);
        // PID 0 means the window could not be resolved, so no event is raised.
        if (pid != 0) ForegroundChanged?.Invoke((int)pid);
    }

    /// <summary>
    /// Retire le WinEventHook. Idempotent.
    /// </summary>
    public void Dispose()
    {
        // After Dispose, Start can reinstall the hook, because _hook is reset to zero and
        // _disposed is not checked there.
        if (_disposed) return;
        _disposed = true;
        if (_hook != nint.Zero)
        {
            UnhookWinEvent(_hook);
            _hook = nint.Zero;
        }
    }
}

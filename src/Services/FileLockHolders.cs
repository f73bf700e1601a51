using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DeskProfiles.Services;

/// <summary>
/// Trouve les processus qui verrouillent réellement des fichiers d'un dossier
/// (Restart Manager). Sert à expliquer pourquoi une suppression échoue avec
/// « le fichier est utilisé par un autre processus ».
/// </summary>
public static class FileLockHolders
{
    private const int ERROR_MORE_DATA = 234;
    private const int MAX_FILES = 200;

    /// <summary>
    /// Processus verrouillant actuellement un fichier du chemin donné (dossier
    /// parcouru récursivement, ou fichier unique). Entrées <c>x.exe(pid)</c>, dédupliquées.
    /// Vide si aucun verrou n'est trouvé ou en cas d'échec.
    /// </summary>
    public static IReadOnlyList<string> Find(string path)
    {
        try
        {
            // Only the first 200 files of a folder are registered, so a lock on a later file in
            // enumeration order goes unreported.
            string[] files = File.Exists(path)
                ? new[] { path }
                : Directory.Exists(path)
                    ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Take(MAX_FILES).ToArray()
                    : Array.Empty<string>();
            if (files.Length == 0) return Array.Empty<string>();

            // The session key buffer must hold 32 characters plus the terminating NUL, or
            // RmStartSession overruns it.
            var key = new StringBuilder(33); // 32 car. + NUL
            if (RmStartSession(out uint session, 0, key) != 0) return Array.Empty<string>();
            try
            {
                if (RmRegisterResources(session, (uint)files.Length, files,
                        0, IntPtr.Zero, 0, IntPtr.Zero) != 0)
                    return Array.Empty<string>();

                uint needed = 0, count = 0, rebootReasons = 0;
                RM_PROCESS_INFO[]? buf = null;
                int rc = 0;
                // The list can grow between calls, so ERROR_MORE_DATA is retried with a larger
                // buffer; after three attempts without success, buf is non-null but rc is not
                // zero.
                for (int i = 0; i < 3; i++)
                {
                    // On the first pass buf is null and count is 0, which only asks how many
                    // entries are needed.
                    rc = RmGetList(session, out needed, ref count, buf, ref rebootReasons);
                    if (rc == 0)
                        break;
                    if (rc != ERROR_MORE_DATA)
                        return Array.Empty<string>();
                    count = needed;
                    buf = new RM_PROCESS_INFO[needed];
                }
                // A null buf means the first call succeeded with zero entries, so nothing holds a
                // lock; a non-zero rc means the last buffer was never filled.
                if (buf is null || rc != 0) return Array.Empty<string>();

                var names = new List<string>();
                // Count is bounded by buf.Length as well, so no entry past the buffer is read.
                for (int i = 0; i < (int)count && i < buf.Length; i++)
                {
                    int pid = buf[i].Process.ProcessId;
                    string exe;
                    // The process may have exited since the list was taken; fall back to the
                    // Restart Manager app name, or "?" if it is blank.
                    try { exe = Process.GetProcessById(pid).ProcessName + ".exe"; }
                    catch { exe = string.IsNullOrWhiteSpace(buf[i].strAppName) ? "?" : buf[i].strAppName; }
                    string entry = $"{exe}({pid})";
                    // Linear dedup is fine here because the list is at most a few entries.
                    if (!names.Contains(entry)) names.Add(entry);
                }
                return names;
            }
            finally { RmEndSession(session); }
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private struct RM_UNIQUE_PROCESS
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    /// <summary>
    /// The layout must match the native structure: 256 and 64 are fixed character counts, and the
    /// Bool marshals as a 4-byte BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strAppName;                       // CCH_RM_MAX_APP_NAME + 1
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags,
        StringBuilder strSessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle,
        uint nFiles, string[] rgsFilenames,
        uint nApplications, IntPtr rgApplications, uint nServices, IntPtr rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint pSessionHandle,
        out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);
}

using System.Runtime.InteropServices;
using System.Text;

namespace DeskProfiles.Services;

/// <summary>Lit l'environnement d'un PROCESSUS PAR PID via <c>NtQueryInformationProcess</c>
/// + <c>ReadProcessMemory</c> (BLOC d'environnement du PEB), sans dépendance complémentaire.
/// DIAGNOSTIC UNIQUEMENT : ne modifie rien, ne sert qu'à distinguer deux processus du même
/// nom d'image dans le rapport « visibilité des liens d'authentification ».</summary>
public static class ProcessEnvironmentReader
{
    // Droits de lecture seule du diagnostic.
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    /// <summary>
    /// Both rights are needed: query for NtQueryInformationProcess, VM read for every
    /// ReadProcessMemory on the target.
    /// </summary>
    private const uint PROCESS_VM_READ = 0x0010;

    private const int PROCESS_BASIC_INFORMATION_CLASS = 0;
    /// <summary>
    /// These offsets match only the 64-bit layouts of PEB and RTL_USER_PROCESS_PARAMETERS, which is
    /// why TryReadAll rejects nint.Size other than 8.
    /// </summary>
    private const int PEB_PROCESS_PARAMETERS_OFFSET = 0x20;   // x64
    private const int RTL_PARAMS_ENVIRONMENT_OFFSET = 0x80;   // x64
    private const int RTL_PARAMS_ENVIRONMENT_SIZE_OFFSET = 0x3F0; // x64

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInfo
    {
        public nint ExitStatus;
        public nint PebBaseAddress;
        public nint AffinityMask;
        public nint BasePriority;
        public nint UniqueProcessId;
        public nint InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint process, int infoClass,
        ref ProcessBasicInfo info, int infoLength, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint desiredAccess, bool inherit, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(
        nint process, nint baseAddress, byte[] buffer, nint size, out nint bytesRead);

    /// <summary>Lit une variable d'environnement du processus <paramref name="pid"/>.
    /// Renvoie <c>false</c> si on ne peut pas lire (accès refusé, processus disparu,
    /// architecture inattendue) : l'appelant raisonne alors en « non lisible ».</summary>
    public static bool TryGet(int pid, string name, out string? value, out string? error)
    {
        value = null;
        // On failure value stays null and error carries the cause; on success a missing variable
        // still returns true with value null.
        if (!TryReadAll(pid, out var env, out error)) return false;
        env!.TryGetValue(name, out value);
        return true;
    }

    /// <summary>Lit le bloc d'environnement COMPLET d'un processus 64 bits.</summary>
    public static bool TryReadAll(int pid, out Dictionary<string, string>? env, out string? error)
    {
        env = null;
        error = null;
        // A 32-bit host cannot use the x64 offsets below, so it reports instead of reading wrong
        // addresses.
        if (nint.Size != 8) { error = "process 32 bits"; return false; }

        // A zero handle means access was denied or the process is gone; the Win32 code goes into
        // the error text.
        var process = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
        if (process == nint.Zero)
        {
            error = $"OpenProcess {Marshal.GetLastWin32Error()}";
            return false;
        }

        try
        {
            var info = new ProcessBasicInfo();
            var status = NtQueryInformationProcess(
                process, PROCESS_BASIC_INFORMATION_CLASS, ref info,
                Marshal.SizeOf(info), out _);
            // A nonzero NTSTATUS leaves PebBaseAddress unset, so the chain of reads must not
            // start.
            if (status != 0)
            {
                error = $"NtQueryInformationProcess 0x{status:X8}";
                return false;
            }

            // PEB → RTL_USER_PROCESS_PARAMETERS → Environment (pointeur + taille).
            if (!ReadPointer(process, info.PebBaseAddress + PEB_PROCESS_PARAMETERS_OFFSET,
                    out var parameters) ||
                !ReadPointer(process, parameters + RTL_PARAMS_ENVIRONMENT_OFFSET, out var envBlock) ||
                !ReadPointer(process, parameters + RTL_PARAMS_ENVIRONMENT_SIZE_OFFSET, out var size))
            {
                error = $"ReadProcessMemory {Marshal.GetLastWin32Error()}";
                return false;
            }

            // Garde-fou : un environnement réaliste tient en quelques dizaines de Ko.
            if (size <= 0 || size > 1024 * 1024) size = 64 * 1024;
            // Example: a reported size of 0 or 2 MB falls back to 64 KB, so a garbage size never
            // allocates more than 1 MB.
            var buffer = new byte[(int)size];
            if (!ReadProcessMemory(process, envBlock, buffer, size, out var read) ||
                read == 0)
            {
                error = $"ReadProcessMemory {Marshal.GetLastWin32Error()}";
                return false;
            }

            // Names compare case-insensitively, so "Path" and "PATH" address one entry.
            env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Bloc « UTF-16 » terminé par NUL+NUL : paires tronquées à la fin de lecture.
            var text = Encoding.Unicode.GetString(buffer, 0, (int)read);
            // Reading may stop mid-block, so the last piece can be a cut-off pair; empty pieces
            // after the NUL+NUL end are skipped by the length test.
            foreach (var pair in text.Split('\0'))
            {
                if (pair.Length < 2) continue;
                // Searching from index 1 keeps entries whose name itself starts with '=' (such as
                // "=C:=C:\x") from splitting at position 0.
                var idx = pair.IndexOf('=', 1);
                if (idx > 0) env[pair.Substring(0, idx)] = pair[(idx + 1)..];
            }
            return true;
        }
        catch (Exception ex)
        {
            error = $"{ex.GetType().Name}: {ex.Message}";
            return false;
        }
        finally
        {
            // Runs on every path after a successful OpenProcess, including early returns and
            // exceptions.
            CloseHandle(process);
        }
    }

    private static bool ReadPointer(nint process, nint address, out nint value)
    {
        var buffer = new byte[8];
        var ok = ReadProcessMemory(process, address, buffer, 8, out _);
        // Reads 8 bytes as a 64-bit pointer, matching the x64 guard; on failure the output is
        // zero.
        value = ok ? (nint)BitConverter.ToInt64(buffer, 0) : nint.Zero;
        return ok;
    }
}

using System.Text.Json;
using Microsoft.Win32;

namespace DeskProfiles.Services;

/// <summary>
/// Variables of a profile set in HKCU\Environment for the duration of one activation (route A),
/// then put back as they were. A record of the previous values is written before anything
/// changes, so a start after a crash mid-activation can restore them (RecoverAtStartup).
/// </summary>
public static class TransientUserEnvironment
{
    const string EnvironmentKey = "Environment";

    // One activation at a time: launches come from the UI thread and from thread-pool retries.
    static readonly object Gate = new();

    static string RecordFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeskProfiles", "hkcu-env.json");

    /// <summary>Value and kind of one variable before the activation; Value null = absent.</summary>
    sealed record PreviousValue(string Name, string? Value, RegistryValueKind Kind);

    public static T With<T>(IReadOnlyDictionary<string, string> variables, Func<T> action)
    {
        lock (Gate)
        {
            var previous = new List<PreviousValue>();
            using (var key = Registry.CurrentUser.CreateSubKey(EnvironmentKey))
            {
                foreach (var name in variables.Keys)
                    previous.Add(Read(key, name));
            }
            // The record goes to disk before the first write, so nothing is changed that a later
            // start could not undo.
            Directory.CreateDirectory(Path.GetDirectoryName(RecordFile)!);
            File.WriteAllText(RecordFile, JsonSerializer.Serialize(previous));
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(EnvironmentKey))
                {
                    foreach (var (name, value) in variables)
                        key.SetValue(name, value, RegistryValueKind.String);
                }
                return action();
            }
            finally
            {
                Restore(previous);
                try { File.Delete(RecordFile); } catch { }
            }
        }
    }

    /// <summary>
    /// A record left behind means an activation never restored the user's variables (crash or
    /// forced close): they are put back and the record dropped.
    /// </summary>
    public static void RecoverAtStartup()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(RecordFile)) return;
                var previous = JsonSerializer.Deserialize<List<PreviousValue>>(File.ReadAllText(RecordFile)) ?? new();
                Restore(previous);
                File.Delete(RecordFile);
                DiagLog.Write("environnement HKCU : activation interrompue → restauré " +
                              string.Join(", ", previous.Select(p => p.Name + "=" + (p.Value ?? "(absente)"))));
            }
            catch (Exception ex)
            {
                DiagLog.Write("environnement HKCU : restauration impossible " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    public static string DescribeForDiagnostics(params string[] names)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(EnvironmentKey, false);
            var parts = names.Select(name =>
            {
                var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                return name + "=" + (value ?? "(absente)");
            });
            return string.Join(" ", parts) + " reprise=" + (File.Exists(RecordFile) ? "EN ATTENTE" : "aucune");
        }
        catch (Exception ex)
        {
            return "illisible (" + ex.GetType().Name + ")";
        }
    }

    static PreviousValue Read(RegistryKey key, string name)
    {
        // DoNotExpandEnvironmentNames keeps a user's own %variables% as written.
        var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        return new PreviousValue(name, value, value == null ? RegistryValueKind.String : key.GetValueKind(name));
    }

    static void Restore(IEnumerable<PreviousValue> previous)
    {
        using var key = Registry.CurrentUser.CreateSubKey(EnvironmentKey);
        foreach (var p in previous)
        {
            if (p.Value == null) key.DeleteValue(p.Name, throwOnMissingValue: false);
            else key.SetValue(p.Name, p.Value, p.Kind);
        }
    }
}

/*
 * Keeps named string values per machine: on Windows under a local-machine registry key, and
 * elsewhere in a JSON file in the working directory. GetValue reads a value and, when it is
 * missing and a factory is given, creates, stores and returns it. SetValue stores a value, or
 * removes it when the input is blank. On the file path, one lock covers each read-modify-write,
 * which serializes callers within this process only.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using BriraRex.Analyzer.Service.Shared.Settings;

namespace BriraRex.Analyzer.Service.Shared;

public static class DeviceStorageHelper
{
    private const string RootRegistryKey = @"Software\BriraRex\Analyze\";
    private static readonly object StorageLock = new();
    private static string StorageFile => Path.Combine(AnalyzerSettings.WorkingDir, "DeviceStorage.json");

    public static string GetValue(string name, Func<string> whenNull)
    {
        object val;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // CreateSubKey opens the key or creates it, so the first call on a machine makes the
            // key.
            using var key = Registry.LocalMachine.CreateSubKey(RootRegistryKey);
            val = key.GetValue(name);

            // The factory runs only for a missing value, so a generated id is stored on the first
            // call and returned unchanged afterwards.
            if (val == null && whenNull != null)
            {
                val = whenNull();
                key.SetValue(name, val);
            }


            return val?.ToString();
        }
        else
        {
            lock (StorageLock)
            {
                var values = ReadStorage();
                // When the name is absent, stored stays null and the factory path is taken.
                values.TryGetValue(name, out var stored);
                if (stored == null && whenNull != null)
                {
                    stored = values[name] = whenNull();
                    File.WriteAllText(StorageFile, JsonSerializer.Serialize(values));
                }

                return stored;
            }
        }
    }

    public static string SetValue(string name, string value)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            using var key = Registry.LocalMachine.CreateSubKey(RootRegistryKey);

            // A blank or whitespace value deletes the entry; false suppresses the error when it is
            // already absent.
            if (string.IsNullOrWhiteSpace(value))
                key.DeleteValue(name, false);
            else
                key.SetValue(name, value);

            return value;
        }
        else
        {
            lock (StorageLock)
            {
                var values = ReadStorage();
                // Same blank-means-remove rule as the registry branch.
                if (string.IsNullOrWhiteSpace(value))
                    values.Remove(name);
                else
                    values[name] = value;

                File.WriteAllText(StorageFile, JsonSerializer.Serialize(values));
                return value;
            }
        }
    }

    // Off Windows the values live in a JSON file of names and values in WorkingDir.
    private static Dictionary<string, string> ReadStorage()
    {
        // A missing file reads as an empty dictionary, so the first write creates the file.
        return File.Exists(StorageFile)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StorageFile))
            : new Dictionary<string, string>();
    }
}

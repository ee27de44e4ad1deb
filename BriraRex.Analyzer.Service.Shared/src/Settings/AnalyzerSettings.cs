/*
 * Holds the agent's "Analyze" settings section and writes it back into appsettings.json next to
 * the entry assembly. The static constants and WorkingDir locate files and names, and the instance
 * properties are what Save serializes. LastHealthCheck is not kept in a field: it reads from and
 * writes to DeviceStorageHelper on every access, although Save still serializes its current value.
 * Save reads the existing file first, so the file must already exist and hold valid JSON.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;
using BriraRex.Analyzer.Service.Shared.Logging;

namespace BriraRex.Analyzer.Service.Shared.Settings;

public class AnalyzerSettings
{
    public static string Version => Assembly.GetEntryAssembly().GetName().Version.ToString();
    public const string SettingsFile = "appsettings.json";
    public const string SectionName = "Analyze";
    /// <summary>
    /// Computed once from the entry assembly's location and used as the base for the default
    /// WatcherPath and the settings file path.
    /// </summary>
    public static string WorkingDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
    public const string ConfigurationExeName = "BriraRex Analyze.exe";
    public const string UpdaterExeName = "BriraRex Updater.exe";
    public const string EventLogName = "BriraRex Agent";

    /// <summary>
    /// Defaults to an Incoming folder under WorkingDir.
    /// </summary>
    private string watcherPath = Path.Combine(WorkingDir, "Incoming");
    public string WatcherPath { get => watcherPath; set
        {
            // Blank or whitespace input is ignored and the previous path is kept; any other input
            // is made absolute by Path.GetFullPath, which resolves relative paths against the
            // process's current directory.
            if (string.IsNullOrWhiteSpace(value)) return;
            watcherPath = Path.GetFullPath(value);
        }
    }

    public string AETitle { get; set; }
    public int CleanUpMinutes { get; set; } = -15;
    public int HeartbeatMinutes { get; set; } = 1;
    public UpdateMode UpdateMode { get; set; }
    public LogLevel LogLevel { get; set; }
    public string ApiBaseUrl { get; set; }
    public int StorePort { get; set; } = 4006;
    public bool LogStoreOutput { get; set; } = true;
    public bool LogStoreErrorOutput { get; set; } = true;

    public DateTimeOffset? LastHealthCheck
    {
        get 
        {
            // Returns null when nothing is stored or when the stored text does not parse as a
            // DateTimeOffset.
            var value = DeviceStorageHelper.GetValue(nameof(LastHealthCheck), null);
            if (!string.IsNullOrWhiteSpace(value) && DateTimeOffset.TryParse(value, out var result))
                return result;
            return null;
        }
        set
        {
            // A null assignment is ignored, so this setter cannot clear a stored timestamp.
            if (value is null) return;
            DeviceStorageHelper.SetValue(nameof(LastHealthCheck), value.ToString());
        }
    }

    public AuthenticationSettings Authentication { get; set; }

    public void Save() => Save(this);

    public static void Save(AnalyzerSettings settings)
    {
        var filePath = Path.Combine(WorkingDir, SettingsFile);
        // The whole file is read and parsed first so that every section other than Analyze is kept
        // when the file is rewritten.
        JObject json = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(filePath));
        // Replaces only the Analyze section, using the serialized form of every public,
        // non-ignored property.
        json[SectionName] = JObject.Parse(JsonConvert.SerializeObject(settings));
        File.WriteAllText(filePath, JsonConvert.SerializeObject(json, Formatting.Indented));
    }
}

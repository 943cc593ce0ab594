/*
 * Reads and writes two JSON files, settings.json and jobs.json, in one root folder. The folder
 * defaults to OmniBackup under local application data. Both files use indented output and
 * case-insensitive property names. A missing or unreadable settings file falls back to defaults,
 * while an unreadable jobs file throws.
 */
using System.IO;
using System.Text.Json;
using OmniBackup.Core.Backup;

namespace OmniBackup.Core.Configuration;

public sealed class SettingsService
{
    private readonly string _settingsPath;
    private readonly string _jobsPath;

    public SettingsService(string? rootOverride = null)
    {
        Root = rootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OmniBackup");
        // The folder is created up front so that Save and SaveJobs can write without checking for
        // it.
        Directory.CreateDirectory(Root);
        _settingsPath = Path.Combine(Root, "settings.json");
        _jobsPath = Path.Combine(Root, "jobs.json");
    }

    public string Root { get; }

    public AppSettings Load()
    {
        if (!File.Exists(_settingsPath))
        {
            var defaults = new AppSettings
            {
                LogDirectory = Path.Combine(Root, "logs"),
                DataDirectory = Path.Combine(Root, "data")
            };
            // Only on first run are the defaults written to disk and given log and data folders
            // under Root.
            Save(defaults);
            return defaults;
        }
        try
        {
            var json = File.ReadAllText(_settingsPath);
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        }
        catch
        {
            // A corrupt file yields plain defaults with empty LogDirectory and DataDirectory. The
            // file on disk stays as it is until Save is called.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsPath, json);
    }

    public List<BackupJob> LoadJobs()
    {
        // A missing jobs file means no jobs yet, unlike a file that fails to parse.
        if (!File.Exists(_jobsPath)) return new();
        try
        {
            var json = File.ReadAllText(_jobsPath);
            return JsonSerializer.Deserialize<List<BackupJob>>(json, JsonOptions) ?? new();
        }
        catch (Exception ex)
        {
            // Not read as "no jobs", which the next SaveJobs would write over the stored ones.
            throw new InvalidDataException($"The jobs file '{_jobsPath}' could not be read: {ex.Message}", ex);
        }
    }

    public void SaveJobs(IEnumerable<BackupJob> jobs)
    {
        var json = JsonSerializer.Serialize(jobs.ToList(), JsonOptions);
        File.WriteAllText(_jobsPath, json);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}

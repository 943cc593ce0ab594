/*
 * Holds the progress of one copy job as indented JSON so a run can be resumed later. Save stamps
 * the time, creates the folder if needed and overwrites the job's file. Delete removes that file,
 * and LoadAll reads back every checkpoint in the folder. JobId names the file, so it must be set
 * before Save or Delete is called.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OmniBackup.Core.Migration;

/// <summary>
/// Progress of an interrupted copy, saved as one JSON file per job under the per-user
/// OmniBackup data folder (checkpoints/) so that the run can be resumed.
/// </summary>
public sealed class CopyCheckpoint
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OmniBackup", "checkpoints");

    public Guid JobId { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string DestinationPath { get; set; } = string.Empty;
    /// <summary>The ConflictRule's name.</summary>
    public string ConflictRule { get; set; } = string.Empty;
    public int FilesTotal { get; set; }
    public long BytesTotal { get; set; }
    public DateTimeOffset SavedAt { get; set; }
    /// <summary>
    /// Populate makes deserialisation add to the existing set, so the case-insensitive comparer is
    /// kept rather than replaced by a default one.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public HashSet<string> CompletedFiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> FailedFiles { get; set; } = new();

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    private string FilePath => Path.Combine(Folder, $"{JobId:N}.json");

    public void Save()
    {
        SavedAt = DateTimeOffset.Now;
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
    }

    public void Delete()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    /// <summary>Every saved checkpoint; unreadable files are skipped.</summary>
    public static List<CopyCheckpoint> LoadAll()
    {
        var result = new List<CopyCheckpoint>();
        if (!Directory.Exists(Folder)) return result;
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
        {
            try
            {
                // A file holding the JSON literal null deserialises to null and is not added.
                if (JsonSerializer.Deserialize<CopyCheckpoint>(File.ReadAllText(file), JsonOpts) is { } cp) result.Add(cp);
            }
            catch { }
        }
        return result;
    }
}

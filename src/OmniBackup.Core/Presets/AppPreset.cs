namespace OmniBackup.Core.Presets;

/// <summary>
/// A ready-made backup selection. Id and Category are localisation key suffixes
/// ("Preset." + Id, "PresetCat." + Category).
/// </summary>
public sealed class AppPreset
{
    public string Id { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public List<string> SourcePaths { get; init; } = new();
    /// <summary>Substring patterns, as a job's default exclude mode reads them.</summary>
    public List<string> ExcludePatterns { get; init; } = new();
}

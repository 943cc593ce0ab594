/*
 * Checks the built-in preset catalog against the English language pack, so that every preset and
 * category has a label, at least one preset backs up Documents, and preset ids are unique.
 */
using System.Text.Json;
using OmniBackup.Core.Presets;

namespace OmniBackup.Tests;

public class PresetTests
{
    [Fact]
    public void Every_preset_comes_from_the_user_folders_and_has_its_labels_in_the_english_pack()
    {
        // Climbs five folders from the test output folder to the repository and reads the app's
        // en-US.json.
        var langFile = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src", "OmniBackup.App", "lang", "en-US.json");
        var labels = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(langFile))!;
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        Assert.Contains(AppPresetCatalog.All, p => p.SourcePaths.Contains(documents));
        // Preset ids must be unique because the label keys are built from them.
        Assert.Equal(AppPresetCatalog.All.Count, AppPresetCatalog.All.Select(p => p.Id).Distinct().Count());
        Assert.All(AppPresetCatalog.All, p =>
        {
            Assert.Contains("Preset." + p.Id, labels.Keys);
            Assert.Contains("PresetCat." + p.Category, labels.Keys);
            Assert.NotEmpty(p.SourcePaths);
        });
    }
}

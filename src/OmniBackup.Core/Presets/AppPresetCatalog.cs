/*
 * Builds the home-screen presets once, on first use of All, from the current user's special
 * folders and app data locations; each preset pairs a localisation Id and Category with source
 * folders and substring exclude patterns.
 */
namespace OmniBackup.Core.Presets;

/// <summary>
/// The presets offered on the home screen, built from the current user's folders. Paths that do
/// not exist on this machine are left for the caller to drop.
/// </summary>
public static class AppPresetCatalog
{
    /// <summary>
    /// Paths are resolved a single time per process, so later changes to folder locations are not
    /// seen.
    /// </summary>
    public static IReadOnlyList<AppPreset> All { get; } = Build();

    private static List<AppPreset> Build()
    {
        static string Folder(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
        var profile = Folder(Environment.SpecialFolder.UserProfile);
        // Roaming and local app data hold the browser and VS Code settings folders used below.
        var roaming = Folder(Environment.SpecialFolder.ApplicationData);
        var local = Folder(Environment.SpecialFolder.LocalApplicationData);

        // Downloads is joined onto the profile folder because Environment.SpecialFolder has no
        // Downloads entry; the Browsers preset covers Chrome, Edge and Firefox profile folders and
        // excludes their cache subfolders.
        return
        [
            new() { Id = "Documents", Category = "Personal", SourcePaths = [Folder(Environment.SpecialFolder.MyDocuments)], ExcludePatterns = ["~$", ".tmp"] },
            new() { Id = "Desktop", Category = "Personal", SourcePaths = [Folder(Environment.SpecialFolder.Desktop)] },
            new() { Id = "Pictures", Category = "Media", SourcePaths = [Folder(Environment.SpecialFolder.MyPictures)] },
            new() { Id = "Music", Category = "Media", SourcePaths = [Folder(Environment.SpecialFolder.MyMusic)] },
            new() { Id = "Videos", Category = "Media", SourcePaths = [Folder(Environment.SpecialFolder.MyVideos)] },
            new() { Id = "Downloads", Category = "Personal", SourcePaths = [Path.Combine(profile, "Downloads")], ExcludePatterns = [".crdownload", ".part"] },
            new()
            {
                Id = "Browsers", Category = "Apps",
                SourcePaths = [Path.Combine(local, "Google", "Chrome", "User Data"), Path.Combine(local, "Microsoft", "Edge", "User Data"), Path.Combine(roaming, "Mozilla", "Firefox", "Profiles")],
                ExcludePatterns = ["/Cache/", "/Code Cache/", "/GPUCache/", "/cache2/"],
            },
            new() { Id = "VsCode", Category = "Apps", SourcePaths = [Path.Combine(roaming, "Code", "User")], ExcludePatterns = ["/workspaceStorage/", "/History/"] },
        ];
    }
}

/*
 * Adds and removes Explorer context-menu entries for the app under HKEY_CLASSES_ROOT. Files and
 * folders get a cascading entry with copy and move commands, and the empty area of a folder window
 * gets a single copy command. Each command starts the exe with --copy or --move and the clicked
 * path. IsInstalled checks only the file entry.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace OmniBackup.Core.Migration;

[SupportedOSPlatform("windows")]
public static class ShellIntegrationService
{
    private const string AppName = "OmniBackupCopy";
    private const string MenuLabel = "OmniBackup으로 복사";
    private const string MenuLabelMove = "OmniBackup으로 이동";

    public static bool IsInstalled
    {
        get
        {
            using var fileKey = Registry.ClassesRoot.OpenSubKey($@"*\shell\{AppName}");
            return fileKey is not null;
        }
    }

    public static void Install(string exePath)
    {
        // File context menu
        foreach (var baseKey in new[] { $@"*\shell\{AppName}", $@"Directory\shell\{AppName}" })
        {
            using var key = Registry.ClassesRoot.CreateSubKey(baseKey);
            key.SetValue("", MenuLabel);
            key.SetValue("Icon", exePath);
            // An empty SubCommands value makes Explorer build the submenu from the shell subkey
            // below this key.
            key.SetValue("SubCommands", "");

            using var copyKey = key.CreateSubKey(@"shell\copy");
            copyKey.SetValue("", "복사");
            using (var cmd = copyKey.CreateSubKey("command"))
                cmd.SetValue("", $"\"{exePath}\" --copy \"%1\"");

            using var moveKey = key.CreateSubKey(@"shell\move");
            moveKey.SetValue("", MenuLabelMove);
            using (var cmd = moveKey.CreateSubKey("command"))
                cmd.SetValue("", $"\"{exePath}\" --move \"%1\"");
        }

        // Directory background menu (right-click on empty folder area)
        using var bgKey = Registry.ClassesRoot.CreateSubKey($@"Directory\Background\shell\{AppName}");
        bgKey.SetValue("", MenuLabel);
        using var bgCmd = bgKey.CreateSubKey("command");
        // On a folder background no item is selected, so Explorer supplies the open folder through
        // %V.
        bgCmd.SetValue("", $"\"{exePath}\" --copy \"%V\"");
    }

    public static void Uninstall()
    {
        // Each tree is removed on its own, so a missing or undeletable key does not stop the
        // others.
        SafeDelete($@"*\shell\{AppName}");
        SafeDelete($@"Directory\shell\{AppName}");
        SafeDelete($@"Directory\Background\shell\{AppName}");
    }

    private static void SafeDelete(string keyPath)
    {
        try { Registry.ClassesRoot.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false); }
        catch { /* ignore */ }
    }
}

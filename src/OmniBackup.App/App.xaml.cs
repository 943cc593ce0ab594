/*
 * Starts the app: builds the shared AppHost, applies the saved language, installs crash handlers
 * when enabled and shows the main window, on the migration tab when a --copy or --move path was
 * passed; a job-loading error then appears in a warning box owned by that window.
 */
using System.IO;
using System.Windows;
using OmniBackup.App.Localization;
using OmniBackup.App.Views;
using OmniBackup.Core.Diagnostics;

namespace OmniBackup.App;

public partial class App : Application
{
    private static bool _shellArgsHandled;

    public static AppHost Host { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Host must exist before MainWindow is built, since the window's constructor subscribes to
        // App.Host.BackupCompleted.
        Host = new AppHost();
        Localizer.SetLanguage(Host.Settings.Language);
        if (Host.Settings.CrashReportingEnabled)
            new CrashReporter(Path.Combine(Host.Settings.DataDirectory, "crashes"), Host.Settings.Version, Host.Logger).InstallGlobalHandlers();

        var window = new MainWindow();
        if (ShellPath(e.Args) != null) window.ShowMigration();
        window.Show();
        if (Host.JobsError is { } jobsError)
            MessageBox.Show(window, jobsError, "OmniBackup", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Started from the Explorer menu (--copy PATH / --move PATH, as ShellIntegrationService
    /// registers them), the migration screen gets PATH as its source the first time it loads.
    /// </summary>
    public static void HandleShellArgs(DataMigrationView view)
    {
        if (_shellArgsHandled) return;
        _shellArgsHandled = true;
        // GetCommandLineArgs starts with the program path, which is skipped so the array has the
        // same shape as e.Args.
        if (ShellPath(Environment.GetCommandLineArgs().Skip(1).ToArray()) is { } path)
            view.PreFillSource(path);
    }

    private static string? ShellPath(string[] args)
    {
        var i = Array.FindIndex(args, a => a is "--copy" or "--move");
        // A flag given as the last argument, with no path after it, gives null.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}

/*
 * Main window that switches to the migration tab on request and clears taskbar progress whenever a
 * backup completes.
 */
using System.Windows;
using System.Windows.Shell;
using OmniBackup.Core.Backup;

namespace OmniBackup.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        App.Host.BackupCompleted += OnBackupCompleted;
        // Unsubscribing on close keeps the long-lived App.Host from holding and calling this
        // window.
        Closed += (_, _) => App.Host.BackupCompleted -= OnBackupCompleted;
    }

    public void ShowMigration() => Tabs.SelectedItem = MigrationTab;

    /// <summary>Taskbar progress as a 0–1 fraction; 0 clears it.</summary>
    public void SetTaskbarProgress(double fraction)
    {
        // Zero or a negative value hides the bar; values above 1 are clamped and show as full.
        TaskbarItemInfo.ProgressState = fraction > 0 ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.None;
        TaskbarItemInfo.ProgressValue = Math.Clamp(fraction, 0, 1);
    }

    private void OnBackupCompleted(BackupJob job, BackupResult result) => SetTaskbarProgress(0);
}

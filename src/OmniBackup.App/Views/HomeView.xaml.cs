/*
 * Drives the home page: it exports a status report and runs one-off incremental backups, either
 * from fixed user folders or from a catalog preset. Both backup buttons ask for a destination
 * folder, build a BackupJob and hand it to RunJobAsync. RunJobAsync asks for a password when
 * encryption is on and streams progress into the bar, the status text and the taskbar. It then
 * records the outcome in the host's job list and persists it. The report gathers jobs, disks, the
 * backups found at each distinct destination and the newest log, then writes HTML to a path chosen
 * in a save dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OmniBackup.App.Localization;
using OmniBackup.Core.Backup;
using OmniBackup.Core.Partitioning;
using OmniBackup.Core.Presets;
using OmniBackup.Core.Reports;

namespace OmniBackup.App.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
        // Each preset is wrapped in a PresetRow so the list shows a localized name and category;
        // OnPresetBackupClicked expects that row in the clicked button's Tag.
        PresetList.ItemsSource = AppPresetCatalog.All.Select(p => new PresetRow(p)).ToList();
    }

    private async void OnExportClicked(object sender, RoutedEventArgs e)
    {
        if (App.Host == null) return;
        try
        {
            var jobs = App.Host.Jobs.ToList();
            // Without a partition service the disk section gets an empty list instead of a call.
            var disks = App.Host.Partitions == null ? new List<PhysicalDiskSummary>() : await App.Host.Partitions.ListDisksAsync();
            var backups = new List<BackupSetSummary>();
            // Destinations are made distinct, so jobs sharing a folder are scanned once: three
            // jobs on two folders give two lookups. A failing lookup is skipped so the other
            // folders still report.
            foreach (var path in jobs.Select(j => j.DestinationPath).Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList())
            {
                try { backups.AddRange(App.Host.Catalog.ListBackupsAt(path)); } catch { }
            }

            string logs = "";
            try
            {
                // Picks the most recently written .log file; a missing directory or a read error
                // leaves logs empty.
                var latestLog = Directory.GetFiles(App.Host.Settings.LogDirectory, "*.log").OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
                if (latestLog != null) logs = File.ReadAllText(latestLog);
            }
            catch { }

            var dlg = new SaveFileDialog
            {
                Filter = "HTML Files (*.html)|*.html",
                FileName = "OmniBackup_Status.html"
            };

            // Data is gathered before the dialog opens, so cancelling discards it and writes
            // nothing.
            if (dlg.ShowDialog() == true)
            {
                var html = ReportService.ExportSystemStatus(jobs, disks, backups, logs, Localizer.Translate);
                File.WriteAllText(dlg.FileName, html, Encoding.UTF8);

                // Open the report
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Any failure in gathering, writing or opening the report ends here as a single
            // message box.
            MessageBox.Show(Localizer.TranslateFormat("Failed to export report: {0}", ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private async void OnQuickBackupClicked(object sender, RoutedEventArgs e)
    {
        var destination = PickDestination();
        if (destination == null) return;

        // Documents, Desktop and the profile's Downloads folder go in without any existence check,
        // unlike preset sources.
        var job = new BackupJob
        {
            Name = Localizer.Translate("Home.QuickJobName"),
            Type = BackupType.Incremental,
            DestinationPath = destination,
            Sources =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            }
        };
        await RunJobAsync(job);
    }

    private async void OnPresetBackupClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not PresetRow row) return;
        var preset = row.Preset;

        var destination = PickDestination();
        if (destination == null) return;

        var job = new BackupJob
        {
            Name = row.DisplayName,
            Type = BackupType.Incremental,
            DestinationPath = destination,
            Sources = preset.SourcePaths.Where(Directory.Exists).Concat(preset.SourcePaths.Where(File.Exists)).ToList(),
            ExcludePatterns = preset.ExcludePatterns.ToList()
        };

        // When none of the preset's paths exist on this machine, the user is told and no job runs.
        if (job.Sources.Count == 0)
        {
            MessageBox.Show(Localizer.Translate("Preset.NoFolders"),
                "OmniBackup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await RunJobAsync(job);
    }

    private string? PickDestination()
    {
        var dlg = new OpenFolderDialog
        {
            Title = Localizer.Translate("Home.PickDestination"),
            Multiselect = false
        };
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    private async Task RunJobAsync(BackupJob job)
    {
        // An empty or cancelled password returns before any UI change, so the button stays
        // enabled.
        if (job.EncryptionEnabled)
        {
            job.RuntimePassword = PasswordPrompt.Ask(Window.GetWindow(this),
                Localizer.TranslateFormat("Home.EncryptedPrompt", job.Name));
            if (string.IsNullOrEmpty(job.RuntimePassword)) return;
        }

        // Only QuickBackupButton is disabled, for preset runs too; the finally block re-enables
        // it.
        QuickBackupButton.IsEnabled = false;
        QuickProgress.Visibility = Visibility.Visible;
        QuickStatus.Text = Localizer.Translate("Home.Preparing");
        var mw = Window.GetWindow(this) as MainWindow;
        // A Progress created on the UI thread posts its callbacks back to that thread, so the
        // controls can be updated directly.
        var progress = new Progress<BackupProgress>(p =>
        {
            QuickProgress.Value = p.PercentComplete;
            QuickStatus.Text = $"{p.Stage}: {p.FilesProcessed:N0}/{p.TotalFiles:N0} · {p.CurrentFile}";
            // The taskbar takes a fraction, so 45 percent becomes 0.45.
            mw?.SetTaskbarProgress(p.PercentComplete / 100.0);
        });

        try
        {
            var result = await App.Host.FileEngine.RunAsync(job, progress);
            QuickStatus.Text = result.Status switch
            {
                BackupStatus.Succeeded => Localizer.TranslateFormat("Home.ResultDone", result.FilesProcessed.ToString("N0"),
                    (result.BytesProcessed / 1024.0 / 1024).ToString("F1"),
                    result.Duration.TotalSeconds.ToString("F1")),
                BackupStatus.Failed => Localizer.TranslateFormat("Home.ResultFailed", result.ErrorMessage ?? ""),
                BackupStatus.Cancelled => Localizer.Translate("Home.ResultCancelled"),
                _ => result.Status.ToString()
            };

            // The job is added unless one with the same Id is already listed. It is then stamped
            // with its status and a UTC time, and saved before completion listeners are raised.
            if (App.Host.Jobs.All(j => j.Id != job.Id)) App.Host.Jobs.Add(job);
            job.LastStatus = result.Status;
            job.LastRunAt = DateTimeOffset.UtcNow;
            App.Host.PersistJobs();
            App.Host.RaiseBackupCompleted(job, result);
        }
        catch (Exception ex)
        {
            QuickStatus.Text = Localizer.TranslateFormat("Home.ResultFailed", ex.Message);
            // On an exception the taskbar is reset, but the progress bar stays visible.
            mw?.SetTaskbarProgress(0);
        }
        finally
        {
            QuickBackupButton.IsEnabled = true;
        }
    }
}

/// <summary>
/// A list row whose localization keys are built from the preset's Id and Category, so Id "x" looks
/// up "Preset.x".
/// </summary>
public sealed class PresetRow
{
    public AppPreset Preset { get; }
    public PresetRow(AppPreset preset) { Preset = preset; }
    public string DisplayName => Localizer.Translate("Preset." + Preset.Id);
    public string Category => Localizer.Translate("PresetCat." + Preset.Category);
}

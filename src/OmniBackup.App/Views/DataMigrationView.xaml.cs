/*
 * A WPF user control that moves files between folders in one of four modes: copy, sync, merge, or
 * resume from a saved checkpoint. The checked mode radio button sets _currentMode, which decides
 * which cards are visible, the Start button's label, and which engine method a run calls. Start
 * either builds a CopyJob from the form controls or takes the selected checkpoint, then hands off
 * to RunJobAsync, which shows progress and keeps the run's failures. _cts is the shared busy flag:
 * Start and Retry do nothing while it is set, and Cancel signals it. Retry copies each failed file
 * again directly, one at a time, off the UI thread.
 */
using Microsoft.Win32;
using OmniBackup.Core.Migration;
using OmniBackup.App.Localization;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OmniBackup.App.Views;

/// <summary>
/// DataMigrationView — 데이터 이관 화면 (Copy / Sync / Merge / Resume)
/// </summary>
public partial class DataMigrationView : UserControl
{
    /// <summary>
    /// Non-null only while a run or retry is in progress; the code that creates it also disposes it
    /// and sets it back to null when finished.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the Tag of the checked mode button; the code compares it against "copy", "sync",
    /// "merge" and "resume".
    /// </summary>
    private string _currentMode = "copy";
    /// <summary>
    /// Failures from the last finished run, as (full source path, reason) pairs; Retry reads them.
    /// RunJobAsync clears this list when it starts and replaces it with the result's list.
    /// </summary>
    private List<(string File, string Reason)> _lastFailures = new();

    public DataMigrationView()
    {
        InitializeComponent();

        // 셸 인자 처리
        Loaded += (_, _) => App.HandleShellArgs(this);
    }

    public void PreFillSource(string path) => SourcePath.Text = path;

    /// <summary>
    /// Each read builds a new engine over the host logger; RunJobAsync reads it once per run.
    /// </summary>
    private DataMigrationEngine Engine =>
        new DataMigrationEngine(App.Host.Logger);

    // ── 모드 전환 ──
    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb) return;
        // A button whose Tag is not a string falls back to copy mode.
        _currentMode = rb.Tag as string ?? "copy";

        MergeCard.Visibility = _currentMode == "merge" ? Visibility.Visible : Visibility.Collapsed;
        SyncCard.Visibility = _currentMode == "sync" ? Visibility.Visible : Visibility.Collapsed;
        ResumeCard.Visibility = _currentMode == "resume" ? Visibility.Visible : Visibility.Collapsed;
        // Resume needs no paths or options, because ResumeAsync receives only the checkpoint and
        // no job.
        PathsCard.Visibility = _currentMode == "resume" ? Visibility.Collapsed : Visibility.Visible;
        OptionsCard.Visibility = _currentMode == "resume" ? Visibility.Collapsed : Visibility.Visible;

        StartBtn.Content = _currentMode switch
        {
            "copy" => Localizer.Migration_Start,
            "sync" => Localizer.Migration_StartSync,
            "merge" => Localizer.Migration_StartMerge,
            "resume" => Localizer.Migration_StartResume,
            _ => Localizer.Migration_Start,
        };
    }

    // ── 폴더 선택 ──
    private void OnPickSourceClicked(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Localizer.Translate("Migration.PickSource") };
        if (dlg.ShowDialog() == true)
            SourcePath.Text = dlg.FolderName;
    }

    private void OnPickDestClicked(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Localizer.Translate("Migration.PickDest") };
        if (dlg.ShowDialog() == true)
            DestPath.Text = dlg.FolderName;
    }

    private void OnSwapClicked(object sender, RoutedEventArgs e)
    {
        (SourcePath.Text, DestPath.Text) = (DestPath.Text, SourcePath.Text);
    }

    // ── 체크포인트 로드 ──
    private void OnLoadCheckpointsClicked(object sender, RoutedEventArgs e)
    {
        // The list is cleared first, so an empty load leaves it empty behind the message.
        CheckpointList.Items.Clear();
        var all = CopyCheckpoint.LoadAll();
        if (all.Count == 0)
        {
            MessageBox.Show(Localizer.Translate("Migration.NoCheckpoints"), "OmniBackup",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Newest first by SavedAt; each entry is wrapped so Start can read its Checkpoint back
        // from SelectedItem.
        foreach (var cp in all.OrderByDescending(c => c.SavedAt))
            CheckpointList.Items.Add(new CheckpointDisplay(cp));
    }

    private void OnCheckpointSelected(object sender, SelectionChangedEventArgs e) { }

    // ── 시작 버튼: 모드별 실행 분기 ──
    private async void OnStartClicked(object sender, RoutedEventArgs e)
    {
        // Prevents a second run from starting while one is active, including one started by
        // repeated clicks.
        if (_cts != null) return;

        CopyJob? job = null;
        CopyCheckpoint? checkpoint = null;

        if (_currentMode == "resume")
        {
            // With no checkpoint selected nothing runs; otherwise job stays null and RunJobAsync
            // takes the ResumeAsync branch.
            if (CheckpointList.SelectedItem is not CheckpointDisplay item)
            {
                MessageBox.Show(Localizer.Translate("Migration.SelectCheckpoint"), "OmniBackup",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            checkpoint = item.Checkpoint;
            await RunJobAsync(null, checkpoint);
            return;
        }

        var src = SourcePath.Text.Trim();
        var dst = DestPath.Text.Trim();
        // Text is trimmed first, so paths of only spaces count as empty; this check does not test
        // whether the folders exist.
        if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(dst))
        {
            MessageBox.Show(Localizer.Translate("Migration.PathRequired"), "OmniBackup",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Index 0, or no selection (-1), gives the default arm: overwrite always, no hash, no post
        // action. Retry count text that does not parse becomes 3, and buffer text that does not
        // parse becomes 0.
        job = new CopyJob
        {
            SourcePath = src,
            DestinationPath = dst,
            ConflictRule = ConflictRuleBox.SelectedIndex switch
            {
                1 => ConflictRule.Skip,
                2 => ConflictRule.AutoRename,
                _ => ConflictRule.OverwriteAlways,
            },
            VerifyHash = HashVerify.SelectedIndex switch
            {
                1 => HashAlgorithmType.Xxh3,
                2 => HashAlgorithmType.CRC32,
                3 => HashAlgorithmType.SHA256,
                _ => HashAlgorithmType.None,
            },
            PostTaskAction = PostAction.SelectedIndex switch
            {
                1 => PostTaskAction.Shutdown,
                2 => PostTaskAction.Sleep,
                _ => PostTaskAction.None,
            },
            UseDirectIo = UseDirectIo.IsChecked == true,
            UseVss = UseVss.IsChecked == true,
            EnableDedup = EnableDedup.IsChecked == true,
            AntiFragmentation = AntiFrag.IsChecked == true,
            RetryCount = int.TryParse(RetryCount.Text, out var r) ? r : 3,
            BufferSizeMb = int.TryParse(BufferMb.Text, out var b) ? b : 0,
        };

        // Merge 모드 전용 옵션
        if (_currentMode == "merge")
        {
            job.MergeMode = MergeRootMode.IsChecked == true ? MergeMode.RootMerge : MergeMode.FolderMerge;
            // A blank or whitespace name becomes "Merged"; " Photos " becomes "Photos".
            job.MergeFolderName = MergeFolderName.Text.Trim() is { Length: > 0 } n ? n : "Merged";
        }

        // Sync 모드 전용 옵션
        if (_currentMode == "sync")
        {
            // One-way wins over mirror; if neither is checked, the mode is two-way.
            job.SyncMode = SyncOneWay.IsChecked == true ? SyncMode.SourceToTarget
                         : SyncMirror.IsChecked == true ? SyncMode.Mirror
                         : SyncMode.TwoWay;
            job.ByteLevelCompare = ByteCompare.IsChecked == true;
        }

        await RunJobAsync(job, null);
    }

    private async Task RunJobAsync(CopyJob? job, CopyCheckpoint? checkpoint)
    {
        _cts = new CancellationTokenSource();
        StartBtn.IsEnabled = false;
        CancelBtn.Visibility = Visibility.Visible;
        ProgressCard.Visibility = Visibility.Visible;
        FailedCard.Visibility = Visibility.Collapsed;
        ResultLabel.Text = "";
        _lastFailures.Clear();

        // Progress<T> posts to the context it was created on, here the UI thread, so the callback
        // can set controls directly.
        var progress = new Progress<CopyProgress>(p =>
        {
            FilesLabel.Text = Localizer.TranslateFormat("Migration.ProgressFiles", p.FilesDone, p.FilesTotal, p.FilesFailed);
            BytesLabel.Text = $"{HumanBytes(p.BytesDone)} / {HumanBytes(p.BytesTotal)}";
            CurrentFileLabel.Text = p.CurrentFile;
            SpeedLabel.Text = p.SpeedText;
            EtaLabel.Text = Localizer.TranslateFormat("Migration.Eta", p.EtaText);
            FilesBar.Value = p.PercentFiles;
            BytesBar.Value = p.PercentBytes;
        });

        try
        {
            CopyResult result;

            // A checkpoint takes priority over the mode. job! is non-null in the other branches
            // because Start passes null only together with a checkpoint.
            if (checkpoint != null)
                result = await Engine.ResumeAsync(checkpoint, progress, _cts.Token);
            else if (_currentMode == "merge")
                result = await Engine.MergeAsync(job!, progress, _cts.Token);
            else if (_currentMode == "sync")
                result = await Engine.SyncAsync(job!, progress, _cts.Token);
            else
                result = await Engine.CopyAsync(job!, progress, _cts.Token);

            // Saved so Retry can try these files again after this run.
            _lastFailures = result.Failures;

            var summary = Localizer.TranslateFormat("Migration.ResultSummary",
                result.FilesCopied, HumanBytes(result.BytesCopied),
                result.FilesSkipped, result.FilesFailed,
                $"{result.Duration:hh\\:mm\\:ss}");

            // A cancelled run can come back as a result with WasCancelled set, or as an
            // OperationCanceledException below; both show the same cancelled text.
            ResultLabel.Text = result.WasCancelled ? "⏸ " + Localizer.Translate("Migration.Cancelled")
                : "✅ " + summary;
            ResultLabel.Foreground = result.WasCancelled ? Brushes.Orange
                : FindResource("Success.Brush") as Brush;

            // FailedCard was collapsed at the start of the run, so it appears only when this run
            // had failures.
            if (result.Failures.Count > 0)
            {
                FailedCard.Visibility = Visibility.Visible;
                FailedList.Items.Clear();
                foreach (var (file, reason) in result.Failures)
                    FailedList.Items.Add($"{Path.GetFileName(file)}  —  {reason}");
            }
        }
        catch (OperationCanceledException)
        {
            ResultLabel.Text = "⏸ " + Localizer.Translate("Migration.Cancelled");
        }
        catch (Exception ex)
        {
            ResultLabel.Text = $"❌ {ex.Message}";
        }
        finally
        {
            // Runs on success, error and cancel alike, so the busy flag is always released and
            // Start is enabled again. ProgressCard stays visible with its last values.
            _cts.Dispose();
            _cts = null;
            StartBtn.IsEnabled = true;
            CancelBtn.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        // Does nothing when idle. Cancellation is cooperative: RunJobAsync passes the token to the
        // engine, and Retry checks it between files.
        _cts?.Cancel();
    }

    /// <summary>실패 항목 재시도</summary>
    private async void OnRetryFailedClicked(object sender, RoutedEventArgs e)
    {
        // Like Start, Retry does nothing while a run or another retry holds _cts.
        if (_lastFailures.Count == 0 || _cts != null) return;
        // Paths come from the boxes as they are now. With src C:\A and failure C:\A\x\f.txt, the
        // relative path is x\f.txt and the target is dst\x\f.txt.
        var src = SourcePath.Text.Trim();
        var dst = DestPath.Text.Trim();
        if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(dst)) return;

        var retryJob = new CopyJob
        {
            SourcePath = src,
            DestinationPath = dst,
            ConflictRule = ConflictRule.OverwriteAlways,
            VerifyHash = HashAlgorithmType.SHA256,
            UseDirectIo = true,
            RetryCount = 1,
        };

        _cts = new CancellationTokenSource();
        StartBtn.IsEnabled = false;
        CancelBtn.Visibility = Visibility.Visible;
        // After the loop the list holds only the files that failed again.
        FailedList.Items.Clear(); // 재시도 시작 시 초기화

        var engine = Engine;
        // Iterates a snapshot. _lastFailures is not changed here, so a second retry tries the same
        // files again.
        foreach (var (file, _) in _lastFailures.ToList())
        {
            // Checked only between files, so a copy already in progress runs to completion.
            if (_cts.Token.IsCancellationRequested) break;
            var rel = Path.GetRelativePath(src, file);
            var target = Path.Combine(dst, rel);

            try
            {
                // The copy runs off the UI thread, so the window stays responsive and Cancel is
                // handled between files. For a file at the root of dst, GetDirectoryName returns dst
                // itself, which CreateDirectory accepts even when it already exists.
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // The third argument overwrites any existing target file.
                    File.Copy(file, target, true);
                });
            }
            catch (Exception ex)
            {
                // Each file's error is caught, so the loop continues with the next file.
                FailedList.Items.Add($"{Path.GetFileName(file)}  —  {ex.Message}");
            }
        }

        // Same busy-state reset as the finally block in RunJobAsync.
        _cts.Dispose();
        _cts = null;
        StartBtn.IsEnabled = true;
        CancelBtn.Visibility = Visibility.Collapsed;
        ResultLabel.Text = "✅ 재시도 완료";
    }

    private void OnShellInstallClicked(object sender, RoutedEventArgs e)
    {
        // Stops early when not running on Windows.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // If MainModule or its file name is null, an empty string is passed to Install.
            string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            // Acts as a toggle: removes the integration if it is installed, otherwise installs it
            // for this executable.
            if (ShellIntegrationService.IsInstalled)
            {
                ShellIntegrationService.Uninstall();
                MessageBox.Show(Localizer.Translate("Migration.ShellUninstalled"), "OmniBackup",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                ShellIntegrationService.Install(exePath);
                MessageBox.Show(Localizer.Translate("Migration.ShellInstalled"), "OmniBackup",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Any install or uninstall error is shown as a warning with its message on a new line.
            MessageBox.Show(Localizer.Translate("Migration.ShellError") + "\n" + ex.Message, "OmniBackup",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Uses 1024-based units. For example, 1536 gives "1.5 KB" and 5368709120 gives "5.00 GB";
    /// anything under 1024 is shown as whole bytes.
    /// </summary>
    private static string HumanBytes(long b)
    {
        if (b < 1024) return $"{b} B";
        if (b < 1024 * 1024) return $"{b / 1024.0:F1} KB";
        if (b < 1024 * 1024 * 1024L) return $"{b / (1024.0 * 1024):F1} MB";
        return $"{b / (1024.0 * 1024 * 1024):F2} GB";
    }
}

/*
 * Code-behind for a WPF panel whose buttons drive archive protection, folder watching and
 * ransomware recovery tools. Protect, unprotect and verify go through a RansomwareShield that
 * exists only on Windows, so those handlers do nothing elsewhere. Folder watching keeps at most
 * one BackupFolderWatcher in a field, which is replaced on each start and disposed on stop.
 * Scanning, shadow-copy listing and restore, and XOR decryption all share one
 * RansomwareRecoveryService. Restoring needs a shadow copy picked from the list that the listing
 * handler fills first.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OmniBackup.App.Localization;
using OmniBackup.Core.Security;
using OmniBackup.Security;

namespace OmniBackup.App.Views;

public partial class ShieldView : UserControl
{
    /// <summary>
    /// Stays null on non-Windows platforms, because the constructor only creates it under
    /// IsWindows.
    /// </summary>
    private RansomwareShield? _shield;
    /// <summary>
    /// Holds the single active watcher, or null when watching is stopped or was never started.
    /// </summary>
    private BackupFolderWatcher? _watcher;
    /// <summary>
    /// Created with the view and reused by every scan, shadow-copy and decryption handler.
    /// </summary>
    private readonly RansomwareRecoveryService _recovery = new();

    public ShieldView()
    {
        InitializeComponent();
        if (OperatingSystem.IsWindows())
        {
            _shield = new RansomwareShield(App.Host.Logger);
        }
    }

    // --- Shield operations ---

    private void OnProtectClicked(object sender, RoutedEventArgs e)
    {
        // Guards against the non-Windows case where no shield was created, so the button silently
        // does nothing.
        if (_shield is null) return;
        var dlg = new OpenFileDialog { Filter = "OmniBackup archive (*.obk)|*.obk", Title = Localizer.Translate("Select archive to protect") };
        if (dlg.ShowDialog() != true) return;
        _shield.Protect(dlg.FileName);
        ProtectStatus.Text = Localizer.TranslateFormat("✅ Protection applied: {0}", dlg.FileName);
    }

    private void OnUnprotectClicked(object sender, RoutedEventArgs e)
    {
        if (_shield is null) return;
        var dlg = new OpenFileDialog { Filter = "OmniBackup archive (*.obk)|*.obk", Title = Localizer.Translate("Select archive to unprotect") };
        if (dlg.ShowDialog() != true) return;
        _shield.Unprotect(dlg.FileName);
        ProtectStatus.Text = Localizer.TranslateFormat("Protection removed: {0}", dlg.FileName);
    }

    private void OnVerifyClicked(object sender, RoutedEventArgs e)
    {
        if (_shield is null) return;
        var dlg = new OpenFileDialog { Filter = "OmniBackup archive (*.obk)|*.obk", Title = Localizer.Translate("Select archive to verify") };
        if (dlg.ShowDialog() != true) return;

        // Any failure is shown through result.Message, prefixed with a warning sign, instead of
        // the file name.
        var result = _shield.Verify(dlg.FileName);
        ProtectStatus.Text = result.IsValid
            ? Localizer.TranslateFormat("✅ Integrity OK: {0}", dlg.FileName)
            : "⚠ " + result.Message;
    }

    // --- Watcher ---

    private void OnStartWatchClicked(object sender, RoutedEventArgs e)
    {
        if (!OperatingSystem.IsWindows()) return;
        var path = WatchPath.Text.Trim();
        // An empty path box opens a folder picker, and the chosen folder is written back into the
        // box.
        if (string.IsNullOrEmpty(path))
        {
            var dlg = new OpenFolderDialog { Title = Localizer.Translate("Folder to watch") };
            if (dlg.ShowDialog() != true) return;
            path = dlg.FolderName;
            WatchPath.Text = path;
        }

        // Disposing the previous watcher first keeps only one watcher alive, so an old folder
        // stops raising alerts after a restart.
        _watcher?.Dispose();
        _watcher = new BackupFolderWatcher(path, App.Host.Logger);
        _watcher.SuspiciousActivityDetected += (_, ev) =>
        {
            // Dispatcher.Invoke runs the update on the control's UI thread, because the event may
            // be raised from another thread.
            Dispatcher.Invoke(() =>
            {
                WatchStatus.Text = $"⚠ [{ev.Kind}] {ev.Path}";
                MessageBox.Show(Localizer.TranslateFormat("Suspicious activity detected.\n\n{0}: {1}", ev.Kind, ev.Path),
                    "OmniBackup Shield", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        };
        WatchStatus.Text = Localizer.TranslateFormat("Watching: {0}", path);
    }

    private void OnStopWatchClicked(object sender, RoutedEventArgs e)
    {
        _watcher?.Dispose();
        // Clearing the field lets a later start, or a repeated stop, find no watcher to dispose.
        _watcher = null;
        WatchStatus.Text = Localizer.Translate("Watching stopped.");
    }

    // --- Ransomware scan ---

    private void OnScanFolderClicked(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Localizer.Translate("Folder to scan") };
        if (dlg.ShowDialog() != true) return;

        var found = _recovery.ScanForEncryptedFiles(dlg.FolderName);
        // Only the first 20 paths are listed while the count covers all of them, so 35 hits show
        // "35" with 20 paths.
        ScanStatus.Text = found.Count == 0
            ? "✅ 랜섬웨어 의심 파일 없음."
            : $"⚠ {found.Count}개 발견:\n" + string.Join("\n", found.Take(20).Select(x => x.FilePath));
    }

    // --- VSS 섀도 카피 복원 ---

    private async void OnListShadowsClicked(object sender, RoutedEventArgs e)
    {
        ShadowStatus.Text = "조회 중…";
        List<ShadowCopyEntry> copies;
        // Only InvalidOperationException is caught here; the old list is cleared so stale entries
        // are not left selectable.
        try { copies = await _recovery.ListShadowCopiesAsync(); }
        catch (InvalidOperationException ex)
        {
            ShadowList.Items.Clear();
            ShadowStatus.Text = "❌ " + ex.Message;
            return;
        }
        // The list is cleared before filling, so repeated clicks do not duplicate entries.
        ShadowList.Items.Clear();
        if (copies.Count == 0)
        {
            ShadowStatus.Text = Localizer.Translate("Shield.NoShadows");
            return;
        }
        foreach (var c in copies)
            ShadowList.Items.Add(new ShadowCopyItem(c));
        ShadowStatus.Text = $"{copies.Count}개 섀도 카피 발견.";
    }

    private void OnPickShadowTargetClicked(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Localizer.Translate("Shield.ShadowTarget") };
        if (dlg.ShowDialog() == true)
            ShadowTargetPath.Text = dlg.FolderName;
    }

    private async void OnRestoreFromShadowClicked(object sender, RoutedEventArgs e)
    {
        // Restoring depends on an item selected from the list that OnListShadowsClicked filled.
        if (ShadowList.SelectedItem is not ShadowCopyItem sel)
        {
            ShadowStatus.Text = "⚠ 목록에서 섀도 카피를 선택하세요.";
            return;
        }
        var src = ShadowSourcePath.Text.Trim();
        var tgt = ShadowTargetPath.Text.Trim();
        if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(tgt))
        {
            ShadowStatus.Text = "⚠ 상대 경로와 대상 폴더를 입력하세요.";
            return;
        }
        ShadowStatus.Text = "복원 중…";
        // Progress reports the name of each file being restored into the status text.
        var progress = new Progress<string>(f =>
            Dispatcher.Invoke(() => ShadowStatus.Text = "복원 중: " + f));

        // The selected copy is identified by its DeviceObject, and src is treated as a path
        // relative to that copy.
        var (restored, failed) = await _recovery.RestoreFromShadowAsync(sel.Entry.DeviceObject, src, tgt, progress);
        ShadowStatus.Text = $"✅ 완료 — 복원: {restored}개, 실패: {failed}개";
    }

    // --- XOR 복호화 ---

    private void OnPickEncFileClicked(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = Localizer.Translate("Shield.SelectEncFile"), Filter = "All files (*.*)|*.*" };
        if (dlg.ShowDialog() == true) XorEncFile.Text = dlg.FileName;
    }

    private void OnPickXorOutputClicked(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Title = Localizer.Translate("Shield.SelectOutput"), Filter = "All files (*.*)|*.*" };
        if (dlg.ShowDialog() == true) XorOutputFile.Text = dlg.FileName;
    }

    private void OnXorDecryptClicked(object sender, RoutedEventArgs e)
    {
        var enc = XorEncFile.Text.Trim();
        var ext = XorOrigExt.Text.Trim();
        var output = XorOutputFile.Text.Trim();
        // All three fields are required; the original extension is passed to TryXorDecrypt along
        // with both paths.
        if (string.IsNullOrEmpty(enc) || string.IsNullOrEmpty(ext) || string.IsNullOrEmpty(output))
        {
            XorStatus.Text = "⚠ 모든 필드를 입력하세요.";
            return;
        }
        XorStatus.Text = "복호화 시도 중…";
        var result = _recovery.TryXorDecrypt(enc, ext, output);
        XorStatus.Text = result.Success
            ? $"✅ {result.Message}\n→ {output}"
            : $"❌ {result.Message}";
    }
}

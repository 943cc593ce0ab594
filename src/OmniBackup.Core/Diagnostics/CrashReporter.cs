/*
 * Writes unhandled exceptions to timestamped text files in a crash folder, which it keeps to the
 * 20 most recent dumps. InstallGlobalHandlers routes AppDomain and unobserved-task exceptions to
 * Report. Report builds the text, writes it, logs the path if a logger was given and then prunes.
 * It never throws: a failure is logged and gives a null result.
 */
using OmniBackup.Core.Logging;
using System.Runtime.InteropServices;
using System.Text;

namespace OmniBackup.Core.Diagnostics;

public sealed class CrashReporter
{
    private readonly string _crashDir;
    private readonly string _appVersion;
    private readonly IAppLogger? _logger;

    public CrashReporter(string crashDir, string appVersion, IAppLogger? logger = null)
    {
        _crashDir = crashDir;
        _appVersion = appVersion;
        _logger = logger;
    }

    public string CrashDirectory => _crashDir;

    /// <summary>
    /// Each call adds another pair of handlers, so calling it twice writes every crash twice.
    /// </summary>
    public void InstallGlobalHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                Report("AppDomain", ex);
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Report("TaskScheduler", e.Exception);
            // Observe so hosted routine doesn't double-fault
            e.SetObserved();
        };
    }

    public string? Report(string source, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(_crashDir);
            // The stamp runs from year down to milliseconds, so file names sort in creation order.
            var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-fff");
            var path = Path.Combine(_crashDir, $"crash-{stamp}.txt");
            var body = BuildReport(source, ex);
            File.WriteAllText(path, body, Encoding.UTF8);
            _logger?.Error($"Crash dump written to {path} (source: {source}).", ex);
            PruneOldDumps();
            return path;
        }
        catch (Exception inner)
        {
            _logger?.Error("Failed to write crash dump.", inner);
            return null;
        }
    }

    private string BuildReport(string source, Exception ex)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"=== OmniBackup Crash Report ===");
        sb.AppendLine($"Time:        {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"App version: {_appVersion}");
        sb.AppendLine($"Source:      {source}");
        sb.AppendLine($"OS:          {RuntimeInformation.OSDescription}");
        sb.AppendLine($"Runtime:     {RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"Arch:        {RuntimeInformation.ProcessArchitecture} (OS {RuntimeInformation.OSArchitecture})");
        // This is whole megabytes by integer division, so 52,428,800 bytes gives 50 MB.
        sb.AppendLine($"CLR mem:     {GC.GetTotalMemory(false) / 1024 / 1024} MB");
        sb.AppendLine();
        var depth = 0;
        Exception? cur = ex;
        // Only the InnerException chain is followed, numbered from 0. For an AggregateException
        // that is just its first inner exception.
        while (cur is not null)
        {
            sb.AppendLine($"--- Exception [{depth}]: {cur.GetType().FullName} ---");
            sb.AppendLine($"Message: {cur.Message}");
            if (!string.IsNullOrEmpty(cur.StackTrace)) sb.AppendLine(cur.StackTrace);
            sb.AppendLine();
            cur = cur.InnerException;
            depth++;
        }
        return sb.ToString();
    }

    private void PruneOldDumps()
    {
        try
        {
            var files = new DirectoryInfo(_crashDir).GetFiles("crash-*.txt");
            // With 25 dumps, the 5 oldest by last write time are deleted, and any error while
            // pruning is ignored.
            if (files.Length <= 20) return;
            foreach (var f in files.OrderByDescending(f => f.LastWriteTimeUtc).Skip(20))
                f.Delete();
        }
        catch { /* best effort */ }
    }
}

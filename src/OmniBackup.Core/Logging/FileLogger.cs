/*
 * Appends timestamped, level-tagged lines to one log file and drops messages below the minimum
 * level. A lock keeps writes and Dispose from overlapping, and after Dispose every write is
 * silently skipped.
 */
using System.Text;

namespace OmniBackup.Core.Logging;

public sealed class FileLogger : IAppLogger, IDisposable
{
    private readonly string _path;
    private readonly LogLevel _minLevel;
    private readonly Lock _gate = new();
    private StreamWriter? _writer;

    public FileLogger(string path, LogLevel minLevel = LogLevel.Info)
    {
        _path = path;
        _minLevel = minLevel;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Append keeps lines from earlier runs, and FileShare.Read lets others read the file while
        // it is open. AutoFlush pushes each line out of the writer's buffer at once.
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8)
        {
            AutoFlush = true
        };
    }

    public void Debug(string message) => Write(LogLevel.Debug, message);
    public void Info(string message) => Write(LogLevel.Info, message);
    public void Warn(string message) => Write(LogLevel.Warn, message);
    public void Error(string message, Exception? ex = null)
    {
        var text = ex is null ? message : $"{message}{Environment.NewLine}{ex}";
        Write(LogLevel.Error, text);
    }

    private void Write(LogLevel level, string message)
    {
        if (level < _minLevel) return;
        using var _ = _gate.EnterScope();
        var writer = _writer;
        if (writer is null) return;
        // The level is left-aligned in five characters, so Info appears as [Info ] and Error as
        // [Error].
        var line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] [{level,-5}] {message}";
        writer.WriteLine(line);
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        _writer?.Dispose();
        _writer = null;
    }
}

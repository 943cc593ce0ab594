using OmniBackup.Core.Logging;

namespace OmniBackup.Tests;

/// <summary>A fresh folder under the temp path, removed on dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("obk-test-").FullName;

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    /// <summary>Writes a file (creating its folders) and returns its full path.</summary>
    public string Write(string relative, string content)
    {
        var full = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}

/// <summary>Keeps every logged line in memory.</summary>
public sealed class ListLogger : IAppLogger
{
    public List<string> Lines { get; } = new();
    public void Debug(string message) => Add("DEBUG " + message);
    public void Info(string message) => Add("INFO " + message);
    public void Warn(string message) => Add("WARN " + message);
    public void Error(string message, Exception? ex = null) => Add("ERROR " + message);
    private void Add(string line) { lock (Lines) Lines.Add(line); }
}

/// <summary>Records reports on the calling thread, unlike Progress&lt;T&gt;, which posts them to pool threads.</summary>
public sealed class SyncProgress<T>(List<T> reports) : IProgress<T>
{
    public void Report(T value) => reports.Add(value);
}

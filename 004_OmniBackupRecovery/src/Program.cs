using System.Windows.Forms;
using OmniBackup.Core.Disks;
using OmniBackup.Core.Logging;
using OmniBackup.Core.Paths;
using OmniBackup.Core.Planning;
using OmniBackup.Core.Processes;
using OmniBackup.Core.Robocopy;
using OmniBackup.Core.Runs;
using Timer = System.Windows.Forms.Timer;

namespace OmniBackup.Recovery;

internal sealed class RecoveryLogger : IAppLogger
{
    public event Action<string>? OnLine;

    public void Debug(string message) { /* non loggare debug */ }
    /// <summary>
    /// Prefixes are padded to equal width so messages line up.
    /// </summary>
    public void Info(string message) => Emit("[INFO]  " + message);
    public void Warn(string message) => Emit("[WARN]  " + message);

    public void Error(string message, Exception? ex = null)
        => Emit("[ERROR] " + message + (ex is null ? string.Empty : "  ⇒ " + ex.Message));

    private void Emit(string s)
    {
        // The catch stops a throwing listener from reaching the caller; with multicast
        // subscribers, one that throws skips the rest for this line.
        try { OnLine?.Invoke(s); } catch { /* mai rompere il logger */ }
    }
}

/*
 * Shows a window whose read-only text box displays log lines. The logger prefixes each info,
 * warning or error message with its level and raises it as an event, which the window appends to
 * the box.
 */
using System.Windows.Forms;
using OmniBackup.Core.Logging;
using Timer = System.Windows.Forms.Timer;

namespace OmniBackup.Recovery;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var logBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        var window = new Form { Text = "OmniBackup Recovery", Width = 800, Height = 500 };
        window.Controls.Add(logBox);

        var logger = new RecoveryLogger();
        // This subscription must come before the first Info call, or the startup line would be
        // lost.
        logger.OnLine += line => logBox.AppendText(line + Environment.NewLine);
        logger.Info("OmniBackup Recovery started.");
        Application.Run(window);
    }
}

internal sealed class RecoveryLogger : IAppLogger
{
    public event Action<string>? OnLine;

    public void Debug(string message) { /* non loggare debug */ }
    public void Info(string message) => Emit("[INFO]  " + message);
    public void Warn(string message) => Emit("[WARN]  " + message);

    public void Error(string message, Exception? ex = null)
        => Emit("[ERROR] " + message + (ex is null ? string.Empty : "  ⇒ " + ex.Message));

    private void Emit(string s)
    {
        // Exceptions from subscribers are swallowed, so a failing handler never reaches the
        // caller's logging call.
        try { OnLine?.Invoke(s); } catch { /* mai rompere il logger */ }
    }
}

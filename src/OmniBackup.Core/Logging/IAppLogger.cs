/*
 * Logging sink with one method per severity; only Error also takes an exception.
 */
namespace OmniBackup.Core.Logging;

public interface IAppLogger
{
    void Debug(string message);
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? ex = null);
}

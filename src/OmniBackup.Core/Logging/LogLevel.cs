/*
 * Severity levels whose integer values rise from least to most severe.
 */
namespace OmniBackup.Core.Logging;

public enum LogLevel
{
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3,
}

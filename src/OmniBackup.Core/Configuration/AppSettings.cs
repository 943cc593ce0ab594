/*
 * Holds the user's preferences as a tree of mutable objects that SettingsService reads from and
 * writes to settings.json. AppSettings is the root, and cloud destinations, notification channels
 * and the idle-based scheduler each have a nested class. Every property has a public setter and a
 * default, so a JSON file that omits a value keeps the default.
 */
using System.Runtime.Versioning;
using OmniBackup.Core.Destinations;

namespace OmniBackup.Core.Configuration;

public sealed class AppSettings
{
    public string Version { get; set; } = "0.3.0-alpha";
    public string Theme { get; set; } = "Dark";
    public string Language { get; set; } = "en-US";
    public bool ShowAds { get; set; } = true;
    public string Mode { get; set; } = "Easy"; // Easy / Pro
    public bool TelemetryEnabled { get; set; }
    public bool LaunchOnStartup { get; set; }
    public bool StartMinimizedToTray { get; set; } = true;
    public bool ShowDesktopNotifications { get; set; } = true;
    public bool AutoCheckUpdates { get; set; } = true;
    public bool CrashReportingEnabled { get; set; } = true;
    /// <summary>True once donor token has been verified.</summary>
    public bool DonorAdFree { get; set; }
    public string? DonorTokenHash { get; set; }
    /// <summary>
    /// This stays empty here. SettingsService.Load fills it and DataDirectory with folders under
    /// its root only when it creates a fresh settings file.
    /// </summary>
    public string LogDirectory { get; set; } = string.Empty;
    public string DataDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Collections start as empty lists rather than null, so callers can add to them directly.
    /// </summary>
    public List<string> RecentDestinations { get; set; } = new();
    public CloudSettings Cloud { get; set; } = new();
    public AiSettings Ai { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();
}

public sealed class NotificationSettings
{
    public bool UseActionCenterToast { get; set; } = true;
    /// <summary>Webhook URL list (Slack / Discord incoming webhook).</summary>
    public List<string> WebhookUrls { get; set; } = new();
    /// <summary>Optional DPAPI-protected webhook secret.</summary>
    public string? WebhookSecretProtected { get; set; }
    public bool WebhookOnFailureOnly { get; set; }
    public SmtpSettings Smtp { get; set; } = new();
}

public sealed class SmtpSettings
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// 587 is the usual SMTP submission port, and it is paired here with UseSsl on by default.
    /// </summary>
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = string.Empty;
    /// <summary>Optional DPAPI-protected password.</summary>
    public string PasswordProtected { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
    public string ToAddress { get; set; } = string.Empty;
    public bool OnFailureOnly { get; set; }
}

public sealed class FtpCredential
{
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// 21 is the standard FTP control port, and RemoteDirectory starts at the server root.
    /// </summary>
    public int Port { get; set; } = 21;
    public string Username { get; set; } = string.Empty;
    /// <summary>Optional DPAPI-protected password.</summary>
    public string PasswordProtected { get; set; } = string.Empty;
    public string RemoteDirectory { get; set; } = "/";
    public bool UseSsl { get; set; }
}

public sealed class SmbCredential
{
    public string Server { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>Optional DPAPI-protected password.</summary>
    public string PasswordProtected { get; set; } = string.Empty;
}

public sealed class CloudSettings
{
    public bool GoogleDriveEnabled { get; set; }
    public bool OneDriveEnabled { get; set; }
    public bool S3CompatibleEnabled { get; set; }
    public string? S3Endpoint { get; set; }
    public string? S3Bucket { get; set; }
    /// <summary>
    /// WebDav and Ftp are null by default and hold one server each. SmbCredentials can hold any
    /// number of entries, each naming its own server.
    /// </summary>
    public WebDavCredential? WebDav { get; set; }
    public FtpCredential? Ftp { get; set; }
    public List<SmbCredential> SmbCredentials { get; set; } = new();
    /// <summary>Cloud-bound upload throttle (bytes/sec). 0 = unlimited.</summary>
    public long CloudBandwidthLimitBytesPerSec { get; set; }
}

public sealed class WebDavCredential
{
    public string Endpoint { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>Optional DPAPI-protected password.</summary>
    public string PasswordProtected { get; set; } = string.Empty;
}

public sealed class AiSettings
{
    /// <summary>Enable smart scheduler that throttles backups while CPU/Disk are busy.</summary>
    public bool SmartSchedulingEnabled { get; set; } = true;
    public int IdleCpuThresholdPercent { get; set; } = 20;
    public int IdleDiskThresholdPercent { get; set; } = 30;
    /// <summary>How long the system must be continuously idle before kicking off a normal backup.</summary>
    public TimeSpan MinIdleDuration { get; set; } = TimeSpan.FromMinutes(5);
}

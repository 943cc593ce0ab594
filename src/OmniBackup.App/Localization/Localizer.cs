/*
 * Turns dotted string keys into display text for the current UI language, using flat JSON files in
 * a lang folder beside the executable. SetLanguage replaces two static dictionaries, the chosen
 * language's pack and the English pack, and sets the process-wide default cultures. Translate
 * searches the first dictionary, then the second, and finally returns the key. Every named
 * property is a one-line call to Translate with a fixed key, so each read does a fresh lookup
 * against whatever dictionaries SetLanguage last installed. Until SetLanguage runs, both
 * dictionaries are empty and every property returns its own key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace OmniBackup.App.Localization;

/// <summary>
/// UI string localization.
/// Language pack format: lang/{lang}.json next to the executable, Key-Value dictionary.
/// Falls back to English if a key is missing, then to the key itself.
/// </summary>
public static class Localizer
{
    /// <summary>
    /// SetLanguage uses each constant twice: as the file stem, so Korean loads lang/ko-KR.json, and
    /// as the culture name passed to CultureInfo. SetLanguage does not limit its argument to these
    /// values; it takes any other string as given.
    /// </summary>
    public const string Korean = "ko-KR";
    /// <summary>
    /// English stands in for a null or empty language, is the initial current language, and is the
    /// fallback pack. SetLanguage decides whether to share the English pack with ==, which is
    /// ordinal and case-sensitive. Passing "en-us" therefore loads the same file twice into two
    /// separate dictionaries instead of sharing one.
    /// </summary>
    public const string English = "en-US";
    /// <summary>
    /// Nothing here checks whether a pack file exists for this or any other constant. A missing
    /// file gives an empty pack, so every key for that language falls back to the English text.
    /// </summary>
    public const string Japanese = "ja-JP";
    public const string ChineseSimplified = "zh-CN";
    public const string ChineseTraditional = "zh-TW";
    public const string German = "de-DE";
    public const string Spanish = "es-ES";

    /// <summary>
    /// Holds exactly the string last passed to SetLanguage, after null or empty is replaced by
    /// English. It keeps that string even when no file matched it or the culture could not be
    /// built, so Current can name a language whose pack is empty.
    /// </summary>
    private static string _current = English;
    public static string Current => _current;

    /// <summary>
    /// Pack for the current language. It starts as an empty dictionary separate from the English
    /// one. SetLanguage replaces the whole instance rather than adding to it, so keys from an
    /// earlier language never linger. The ignore-case comparer makes "nav.home" and "Nav.Home" the
    /// same key.
    /// </summary>
    private static Dictionary<string, string> _bundle = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// English pack used for the second lookup. When the current language is English, this field
    /// and _bundle point to the same dictionary, and Translate uses that to skip a second lookup
    /// that would repeat the first.
    /// </summary>
    private static Dictionary<string, string> _enBundle = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One static instance is kept so the serializer's cached metadata is reused across loads.
    /// PropertyNameCaseInsensitive controls how JSON names map onto object properties and does not
    /// change how dictionary keys are stored. Case-insensitive lookup comes from the comparer
    /// applied when LoadBundleFromJson copies the result.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Installs a language in a fixed order: record the name, load its pack, load or share the
    /// English pack, then set the default cultures. Packs are reread from disk on every call, so
    /// calling it again after editing a JSON file picks up the new text. Properties return the new
    /// text on their next read, but any string already read keeps the old wording.
    /// </summary>
    public static void SetLanguage(string lang)
    {
        // Only null and empty are replaced. A whitespace-only name passes through unchanged and is
        // used as both a file name and a culture name.
        if (string.IsNullOrEmpty(lang)) lang = English;
        // Recorded before loading, so Current reflects the request even if its pack turns out to
        // be empty.
        _current = lang;
        // The pack is replaced as a whole. A missing or unreadable file leaves an empty pack
        // rather than the previous language's strings, so a bad file falls back to English and
        // never to the old language.
        _bundle = LoadBundleFromJson(lang);
        // For English the same instance is reused, which avoids a second read of en-US.json and
        // lets Translate skip the repeated lookup. For any other language the English file is read
        // again on every call, even if an earlier call already loaded it.
        _enBundle = lang == English ? _bundle : LoadBundleFromJson(English);
        // CultureInfo rejects names it does not recognise, so the culture step is wrapped. The
        // empty catch means such a name still switches the strings but leaves the previous default
        // cultures in place.
        try
        {
            var ci = new System.Globalization.CultureInfo(lang);
            // These are process-wide defaults for threads whose culture has not been set
            // explicitly. The current culture drives number and date formatting, including the
            // string.Format inside TranslateFormat. With German selected, a number 1.5 placed into
            // a translated text appears as 1,5.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
            // The UI culture is what the platform's resource lookups consult. This class reads
            // only its own JSON packs and does not use it.
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
        }
        catch { }
    }

    /// <summary>
    /// Reads one pack and never returns null. Every path that cannot produce a dictionary returns a
    /// new empty one with the same ignore-case comparer, so Translate can call TryGetValue without
    /// null checks.
    /// </summary>
    private static Dictionary<string, string> LoadBundleFromJson(string lang)
    {
        // AppContext.BaseDirectory is the folder the application was loaded from, not the working
        // directory, so packs are found the same way however the program is started.
        var baseDir = AppContext.BaseDirectory;
        // For "de-DE" this gives the base directory followed by lang and de-DE.json, joined with
        // the platform separator.
        var path = Path.Combine(baseDir, "lang", lang + ".json");
        // A missing file is the expected case for an unsupported language and is handled without
        // throwing an exception.
        if (!File.Exists(path))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Read as UTF-8 so Korean, Japanese and Chinese text decodes correctly when the file
            // has no byte-order mark.
            var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            // The file must be one flat JSON object whose values are all strings, such as
            // {"Nav.Home": "Home"}. Dots in keys are literal. A nested object like {"Nav":
            // {"Home": "Home"}}, or any number value, makes deserialization throw, and the catch
            // discards the whole file, not just the bad entry. A file containing only null
            // deserializes to null, which the next check handles.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json, _jsonOpts);
            // The result is copied into a dictionary with the ignore-case comparer because the
            // deserialized one matches keys by exact case. The copy adds entries one at a time.
            // Two keys that differ only in case, such as "Nav.Home" and "nav.home", throw
            // ArgumentException here, and the catch again leaves the pack empty.
            return dict != null
                ? new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Read and parse errors are swallowed without logging. The only visible sign of a
            // broken pack is that its language shows English text or bare keys.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Resolves a key in up to two lookups. With Japanese selected, a key in ja-JP.json returns
    /// that text, and a key found only in en-US.json returns the English text. A key in neither
    /// file returns the key itself, so the gap shows up in the UI. The key must not be null,
    /// because Dictionary lookups throw ArgumentNullException for a null key.
    /// </summary>
    public static string Translate(string key)
    {
        if (_bundle.TryGetValue(key, out var v)) return v;
        // Skipped when both fields hold the same dictionary, because the first lookup has already
        // searched it.
        if (!ReferenceEquals(_bundle, _enBundle) && _enBundle.TryGetValue(key, out v)) return v;
        return key;
    }

    /// <summary>
    /// Translates first and formats second, so placeholders such as {0} belong in the pack text,
    /// and the arguments are filled in using the current culture. When a key without braces falls
    /// through unchanged, the arguments are silently dropped. A translation whose placeholder index
    /// exceeds the argument count, or that contains a single literal brace, throws FormatException.
    /// </summary>
    public static string TranslateFormat(string key, params object[] args) => string.Format(Translate(key), args);

    // ── Shell -- Nav ──
    public static string Nav_Home => Translate("Nav.Home");
    /// <summary>
    /// Each property below runs Translate on every read and stores nothing, so a binding that reads
    /// it again after SetLanguage gets the new language. The key is a fixed literal, not derived
    /// from the property name. Usually each underscore in the name becomes a dot in the key, but
    /// renaming a property does not change which pack entry it reads.
    /// </summary>
    public static string Nav_Jobs => Translate("Nav.Jobs");
    public static string Nav_Restore => Translate("Nav.Restore");
    public static string Nav_Partitions => Translate("Nav.Partitions");
    public static string Nav_Disk => Translate("Nav.Disk");
    public static string Nav_Cloud => Translate("Nav.Cloud");
    public static string Nav_Shield => Translate("Nav.Shield");
    public static string Nav_Migration => Translate("Nav.Migration");
    public static string Nav_Stats => Translate("Nav.Stats");
    public static string Nav_Logs => Translate("Nav.Logs");
    public static string Nav_Settings => Translate("Nav.Settings");

    // ── 공용 ──
    public static string Common_OK => Translate("Common.OK");
    /// <summary>
    /// Each property maps to exactly one key, so editing one pack entry changes every place that
    /// reads that property. Similar-sounding properties elsewhere, such as Migration_Cancel next to
    /// Common_Cancel, have their own keys and need their own entries.
    /// </summary>
    public static string Common_Cancel => Translate("Common.Cancel");
    public static string Common_Save => Translate("Common.Save");
    public static string Common_Delete => Translate("Common.Delete");
    public static string Common_Run => Translate("Common.Run");
    public static string Common_Edit => Translate("Common.Edit");
    public static string Common_Refresh => Translate("Common.Refresh");
    public static string Common_Export => Translate("Common.Export");
    public static string Common_Minimize => Translate("Common.Minimize");
    public static string Common_Maximize => Translate("Common.Maximize");
    public static string Common_Restore => Translate("Common.Restore");
    public static string Common_Close => Translate("Common.Close");
    public static string Common_Confirm => Translate("Common.Confirm");
    public static string Common_Error => Translate("Common.Error");

    // ── App ──
    public static string App_UnhandledException => Translate("App.UnhandledException");
    /// <summary>
    /// Like every property here, these return the pack text verbatim and apply no arguments. If an
    /// entry carries placeholders, the caller must fill it by passing the same key string to
    /// TranslateFormat.
    /// </summary>
    public static string App_CrashReportSaved => Translate("App.CrashReportSaved");
    public static string App_InitFailed => Translate("App.InitFailed");
    public static string App_NotifyDone => Translate("App.NotifyDone");
    public static string App_NotifyFailed => Translate("App.NotifyFailed");
    public static string App_NotifyDoneDetail => Translate("App.NotifyDoneDetail");
    public static string App_EmailSubjectDone => Translate("App.EmailSubjectDone");
    public static string App_EmailSubjectFailed => Translate("App.EmailSubjectFailed");
    public static string App_EmailBodyError => Translate("App.EmailBodyError");

    // ── MainWindow donor panel ──
    public static string Donor_FullTitle => Translate("Donor.FullTitle");
    /// <summary>
    /// Donor_FullTitle here and Donor_Title in the Home group read different keys under the same
    /// Donor prefix. A pack must supply both, because one never falls back to the other; the only
    /// fallbacks are English and then the key.
    /// </summary>
    public static string Donor_FullSubtitle => Translate("Donor.FullSubtitle");
    public static string Donor_WaysTitle => Translate("Donor.WaysTitle");
    public static string Donor_WayOneTime => Translate("Donor.WayOneTime");
    public static string Donor_WayMonthly => Translate("Donor.WayMonthly");
    public static string Donor_WayCrypto => Translate("Donor.WayCrypto");
    public static string Donor_OpenPage => Translate("Donor.OpenPage");
    public static string Donor_GithubRepo => Translate("Donor.GithubRepo");
    public static string Donor_PerksTitle => Translate("Donor.PerksTitle");
    public static string Donor_PerkNoAds => Translate("Donor.PerkNoAds");
    public static string Donor_PerkThemes => Translate("Donor.PerkThemes");
    public static string Donor_PerkSupport => Translate("Donor.PerkSupport");
    public static string Donor_TokenLabel => Translate("Donor.TokenLabel");
    public static string Donor_ApplyToken => Translate("Donor.ApplyToken");
    // ── Report ──
    public static string Report_Title_Status => Translate("Report.Title.Status");
    /// <summary>
    /// Keys here have three dotted segments, such as Report.Title.Jobs. All three segments form one
    /// flat key string that must appear exactly so in the JSON, apart from letter case.
    /// </summary>
    public static string Report_Title_Jobs => Translate("Report.Title.Jobs");
    public static string Report_Title_Logs => Translate("Report.Title.Logs");
    public static string Report_Title_Disk => Translate("Report.Title.Disk");
    public static string Report_Title_History => Translate("Report.Title.History");
    public static string Report_Title_Stats => Translate("Report.Title.Stats");
    public static string Report_GeneratedAt => Translate("Report.GeneratedAt");
    public static string Report_Footer => Translate("Report.Footer");
    // ── Report -- Status ──
    public static string Report_Summary_TotalJobs => Translate("Report.Summary.TotalJobs");
    /// <summary>
    /// Report table headers use different keys from the similarly named column headers in the
    /// partition and SMART views. For example, Report.Table.Health, Part.ColHealth and
    /// Smart.ColHealth are three separate entries, and each must be translated on its own.
    /// </summary>
    public static string Report_Summary_Encrypted => Translate("Report.Summary.Encrypted");
    public static string Report_Summary_Scheduled => Translate("Report.Summary.Scheduled");
    public static string Report_Table_JobName => Translate("Report.Table.JobName");
    public static string Report_Table_Type => Translate("Report.Table.Type");
    public static string Report_Table_SourceDest => Translate("Report.Table.SourceDest");
    public static string Report_Table_Schedule => Translate("Report.Table.Schedule");
    public static string Report_Table_LastStatus => Translate("Report.Table.LastStatus");
    public static string Report_Table_Capacity => Translate("Report.Table.Capacity");
    public static string Report_Table_Style => Translate("Report.Table.Style");
    public static string Report_Table_Health => Translate("Report.Table.Health");
    public static string Report_Table_BusType => Translate("Report.Table.BusType");
    public static string Report_Table_Label => Translate("Report.Table.Label");
    public static string Report_Table_Letter => Translate("Report.Table.Letter");
    public static string Report_Table_FileSystem => Translate("Report.Table.FileSystem");
    public static string Report_Table_Size => Translate("Report.Table.Size");
    public static string Report_Table_FreeSpace => Translate("Report.Table.FreeSpace");
    public static string Report_Table_Attributes => Translate("Report.Table.Attributes");
    public static string Report_Table_Date => Translate("Report.Table.Date");
    public static string Report_Table_Files => Translate("Report.Table.Files");
    public static string Report_Table_Result => Translate("Report.Table.Result");

    // ── Report -- Section titles ──
    public static string Report_Section_RecentLogs => Translate("Report.Section.RecentLogs");
    /// <summary>
    /// A pack that lacks one of these keys shows the English text for it, or the literal key, such
    /// as Report.Section.DiskInfo, if English lacks it too.
    /// </summary>
    public static string Report_Section_DiskInfo => Translate("Report.Section.DiskInfo");
    public static string Report_Section_Partitions => Translate("Report.Section.Partitions");

    /// <summary>
    /// Declared away from the other App properties but uses the same App prefix. Where a property
    /// sits in the class has no effect on lookup.
    /// </summary>
    public static string App_Subtitle => Translate("App.Subtitle");


    // ── Home ──
    public static string Summary_Header => Translate("Summary.Header");
    /// <summary>
    /// The section headings only group properties. This Home group uses keys with several different
    /// prefixes, while the later Home group uses the Home prefix, and both resolve the same way
    /// through Translate.
    /// </summary>
    public static string RecentRuns_Header => Translate("RecentRuns.Header");
    public static string Ad_Message => Translate("Ad.Message");
    public static string Ad_Hide => Translate("Ad.Hide");
    public static string Donor_Title => Translate("Donor.Title");
    public static string Donor_Subtitle => Translate("Donor.Subtitle");
    public static string Donor_Button => Translate("Donor.Button");
    public static string Footer_Copyright => Translate("Footer.Copyright");
    public static string Loading_Initializing => Translate("Loading.Initializing");
    public static string Loading_Failed => Translate("Loading.Failed");


    // ── Settings ──
    public static string Settings_Title => Translate("Settings.Title");
    /// <summary>
    /// Labels for credential fields, such as Settings.SmtpPassword or Settings.WebhookSecret, are
    /// only captions. This class holds no setting values, only the text shown next to them, so
    /// nothing stored here changes when a setting changes.
    /// </summary>
    public static string Settings_Subtitle => Translate("Settings.Subtitle");
    public static string Settings_General => Translate("Settings.General");
    public static string Settings_LaunchOnStartup => Translate("Settings.LaunchOnStartup");
    public static string Settings_ShowAds => Translate("Settings.ShowAds");
    public static string Settings_AutoUpdate => Translate("Settings.AutoUpdate");
    public static string Settings_Notifications => Translate("Settings.Notifications");
    public static string Settings_StartMinimizedToTray => Translate("Settings.StartMinimizedToTray");
    public static string Settings_Telemetry => Translate("Settings.Telemetry");
    public static string Settings_Theme => Translate("Settings.Theme");
    public static string Settings_Language => Translate("Settings.Language");
    public static string Settings_RestartNote => Translate("Settings.RestartNote");
    public static string Settings_SmartScheduleTitle => Translate("Settings.SmartScheduleTitle");
    public static string Settings_SmartScheduleSubtitle => Translate("Settings.SmartScheduleSubtitle");
    public static string Settings_SmartSchedule => Translate("Settings.SmartSchedule");
    public static string Settings_CpuThreshold => Translate("Settings.CpuThreshold");
    public static string Settings_DiskThreshold => Translate("Settings.DiskThreshold");
    public static string Settings_StorageLocations => Translate("Settings.StorageLocations");
    public static string Settings_LogDir => Translate("Settings.LogDir");
    public static string Settings_DataDir => Translate("Settings.DataDir");
    public static string Settings_CrashReporting => Translate("Settings.CrashReporting");
    public static string Settings_NotifTitle => Translate("Settings.NotifTitle");
    public static string Settings_NotifHint => Translate("Settings.NotifHint");
    public static string Settings_WebhookTitle => Translate("Settings.WebhookTitle");
    public static string Settings_WebhookUrl => Translate("Settings.WebhookUrl");
    public static string Settings_WebhookSecret => Translate("Settings.WebhookSecret");
    public static string Settings_WebhookFailOnly => Translate("Settings.WebhookFailOnly");
    public static string Settings_SmtpTitle => Translate("Settings.SmtpTitle");
    public static string Settings_SmtpEnabled => Translate("Settings.SmtpEnabled");
    public static string Settings_SmtpHost => Translate("Settings.SmtpHost");
    public static string Settings_SmtpPort => Translate("Settings.SmtpPort");
    public static string Settings_SmtpUser => Translate("Settings.SmtpUser");
    public static string Settings_SmtpPassword => Translate("Settings.SmtpPassword");
    public static string Settings_SmtpFrom => Translate("Settings.SmtpFrom");
    public static string Settings_SmtpTo => Translate("Settings.SmtpTo");
    public static string Settings_SmtpFailOnly => Translate("Settings.SmtpFailOnly");
    public static string Settings_SmbTitle => Translate("Settings.SmbTitle");
    public static string Settings_SmbHint => Translate("Settings.SmbHint");
    public static string Settings_SmbServer => Translate("Settings.SmbServer");
    public static string Settings_SmbUser => Translate("Settings.SmbUser");
    public static string Settings_SmbPassword => Translate("Settings.SmbPassword");
    public static string Settings_SmbSave => Translate("Settings.SmbSave");
    public static string Settings_FtpTitle => Translate("Settings.FtpTitle");
    public static string Settings_FtpHint => Translate("Settings.FtpHint");
    public static string Settings_FtpHost => Translate("Settings.FtpHost");
    public static string Settings_FtpUser => Translate("Settings.FtpUser");
    public static string Settings_FtpPassword => Translate("Settings.FtpPassword");
    public static string Settings_FtpRemoteDir => Translate("Settings.FtpRemoteDir");
    public static string Settings_FtpSave => Translate("Settings.FtpSave");
    public static string Settings_BandwidthTitle => Translate("Settings.BandwidthTitle");
    public static string Settings_BandwidthHint => Translate("Settings.BandwidthHint");
    public static string Settings_BandwidthKbps => Translate("Settings.BandwidthKbps");
    public static string Settings_BandwidthZeroHint => Translate("Settings.BandwidthZeroHint");
    public static string Settings_RestoreDefaults => Translate("Settings.RestoreDefaults");
    public static string Settings_CheckUpdate => Translate("Settings.CheckUpdate");
    // ── Home ──
    public static string Home_Title => Translate("Home.Title");
    /// <summary>
    /// Home.Title is a separate entry from Settings.Title, Disk.Title and the other view titles, so
    /// every pack needs its own line for each.
    /// </summary>
    public static string Home_Subtitle => Translate("Home.Subtitle");
    public static string Home_QuickBackup => Translate("Home.QuickBackup");
    public static string Home_QuickHint => Translate("Home.QuickHint");
    public static string Home_Presets => Translate("Home.Presets");
    public static string Home_PresetsHint => Translate("Home.PresetsHint");
    // ── Preset ──
    public static string Preset_BackupButton => Translate("Preset.BackupButton");
    // ── Jobs ──
    public static string Jobs_Title => Translate("Jobs.Title");
    /// <summary>
    /// Jobs.NewJob and Jobs.EditJob are separate keys, so a pack can word the create and edit
    /// captions differently, and each falls back independently.
    /// </summary>
    public static string Jobs_Subtitle => Translate("Jobs.Subtitle");
    public static string Jobs_NewJob => Translate("Jobs.NewJob");
    public static string Jobs_SearchPlaceholder => Translate("Jobs.SearchPlaceholder");
    public static string Jobs_AllTypes => Translate("Jobs.AllTypes");
    public static string Jobs_EditJob => Translate("Jobs.EditJob");
    public static string Jobs_Name => Translate("Jobs.Name");
    public static string Jobs_Type => Translate("Jobs.Type");
    public static string Jobs_CompressionLevel => Translate("Jobs.CompressionLevel");
    public static string Jobs_CompressionAlgo => Translate("Jobs.CompressionAlgo");
    public static string Jobs_Sources => Translate("Jobs.Sources");
    public static string Jobs_Destination => Translate("Jobs.Destination");
    public static string Jobs_Schedule => Translate("Jobs.Schedule");
    public static string Jobs_RunAfter => Translate("Jobs.RunAfter");
    public static string Jobs_SplitMb => Translate("Jobs.SplitMb");
    public static string Jobs_Add => Translate("Jobs.Add");
    public static string Jobs_Remove => Translate("Jobs.Remove");
    public static string Jobs_Browse => Translate("Jobs.Browse");
    public static string Jobs_Password => Translate("Jobs.Password");
    public static string Jobs_VssHot => Translate("Jobs.VssHot");
    public static string Jobs_VssContent => Translate("Jobs.VssContent");
    public static string Jobs_VerifyAfter => Translate("Jobs.VerifyAfter");
    public static string Jobs_VerifyContent => Translate("Jobs.VerifyContent");
    public static string Jobs_VerifyEveryDays => Translate("Jobs.VerifyEveryDays");
    public static string Jobs_ExcludeMode => Translate("Jobs.ExcludeMode");
    public static string Jobs_ExcludePatterns => Translate("Jobs.ExcludePatterns");
    public static string Jobs_Tags => Translate("Jobs.Tags");
    public static string Jobs_PreScript => Translate("Jobs.PreScript");
    public static string Jobs_PostScript => Translate("Jobs.PostScript");
    public static string Jobs_ScriptTip => Translate("Jobs.ScriptTip");
    public static string Jobs_ArchiveNameTemplate => Translate("Jobs.ArchiveNameTemplate");
    public static string Jobs_ArchiveNameTemplateTip => Translate("Jobs.ArchiveNameTemplateTip");
    public static string Jobs_PostBackupAction => Translate("Jobs.PostBackupAction");
    /// <summary>
    /// These property names drop a dot that the keys keep: Jobs_PostBackupNone reads
    /// Jobs.PostBackup.None, not Jobs.PostBackupNone. A pack written from the property names alone
    /// would miss these entries and fall back to English.
    /// </summary>
    public static string Jobs_PostBackupNone => Translate("Jobs.PostBackup.None");
    public static string Jobs_PostBackupShutdown => Translate("Jobs.PostBackup.Shutdown");
    public static string Jobs_PostBackupHibernate => Translate("Jobs.PostBackup.Hibernate");
    public static string Jobs_PostBackupRestart => Translate("Jobs.PostBackup.Restart");
    public static string Jobs_PostBackupSleep => Translate("Jobs.PostBackup.Sleep");
    // ── Jobs list ──
    public static string Jobs_LabelSaved => Translate("Jobs.LabelSaved");
    public static string Jobs_LabelLastRun => Translate("Jobs.LabelLastRun");
    public static string Jobs_LabelStatus => Translate("Jobs.LabelStatus");
    // ── Jobs combobox item ──
    public static string Jobs_TypeFileLevel => Translate("Jobs.Type.FileLevel");
    /// <summary>
    /// Here too the name loses a dot: Jobs_TypeFull reads Jobs.Type.Full, and the compression,
    /// algorithm and schedule captions follow the same three-segment form.
    /// </summary>
    public static string Jobs_TypeFull => Translate("Jobs.Type.Full");
    public static string Jobs_TypeIncremental => Translate("Jobs.Type.Incremental");
    public static string Jobs_TypeDifferential => Translate("Jobs.Type.Differential");
    public static string Jobs_TypeDiskImage => Translate("Jobs.Type.DiskImage");
    public static string Jobs_TypeChunkedDedup => Translate("Jobs.Type.ChunkedDedup");
    public static string Jobs_CompressNone => Translate("Jobs.Compress.None");
    public static string Jobs_CompressFastest => Translate("Jobs.Compress.Fastest");
    public static string Jobs_CompressOptimal => Translate("Jobs.Compress.Optimal");
    public static string Jobs_CompressSmallest => Translate("Jobs.Compress.Smallest");
    public static string Jobs_AlgoDeflate => Translate("Jobs.Algo.Deflate");
    public static string Jobs_AlgoBrotli => Translate("Jobs.Algo.Brotli");
    public static string Jobs_SchedManual => Translate("Jobs.Sched.Manual");
    public static string Jobs_SchedHourly => Translate("Jobs.Sched.Hourly");
    public static string Jobs_SchedDaily => Translate("Jobs.Sched.Daily");
    public static string Jobs_SchedWeekly => Translate("Jobs.Sched.Weekly");
    public static string Jobs_SchedMonthly => Translate("Jobs.Sched.Monthly");
    public static string Jobs_SchedSmart => Translate("Jobs.Sched.Smart");
    public static string Jobs_SchedTime => Translate("Jobs.Sched.Time");
    public static string Jobs_SchedTimeTip => Translate("Jobs.Sched.TimeTip");
    public static string Jobs_SchedDays => Translate("Jobs.Sched.Days");
    /// <summary>
    /// Day names come from the pack, not from the culture that SetLanguage sets. A pack without the
    /// Jobs.Day entries shows English or the keys, even for a language whose culture knows its own
    /// day names.
    /// </summary>
    public static string Jobs_DayMon => Translate("Jobs.Day.Mon");
    public static string Jobs_DayTue => Translate("Jobs.Day.Tue");
    public static string Jobs_DayWed => Translate("Jobs.Day.Wed");
    public static string Jobs_DayThu => Translate("Jobs.Day.Thu");
    public static string Jobs_DayFri => Translate("Jobs.Day.Fri");
    public static string Jobs_DaySat => Translate("Jobs.Day.Sat");
    public static string Jobs_DaySun => Translate("Jobs.Day.Sun");
    public static string Jobs_RetentionHeader => Translate("Jobs.Retention.Header");
    public static string Jobs_RetentionKeepLastN => Translate("Jobs.Retention.KeepLastN");
    public static string Jobs_RetentionDailyDays => Translate("Jobs.Retention.DailyDays");
    public static string Jobs_RetentionWeeklyWeeks => Translate("Jobs.Retention.WeeklyWeeks");
    public static string Jobs_RetentionMonthlyMonths => Translate("Jobs.Retention.MonthlyMonths");
    public static string Jobs_Duplicate => Translate("Jobs.Duplicate");
    public static string Jobs_ImportJobs => Translate("Jobs.ImportJobs");
    public static string Jobs_ExportJobs => Translate("Jobs.ExportJobs");
    /// <summary>
    /// The exclude-mode captions read Jobs.Exclude.Substring and its siblings, while the field
    /// label reads Jobs.ExcludeMode. They are unrelated keys despite the shared wording.
    /// </summary>
    public static string Jobs_ExcludeSubstring => Translate("Jobs.Exclude.Substring");
    public static string Jobs_ExcludeGlob => Translate("Jobs.Exclude.Glob");
    public static string Jobs_ExcludeRegex => Translate("Jobs.Exclude.Regex");

    // ── Disk ──
    public static string Disk_Title => Translate("Disk.Title");
    /// <summary>
    /// Several Disk captions come paired with a Hint key, such as Disk.SectorImage and
    /// Disk.SectorImageHint. Each half falls back independently, so a pack can show a translated
    /// caption above an English hint.
    /// </summary>
    public static string Disk_Subtitle => Translate("Disk.Subtitle");
    public static string Disk_PhysicalDisks => Translate("Disk.PhysicalDisks");
    public static string Disk_RefreshWarning => Translate("Disk.RefreshWarning");
    public static string Disk_SectorImage => Translate("Disk.SectorImage");
    public static string Disk_SectorImageHint => Translate("Disk.SectorImageHint");
    public static string Disk_CaptureImage => Translate("Disk.CaptureImage");
    public static string Disk_ConvertVhd => Translate("Disk.ConvertVhd");
    public static string Disk_CopyMountScript => Translate("Disk.CopyMountScript");
    public static string Disk_Clone => Translate("Disk.Clone");
    public static string Disk_CloneSrc => Translate("Disk.CloneSrc");
    public static string Disk_CloneDst => Translate("Disk.CloneDst");
    public static string Disk_CloneStart => Translate("Disk.CloneStart");
    public static string Disk_Redeploy => Translate("Disk.Redeploy");
    public static string Disk_RedeployHint => Translate("Disk.RedeployHint");
    public static string Disk_PickImage => Translate("Disk.PickImage");
    public static string Disk_PickDrivers => Translate("Disk.PickDrivers");
    public static string Disk_InjectDrivers => Translate("Disk.InjectDrivers");
    public static string Disk_VirtualBoot => Translate("Disk.VirtualBoot");
    public static string Disk_VirtualBootHint => Translate("Disk.VirtualBootHint");
    public static string Disk_PickVhd => Translate("Disk.PickVhd");
    public static string Disk_VhdNotSelected => Translate("Disk.VhdNotSelected");
    public static string Disk_BootHyperV => Translate("Disk.BootHyperV");
    public static string Disk_BootVirtualBox => Translate("Disk.BootVirtualBox");
    public static string Disk_CleanupVm => Translate("Disk.CleanupVm");
    public static string Disk_IsoToUsb => Translate("Disk.IsoToUsb");
    public static string Disk_IsoToUsbHint => Translate("Disk.IsoToUsbHint");
    public static string Disk_PersistPartTitle => Translate("Disk.PersistPartTitle");
    public static string Disk_PersistPartHint => Translate("Disk.PersistPartHint");
    public static string Disk_PersistSizeMb => Translate("Disk.PersistSizeMb");
    public static string Disk_PersistLabel => Translate("Disk.PersistLabel");
    public static string Disk_PersistAdd => Translate("Disk.PersistAdd");
    public static string Disk_PickIso => Translate("Disk.PickIso");
    public static string Disk_IsoNotSelected => Translate("Disk.IsoNotSelected");
    public static string Disk_WriteUsb => Translate("Disk.WriteUsb");
    public static string Disk_WinUsb => Translate("Disk.WinUsb");
    public static string Disk_WinUsbHint => Translate("Disk.WinUsbHint");
    public static string Disk_PickWinIso => Translate("Disk.PickWinIso");
    public static string Disk_WinIsoNotSelected => Translate("Disk.WinIsoNotSelected");
    public static string Disk_BuildWinUsb => Translate("Disk.BuildWinUsb");
    public static string Disk_MountWim => Translate("Disk.MountWim");
    public static string Disk_MountWimHint => Translate("Disk.MountWimHint");
    public static string Disk_PickWim => Translate("Disk.PickWim");
    public static string Disk_WimNotSelected => Translate("Disk.WimNotSelected");
    public static string Disk_MountWimBtn => Translate("Disk.MountWimBtn");
    public static string Disk_UnmountWim => Translate("Disk.UnmountWim");
    public static string Disk_OpenMountDir => Translate("Disk.OpenMountDir");
    public static string Disk_WinPe => Translate("Disk.WinPe");
    public static string Disk_WinPeHint => Translate("Disk.WinPeHint");
    public static string Disk_ProbeAdk => Translate("Disk.ProbeAdk");
    public static string Disk_BuildIso => Translate("Disk.BuildIso");
    public static string Disk_BurnUsb => Translate("Disk.BurnUsb");
    public static string Disk_BurnUsbNote => Translate("Disk.BurnUsbNote");

    // ── Part ──
    public static string Part_Title => Translate("Part.Title");
    /// <summary>
    /// Part.Refresh and Common.Refresh are separate entries, so translating one leaves the other
    /// unchanged.
    /// </summary>
    public static string Part_Refresh => Translate("Part.Refresh");
    public static string Part_Warning => Translate("Part.Warning");
    public static string Part_Disks => Translate("Part.Disks");
    public static string Part_ColModel => Translate("Part.ColModel");
    public static string Part_ColSizeGb => Translate("Part.ColSizeGb");
    public static string Part_ColStyle => Translate("Part.ColStyle");
    public static string Part_ColHealth => Translate("Part.ColHealth");
    public static string Part_ColBus => Translate("Part.ColBus");
    public static string Part_ColSystem => Translate("Part.ColSystem");
    public static string Part_Partitions => Translate("Part.Partitions");
    public static string Part_ColDrive => Translate("Part.ColDrive");
    public static string Part_ColLabel => Translate("Part.ColLabel");
    public static string Part_ColFs => Translate("Part.ColFs");
    public static string Part_ColType => Translate("Part.ColType");
    public static string Part_ColSize => Translate("Part.ColSize");
    public static string Part_ColFree => Translate("Part.ColFree");
    public static string Part_ColActive => Translate("Part.ColActive");
    public static string Part_ColBoot => Translate("Part.ColBoot");
    public static string Part_Create => Translate("Part.Create");
    public static string Part_Delete => Translate("Part.Delete");
    public static string Part_Resize => Translate("Part.Resize");
    public static string Part_Format => Translate("Part.Format");
    public static string Part_Letter => Translate("Part.Letter");
    public static string Part_SetActive => Translate("Part.SetActive");
    public static string Part_ConvertStyle => Translate("Part.ConvertStyle");
    public static string Part_Smart => Translate("Part.Smart");
    public static string Part_Surface => Translate("Part.Surface");
    public static string Part_Benchmark => Translate("Part.Benchmark");
    public static string Part_SecureWipe => Translate("Part.SecureWipe");
    public static string Part_Mbr2Gpt => Translate("Part.Mbr2Gpt");

    // ── Restore ──
    public static string Restore_Title => Translate("Restore.Title");
    /// <summary>
    /// Restore_Title reads Restore.Title, which is a different key from Nav.Restore and
    /// Common.Restore. The navigation label, the common caption and this title are translated
    /// separately.
    /// </summary>
    public static string Restore_Hint => Translate("Restore.Hint");
    public static string Restore_SelectFolder => Translate("Restore.SelectFolder");
    public static string Restore_SelectFolderFirst => Translate("Restore.SelectFolderFirst");
    public static string Restore_ArchiveContents => Translate("Restore.ArchiveContents");
    public static string Restore_SelectAll => Translate("Restore.SelectAll");
    public static string Restore_DeselectAll => Translate("Restore.DeselectAll");
    public static string Restore_SelectArchiveHint => Translate("Restore.SelectArchiveHint");
    public static string Restore_Preflight => Translate("Restore.Preflight");
    public static string Restore_DoRestore => Translate("Restore.DoRestore");
    public static string Restore_ChainRestore => Translate("Restore.ChainRestore");
    public static string Restore_ChainRestoreTip => Translate("Restore.ChainRestoreTip");
    public static string Restore_ExpandPartition => Translate("Restore.ExpandPartition");
    public static string Restore_ExpandDriveLetterTip => Translate("Restore.ExpandDriveLetterTip");
    public static string Restore_ExpandDriveLetterLabel => Translate("Restore.ExpandDriveLetterLabel");
    public static string Restore_TrimAfterRestore => Translate("Restore.TrimAfterRestore");
    public static string Restore_TrimTip => Translate("Restore.TrimTip");

    // ── Cloud ──
    public static string Cloud_Title => Translate("Cloud.Title");
    /// <summary>
    /// Cloud.Password, Settings.SmtpPassword, Settings.FtpPassword and Jobs.Password are separate
    /// caption keys, and each falls back on its own.
    /// </summary>
    public static string Cloud_Subtitle => Translate("Cloud.Subtitle");
    public static string Cloud_WebDav => Translate("Cloud.WebDav");
    public static string Cloud_WebDavHint => Translate("Cloud.WebDavHint");
    public static string Cloud_ServerUrl => Translate("Cloud.ServerUrl");
    public static string Cloud_Username => Translate("Cloud.Username");
    public static string Cloud_Password => Translate("Cloud.Password");
    public static string Cloud_TestConnection => Translate("Cloud.TestConnection");
    public static string Cloud_UploadArchive => Translate("Cloud.UploadArchive");
    public static string Cloud_OtherProviders => Translate("Cloud.OtherProviders");
    public static string Cloud_OtherHint => Translate("Cloud.OtherHint");
    public static string Cloud_RestoreTitle => Translate("Cloud.RestoreTitle");
    public static string Cloud_RestoreHint => Translate("Cloud.RestoreHint");
    public static string Cloud_ListArchives => Translate("Cloud.ListArchives");
    public static string Cloud_DownloadRestore => Translate("Cloud.DownloadRestore");

    // ── Shield ──
    public static string Shield_Title => Translate("Shield.Title");
    /// <summary>
    /// Lookup is by the exact key string apart from case, with no fallback at the prefix level. A
    /// pack lacking Shield.Title falls straight to English even if it has other Shield entries.
    /// </summary>
    public static string Shield_Subtitle => Translate("Shield.Subtitle");
    public static string Shield_ArchiveProtection => Translate("Shield.ArchiveProtection");
    public static string Shield_ArchiveHint => Translate("Shield.ArchiveHint");
    public static string Shield_Protect => Translate("Shield.Protect");
    public static string Shield_Unprotect => Translate("Shield.Unprotect");
    public static string Shield_Verify => Translate("Shield.Verify");
    public static string Shield_FolderWatch => Translate("Shield.FolderWatch");
    public static string Shield_FolderHint => Translate("Shield.FolderHint");
    public static string Shield_StopWatch => Translate("Shield.StopWatch");
    public static string Shield_StartWatch => Translate("Shield.StartWatch");
    public static string Shield_RansomRecovery => Translate("Shield.RansomRecovery");
    public static string Shield_RansomHint => Translate("Shield.RansomHint");
    public static string Shield_ScanFolder => Translate("Shield.ScanFolder");
    public static string Shield_ShadowRestore => Translate("Shield.ShadowRestore");
    public static string Shield_XorDecrypt => Translate("Shield.XorDecrypt");
    public static string Shield_OriginalExt => Translate("Shield.OriginalExt");
    public static string Shield_SelectEncFile => Translate("Shield.SelectEncFile");
    public static string Shield_SelectOutput => Translate("Shield.SelectOutput");
    public static string Shield_ListShadows => Translate("Shield.ListShadows");
    public static string Shield_ShadowSourcePath => Translate("Shield.ShadowSourcePath");
    public static string Shield_ShadowTarget => Translate("Shield.ShadowTarget");
    public static string Shield_RestoreFromShadow => Translate("Shield.RestoreFromShadow");
    public static string Shield_NoShadows => Translate("Shield.NoShadows");

    // ── Migration ──
    public static string Migration_Title => Translate("Migration.Title");
    /// <summary>
    /// Migration has its own browse and cancel keys, Migration.Browse and Migration.Cancel,
    /// separate from Jobs.Browse, Bench.Browse and Common.Cancel. Each view's wording can therefore
    /// differ within one pack.
    /// </summary>
    public static string Migration_Subtitle => Translate("Migration.Subtitle");
    public static string Migration_ModeCopy => Translate("Migration.ModeCopy");
    public static string Migration_ModeSync => Translate("Migration.ModeSync");
    public static string Migration_ModeMerge => Translate("Migration.ModeMerge");
    public static string Migration_ModeResume => Translate("Migration.ModeResume");
    public static string Migration_Source => Translate("Migration.Source");
    public static string Migration_Dest => Translate("Migration.Dest");
    public static string Migration_Browse => Translate("Migration.Browse");
    public static string Migration_SourceHint => Translate("Migration.SourceHint");
    public static string Migration_DestHint => Translate("Migration.DestHint");
    public static string Migration_MergeOptions => Translate("Migration.MergeOptions");
    public static string Migration_MergeModeFolder => Translate("Migration.MergeModeFolder");
    public static string Migration_MergeModeRoot => Translate("Migration.MergeModeRoot");
    public static string Migration_MergeFolderName => Translate("Migration.MergeFolderName");
    public static string Migration_SyncOptions => Translate("Migration.SyncOptions");
    public static string Migration_SyncOneWay => Translate("Migration.SyncOneWay");
    public static string Migration_SyncMirror => Translate("Migration.SyncMirror");
    public static string Migration_SyncTwoWay => Translate("Migration.SyncTwoWay");
    public static string Migration_ByteCompare => Translate("Migration.ByteCompare");
    public static string Migration_ResumeTitle => Translate("Migration.ResumeTitle");
    public static string Migration_ResumeLoad => Translate("Migration.ResumeLoad");
    public static string Migration_Options => Translate("Migration.Options");
    public static string Migration_ConflictRule => Translate("Migration.ConflictRule");
    public static string Migration_OverwriteAlways => Translate("Migration.OverwriteAlways");
    public static string Migration_OverwriteIfOlder => Translate("Migration.OverwriteIfOlder");
    public static string Migration_OverwriteIfSize => Translate("Migration.OverwriteIfSize");
    public static string Migration_AutoRename => Translate("Migration.AutoRename");
    public static string Migration_Skip => Translate("Migration.Skip");
    public static string Migration_HashVerify => Translate("Migration.HashVerify");
    public static string Migration_HashNone => Translate("Migration.HashNone");
    public static string Migration_PostAction => Translate("Migration.PostAction");
    public static string Migration_PostNone => Translate("Migration.PostNone");
    public static string Migration_PostShutdown => Translate("Migration.PostShutdown");
    public static string Migration_PostHibernate => Translate("Migration.PostHibernate");
    public static string Migration_PostSleep => Translate("Migration.PostSleep");
    public static string Migration_PostSaveLog => Translate("Migration.PostSaveLog");
    public static string Migration_RetryCount => Translate("Migration.RetryCount");
    public static string Migration_BufferMb => Translate("Migration.BufferMb");
    public static string Migration_BufferHint => Translate("Migration.BufferHint");
    public static string Migration_DirectIo => Translate("Migration.DirectIo");
    public static string Migration_Vss => Translate("Migration.Vss");
    public static string Migration_Dedup => Translate("Migration.Dedup");
    public static string Migration_AntiFrag => Translate("Migration.AntiFrag");
    public static string Migration_Start => Translate("Migration.Start");
    public static string Migration_StartSync => Translate("Migration.StartSync");
    public static string Migration_StartMerge => Translate("Migration.StartMerge");
    public static string Migration_StartResume => Translate("Migration.StartResume");
    public static string Migration_Cancel => Translate("Migration.Cancel");
    public static string Migration_ShellInstall => Translate("Migration.ShellInstall");
    /// <summary>
    /// Migration.ProgressFiles, Migration.Eta and Migration.ResultSummary come back unformatted
    /// from these properties. If their pack text contains placeholders, callers must pass the key
    /// string to TranslateFormat to fill them.
    /// </summary>
    public static string Migration_ProgressFiles => Translate("Migration.ProgressFiles");
    public static string Migration_Eta => Translate("Migration.Eta");
    public static string Migration_ResultSummary => Translate("Migration.ResultSummary");
    public static string Migration_Cancelled => Translate("Migration.Cancelled");
    public static string Migration_FailedTitle => Translate("Migration.FailedTitle");
    public static string Migration_RetryFailed => Translate("Migration.RetryFailed");
    public static string Migration_ShellInstalled => Translate("Migration.ShellInstalled");
    public static string Migration_ShellUninstalled => Translate("Migration.ShellUninstalled");
    public static string Migration_ShellError => Translate("Migration.ShellError");

    // ── Logs ──
    public static string Logs_Title => Translate("Logs.Title");
    /// <summary>
    /// Logs.InfoPlus, Logs.WarnPlus and Logs.ErrorOnly are only filter captions. Nothing in this
    /// class ties them to log levels.
    /// </summary>
    public static string Logs_Refresh => Translate("Logs.Refresh");
    public static string Logs_OpenFolder => Translate("Logs.OpenFolder");
    public static string Logs_All => Translate("Logs.All");
    public static string Logs_InfoPlus => Translate("Logs.InfoPlus");
    public static string Logs_WarnPlus => Translate("Logs.WarnPlus");
    public static string Logs_ErrorOnly => Translate("Logs.ErrorOnly");

    // ── Stats ──
    public static string Stats_Title => Translate("Stats.Title");
    /// <summary>
    /// Stats.ChartSize and Stats.ChartFiles are chart captions only. Any units or numbers shown
    /// with them come from the caller, not from the pack.
    /// </summary>
    public static string Stats_Subtitle => Translate("Stats.Subtitle");
    public static string Stats_ChartSize => Translate("Stats.ChartSize");
    public static string Stats_ChartFiles => Translate("Stats.ChartFiles");
    public static string Stats_Summary => Translate("Stats.Summary");

    // ── Pwd dialog ──
    public static string Pwd_Title => Translate("Pwd.Title");
    /// <summary>
    /// The Pwd prefix is used verbatim, so a pack must spell the key as Pwd.Header.
    /// </summary>
    public static string Pwd_Header => Translate("Pwd.Header");
    public static string Pwd_Hint => Translate("Pwd.Hint");

    // ── Smart health window ──
    public static string Smart_Title => Translate("Smart.Title");
    /// <summary>
    /// SMART column keys use a Col prefix inside Smart, such as Smart.ColTemp. They mirror the
    /// Part.Col keys in form but are distinct entries.
    /// </summary>
    public static string Smart_ReadSmart => Translate("Smart.ReadSmart");
    public static string Smart_ExportCsv => Translate("Smart.ExportCsv");
    public static string Smart_ColDisk => Translate("Smart.ColDisk");
    public static string Smart_ColDrives => Translate("Smart.ColDrives");
    public static string Smart_ColDram => Translate("Smart.ColDram");
    public static string Smart_ColStatus => Translate("Smart.ColStatus");
    public static string Smart_ColTemp => Translate("Smart.ColTemp");
    public static string Smart_ColHealth => Translate("Smart.ColHealth");
    public static string Smart_ColPowerOn => Translate("Smart.ColPowerOn");
    public static string Smart_ColPowerCycles => Translate("Smart.ColPowerCycles");
    public static string Smart_ColWritten => Translate("Smart.ColWritten");
    public static string Smart_ColRead => Translate("Smart.ColRead");
    public static string Smart_ColRealloc => Translate("Smart.ColRealloc");
    public static string Smart_ColPending => Translate("Smart.ColPending");
    public static string Smart_NoData => Translate("Smart.NoData");
    public static string Smart_NvmeTitle => Translate("Smart.NvmeTitle");
    public static string Smart_TempHistory => Translate("Smart.TempHistory");
    public static string Smart_NoHistory => Translate("Smart.NoHistory");

    // ── Disk health (leak + retire) ──
    public static string DiskHealth_Title => Translate("DiskHealth.Title");

    // ── Bench window ──
    public static string Bench_Title => Translate("Bench.Title");
    /// <summary>
    /// Bench.NoHistory and Smart.NoHistory are separate entries. When a key is in neither the
    /// active pack nor English, the view shows the literal key string, for example Bench.NoHistory.
    /// </summary>
    public static string Bench_Folder => Translate("Bench.Folder");
    public static string Bench_Browse => Translate("Bench.Browse");
    public static string Bench_FileSizeMb => Translate("Bench.FileSizeMb");
    public static string Bench_Run => Translate("Bench.Run");
    public static string Bench_SeqRead => Translate("Bench.SeqRead");
    public static string Bench_SeqWrite => Translate("Bench.SeqWrite");
    public static string Bench_Rand4KRead => Translate("Bench.Rand4KRead");
    public static string Bench_Rand4KWrite => Translate("Bench.Rand4KWrite");
    public static string Bench_Latency => Translate("Bench.Latency");
    public static string Bench_History => Translate("Bench.History");
    public static string Bench_ExportCsv => Translate("Bench.ExportCsv");
    public static string Bench_NoHistory => Translate("Bench.NoHistory");
}

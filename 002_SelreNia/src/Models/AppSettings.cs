/*
 * Keeps the program's preferences as one flat object: Load reads it once, the properties change
 * it, and Save writes it back whole. Both directions use System.Text.Json with the type metadata
 * in AppJsonContext. A value missing from the file keeps its initializer, so an older file without
 * Port still gives 5005.
 */
using System;
using System.IO;
using System.Text.Json;
using SelreNia.Services;

namespace SelreNia.Models;

/// <summary>
/// The program's saved settings, kept as selrenia_settings.json beside the program.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Worked out on each access, so the path follows whatever AppPaths.BaseDir returns at that
    /// moment.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.BaseDir, "selrenia_settings.json");

    /// <summary>
    /// Null when never set or absent from the file.
    /// </summary>
    public string? XmlFilePath { get; set; }
    public string? SlideShowListPath { get; set; }
    public string? ControlKey { get; set; }
    public string? AdapterIp { get; set; }
    public DataSourceConfig? DataSource { get; set; }
    public BasicScoreboardSettings? BasicScoreboard { get; set; }

    public int BackgroundIndex { get; set; } = 3;
    public int MonitorIndex { get; set; }
    public int KeyMonitorIndex { get; set; }
    public int Port { get; set; } = 5005;
    public int ExternalKeyOffset { get; set; }
    public int BlackMagicDeviceIndex { get; set; }
    public int BlackMagicModeIndex { get; set; }
    public int BlackMagicAlphaMode { get; set; } = 1;
    public int BlackMagicKeyOffset { get; set; }
    public int Combined4KMonitorIndex { get; set; }
    public int Combined4KFillQuad { get; set; }
    public int Combined4KKeyQuad { get; set; }
    public int Combined4KOffset { get; set; }
    public int SlideshowFadeInMs { get; set; }
    public int SlideshowFadeOutMs { get; set; }

    public bool ExternalScreenOn { get; set; }
    public bool ExternalKeyOn { get; set; }
    public bool ExternalFillStraight { get; set; }
    public bool WebPanelOn { get; set; }
    public bool BlackMagicOn { get; set; }
    public bool Combined4KOn { get; set; }
    public bool Combined4KStraight { get; set; }
    public bool TitleVisible { get; set; }
    public bool PreviewShowOnAir { get; set; }
    public bool TemplateSectionExpanded { get; set; }
    public bool SlideShowLoop { get; set; }
    public bool ControlEnabled { get; set; }
    public bool RemoteTemplatesEnabled { get; set; }
    public bool RemoteTemplatesShowClockValues { get; set; }
    public bool AnimAutoSaveOnModuleChange { get; set; } = true;
    public bool AnimPreviewExpanded { get; set; }
    public bool MultiPlayerPreviewVisible { get; set; } = true;
    public bool MultiPlayerGridView { get; set; }
    public bool MultiPlayerGridCompact { get; set; }
    public bool ActivationPromptShown { get; set; }
    public double AnimDialogWidth { get; set; }

    /// <summary>Never throws: a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        // The try covers the existence check, the read and the parse, so an I/O error or malformed
        // JSON falls through to the defaults. A file holding only the JSON literal null
        // deserializes to null, hence the extra fallback.
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize(File.ReadAllText(FilePath), AppJsonContext.Default.AppSettings) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        // Overwrites the whole file with every property. Unlike Load it catches nothing, so a
        // write failure reaches the caller.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, AppJsonContext.Default.AppSettings));
    }
}

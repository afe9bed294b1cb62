/*
 * Plain property bags for undo snapshots of the editor's template: an UndoState holds a list of
 * UndoGroup, and each group holds its flags, optional animations and a list of UndoModule with one
 * module's layout, text, brush, table, chart and animation settings. The types have no methods, so
 * code that takes or restores a snapshot must assign and read every property itself. Any property
 * left unassigned keeps the default written here, such as TableFontSize 24 or ChartRefreshSeconds
 * 2.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SelreNia.Models;

namespace SelreNia.Views;

/// <summary>
/// Flat copy of a single module's settings. Most strings start as "", but Text, ImagePath,
/// FilePath, TableSourceLocation and ChartSourceLocation have no initializer, so they start null
/// and restoring code has to allow for that.
/// </summary>
public class UndoModule
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public bool IsVisible { get; set; }
    public bool IsLocked { get; set; }
    public string Text { get; set; }
    public string FontFamily { get; set; } = "";
    public int FontSize { get; set; }
    public string FontWeight { get; set; } = "";
    public string FontStyle { get; set; } = "";
    public string TextAlign { get; set; } = "";
    public string VerticalAlign { get; set; } = "";
    public string TextWordWrapping { get; set; } = "";
    public string AutoSize { get; set; } = "";
    /// <summary>
    /// Brush properties start as new BrushData objects, so a fresh snapshot has non-null brushes
    /// until something assigns over them.
    /// </summary>
    public BrushData Fill { get; set; } = new();
    public BrushData Stroke { get; set; } = new();
    public string ImagePath { get; set; }
    public string ImageAlign { get; set; } = "";
    public double TextBoxPaddingTop { get; set; }
    public double TextBoxPaddingRight { get; set; }
    public double TextBoxPaddingBottom { get; set; }
    public double TextBoxPaddingLeft { get; set; }
    public string TextBoxAutoSize { get; set; } = "";
    public string TextBoxAnchor { get; set; } = "";
    public double TextBoxCornerRadius { get; set; }
    public double TextBoxStrokeThickness { get; set; }
    public BrushData TextBoxBackground { get; set; } = new();
    public BrushData TextBoxStroke { get; set; } = new();
    public double CornerRadius { get; set; }
    /// <summary>
    /// The four per-corner radii sit beside the single CornerRadius, so a snapshot keeps both
    /// forms.
    /// </summary>
    public double CornerRadiusTopLeft { get; set; }
    public double CornerRadiusTopRight { get; set; }
    public double CornerRadiusBottomLeft { get; set; }
    public double CornerRadiusBottomRight { get; set; }
    public double SkewX { get; set; }
    public double SkewY { get; set; }
    public double Rotation { get; set; }
    public double ShadowBlurRadius { get; set; }
    public double ShadowOffsetX { get; set; }
    public double ShadowOffsetY { get; set; }
    public string TextTransform { get; set; } = "";
    public string TextSource { get; set; } = "";
    public string ClockType { get; set; } = "";
    public string TargetDateTime { get; set; } = "";
    public string ClockFormat { get; set; } = "";
    public double ScrollSpeed { get; set; }
    public string FilePath { get; set; }
    public double GapSize { get; set; }
    /// <summary>
    /// The countdown length is kept as three separate integers rather than one duration value.
    /// </summary>
    public int CountdownHours { get; set; }
    public int CountdownMinutes { get; set; }
    public int CountdownSeconds { get; set; }
    public bool ShowHours { get; set; }
    public bool ZeroPadHours { get; set; }
    public bool AutoStart { get; set; }
    public bool KeepRunningOffAir { get; set; }
    public string TableSourceLocation { get; set; }
    public string TableSourceKind { get; set; } = "Xlsx";
    /// <summary>
    /// Table size starts at 0 rows and 0 columns until a value is assigned.
    /// </summary>
    public int TableRows { get; set; } = 0;
    public int TableColumns { get; set; } = 0;
    /// <summary>
    /// Every list property starts as an empty list, not null, so code reading a fresh snapshot can
    /// enumerate it without a null check.
    /// </summary>
    public System.Collections.Generic.List<double> TableColumnWidths { get; set; } = new();
    public double TableColumnSpacing { get; set; }
    public double TableRowSpacing { get; set; }
    public string TableGridColor { get; set; } = "";
    public string TableBackgroundColor { get; set; } = "";
    public int TableFontSize { get; set; } = 24;
    public System.Collections.Generic.List<string> TableRowColors { get; set; } = new();
    public System.Collections.Generic.List<string> TableColumnColors { get; set; } = new();
    public bool TableHeaderRow { get; set; } = true;
    public bool TableReloadRows { get; set; } = true;
    /// <summary>
    /// The table refresh default is 60, while ChartRefreshSeconds below defaults to 2. A snapshot
    /// that never assigns these gets different defaults for the two kinds.
    /// </summary>
    public double TableRefreshSeconds { get; set; } = 60;
    public bool TableRefreshOnlyOnChange { get; set; } = true;
    public bool TableAutoOrder { get; set; } = false;
    public bool TableAutoRefresh { get; set; } = false;
    public bool TableRefreshPaused { get; set; } = false;
    public double TableAutoAnimDuration { get; set; } = 0;
    public double TableAutoAnimDelay { get; set; } = 0;
    public string TableAutoAnimTarget { get; set; } = "";
    public string TableAutoAnimType { get; set; } = "";
    public string ChartSourceLocation { get; set; }
    public string ChartSourceKind { get; set; } = "Xlsx";
    public bool ChartHeaderRow { get; set; } = true;
    public double ChartRefreshSeconds { get; set; } = 2;
    public bool ChartRefreshOnlyOnChange { get; set; } = true;
    public bool ChartAutoRefresh { get; set; } = false;
    public bool ChartRefreshPaused { get; set; } = false;
    public System.Collections.Generic.List<string> ChartSeriesNames { get; set; } = new();
    public System.Collections.Generic.List<string> ChartSeriesColors { get; set; } = new();
    public System.Collections.Generic.List<string> ChartSeriesData { get; set; } = new();
    /// <summary>
    /// The chart background default is a hex color string, unlike the table color strings above,
    /// which default to "".
    /// </summary>
    public string ChartBackgroundColor { get; set; } = "#FFFFFFFF";
    public double ChartLegendFontSize { get; set; } = 18;
    public string ChartDataAnimType { get; set; } = "None";
    public double ChartDataAnimDuration { get; set; } = 500;
    /// <summary>
    /// Module animations always start as new objects, whereas UndoGroup's animations are nullable
    /// and start null.
    /// </summary>
    public ModuleAnimation AnimationIn { get; set; } = new();
    public ModuleAnimation AnimationOut { get; set; } = new();
}

/// <summary>Undo snapshot of one group: its flags, animations and modules.</summary>
public class UndoGroup
{
    public string Name { get; set; } = "";
    public bool IsVisible { get; set; }
    public bool IsExpanded { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>
    /// Null here means the group had no animation set when the snapshot was taken, so restoring
    /// code must check before use.
    /// </summary>
    public ModuleAnimation? AnimationIn { get; set; }
    public ModuleAnimation? AnimationOut { get; set; }
    /// <summary>
    /// Modules are stored in list order, so that order is all a restore has to go by.
    /// </summary>
    public List<UndoModule> Modules { get; set; } = new();
}

/// <summary>Undo snapshot of the whole template: its groups and the group name counter.</summary>
public class UndoState
{
    public List<UndoGroup> Groups { get; set; } = new();
    /// <summary>
    /// The counter is kept beside the groups so it can be restored together with them.
    /// </summary>
    public int GroupCounter { get; set; }
}

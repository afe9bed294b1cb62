/*
 * Plain data types that describe a layout of canvas modules and the groups that hold them.
 * BrushData describes a fill or stroke entirely as text: a kind, a colour string, optional
 * gradient points and a list of GradientStopData stops. ModuleItem is one flat record shared by
 * every module kind. Its ModuleType decides which of its property clusters matter, and it mixes
 * editable settings with live Avalonia objects. GroupItem owns an observable list of modules, and
 * each ModuleItem may point back to a group through ParentGroup; nothing here keeps those two
 * links consistent, so code that moves modules must update both.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelreNia.Models;

namespace SelreNia.Views
{
	/// <summary>
	/// Colours are stored as strings rather than Avalonia brushes, so anything that paints with
	/// this object must convert them first.
	/// </summary>
	public class BrushData
	{
		public string Type { get; set; } = "Solid";
		public string Color { get; set; } = "#FFFFFFFF";
		/// <summary>
		/// StartPoint, EndPoint and Stops are nullable, so a solid brush can leave them null;
		/// readers must check them before using gradient data.
		/// </summary>
		public string? StartPoint { get; set; }
		public string? EndPoint { get; set; }
		public List<GradientStopData>? Stops { get; set; }
		public double StrokeThickness { get; set; }
	}

	public class GradientStopData
	{
		public double Position { get; set; }
		public string Color { get; set; } = "#FFFFFFFF";
	}

	public class ModuleItem
	{
		public string Name { get; set; } = "";
		public bool IsVisible { get; set; } = true;
		public ModuleType Type { get; set; }
		public Rect Bounds { get; set; }
		public bool IsSelected { get; set; }
		public bool IsLocked { get; set; } = false;
		public GroupItem? ParentGroup { get; set; }
		/// <summary>
		/// CanvasElement, SelectionBorder, ResizeHandles and ImageBitmap hold live UI objects
		/// rather than settings, and they start null, so a freshly built item has no visual
		/// attached yet.
		/// </summary>
		public Control? CanvasElement { get; set; }
		public Rectangle? SelectionBorder { get; set; }
		public List<Border>? ResizeHandles { get; set; }
		public string? Text { get; set; }
		public double TextBoxCornerRadius { get; set; }
		public double TextBoxStrokeThickness { get; set; }
		public string? ImagePath { get; set; }
		public Bitmap? ImageBitmap { get; set; }
		public double CornerRadius { get; set; } = 0;
		public double CornerRadiusTopLeft { get; set; } = 0;
		public double CornerRadiusTopRight { get; set; } = 0;
		public double CornerRadiusBottomLeft { get; set; } = 0;
		public double CornerRadiusBottomRight { get; set; } = 0;
		/// <summary>
		/// Each ModuleItem gets its own new BrushData for Fill and Stroke, so editing one item's
		/// brush does not change another's unless a caller assigns a shared instance.
		/// </summary>
		public BrushData Fill { get; set; } = new BrushData { Color = "#FFFFFFFF" };
		public BrushData Stroke { get; set; } = new BrushData { Color = "#FFFFFFFF" };
		public double SkewX { get; set; }
		public double SkewY { get; set; }
		public double Rotation { get; set; } = 0;
		public double ShadowBlurRadius { get; set; } = 0;
		public double ShadowOffsetX { get; set; } = 0;
		public double ShadowOffsetY { get; set; } = 0;
		public int FontSize { get; set; } = 48;
		public string FontFamily { get; set; } = "Arial";
		public string FontWeight { get; set; } = "Normal";
		public string FontStyle { get; set; } = "Normal";
		public string TextAlign { get; set; } = "Center";
		public string VerticalAlign { get; set; } = "Center";
		public string TextWordWrapping { get; set; } = "Wrap";
		public string AutoSize { get; set; } = "None";
		public string TextTransform { get; set; } = "None";
		public string TextBoxAutoSize { get; set; } = "None";
		public string TextBoxAnchor { get; set; } = "Left";
		/// <summary>
		/// Default padding is 10 above and below and 30 on the left and right, so text starts 30
		/// units in from the box's left edge.
		/// </summary>
		public double TextBoxPaddingTop { get; set; } = 10;
		public double TextBoxPaddingRight { get; set; } = 30;
		public double TextBoxPaddingBottom { get; set; } = 10;
		public double TextBoxPaddingLeft { get; set; } = 30;
		public BrushData TextBoxBackground { get; set; } = new BrushData { Color = "#00000000" };
		public BrushData TextBoxStroke { get; set; } = new BrushData { Color = "#00000000" };
		public string ImageAlign { get; set; } = "Fit";
		public double ScrollSpeed { get; set; } = 100;
		public string TextSource { get; set; } = "Inline";
		public string? FilePath { get; set; }
		public double GapSize { get; set; } = 50;
		public string ClockType { get; set; } = "Clock";
		/// <summary>
		/// Together with the hours and seconds fields, these defaults of 0 hours, 1 minute and 0
		/// seconds give a one-minute countdown.
		/// </summary>
		public int CountdownMinutes { get; set; } = 1;
		public int CountdownHours { get; set; } = 0;
		public int CountdownSeconds { get; set; } = 0;
		public bool AutoStart { get; set; } = false;
		public string TargetDateTime { get; set; } = "";
		public string ClockFormat { get; set; } = "24h";
		public bool ShowHours { get; set; } = true;
		public bool ZeroPadHours { get; set; } = true;
		public string ClockRunState { get; set; } = "Stopped";
		public bool KeepRunningOffAir { get; set; } = false;
		public string TableSourceKind { get; set; } = "Xlsx";
		public string? TableSourceLocation { get; set; }
		public int TableRows { get; set; } = 0;
		public int TableColumns { get; set; } = 0;
		/// <summary>
		/// The table and chart lists are nullable but start empty, and their setters accept null,
		/// so code reading them must handle both null and an empty list.
		/// </summary>
		public List<double>? TableColumnWidths { get; set; } = new List<double>();
		public double TableColumnSpacing { get; set; } = 10;
		public double TableRowSpacing { get; set; } = 4;
		public string TableGridColor { get; set; } = "#FFFFFFFF";
		public string TableBackgroundColor { get; set; } = "#FF0048D8";
		public int TableFontSize { get; set; } = 24;
		public List<string>? TableRowColors { get; set; } = new List<string>();
		public List<string>? TableColumnColors { get; set; } = new List<string>();
		public bool TableHeaderRow { get; set; } = true;
		public bool TableAutoOrder { get; set; } = true;
		public bool TableReloadRows { get; set; } = true;
		public bool TableAutoRefresh { get; set; } = true;
		/// <summary>
		/// Tables default to refreshing every 60 seconds, while charts below default to every 2
		/// seconds.
		/// </summary>
		public double TableRefreshSeconds { get; set; } = 60.0;
		public bool TableRefreshOnlyOnChange { get; set; } = true;
		public bool TableRefreshPaused { get; set; } = false;
		public string TableAutoAnimTarget { get; set; } = "None";
		public string TableAutoAnimType { get; set; } = "None";
		public double TableAutoAnimDuration { get; set; } = 400;
		public double TableAutoAnimDelay { get; set; } = 30;
		public string ChartSourceKind { get; set; } = "Xlsx";
		public string? ChartSourceLocation { get; set; }
		public bool ChartHeaderRow { get; set; } = true;
		public bool ChartAutoRefresh { get; set; } = true;
		public double ChartRefreshSeconds { get; set; } = 2.0;
		public bool ChartRefreshOnlyOnChange { get; set; } = true;
		public bool ChartRefreshPaused { get; set; } = false;
		public List<string>? ChartSeriesNames { get; set; } = new List<string>();
		public List<string>? ChartSeriesColors { get; set; } = new List<string>();
		public List<string>? ChartSeriesData { get; set; } = new List<string>();
		public string ChartBackgroundColor { get; set; } = "#FFFFFFFF";
		public double ChartLegendFontSize { get; set; } = 18;
		public string ChartDataAnimType { get; set; } = "None";
		public double ChartDataAnimDuration { get; set; } = 500;
		/// <summary>
		/// Each item gets its own ModuleAnimation for entry and exit, so the nullable type only
		/// matters if a caller sets one to null.
		/// </summary>
		public ModuleAnimation? AnimationIn { get; set; } = new ModuleAnimation();
		public ModuleAnimation? AnimationOut { get; set; } = new ModuleAnimation();
	}

	public class GroupItem
	{
		public string Name { get; set; } = "";
		public bool IsVisible { get; set; } = true;
		public bool IsLocked { get; set; } = false;
		public bool IsExpanded { get; set; } = true;
		/// <summary>
		/// Modules has no setter and this field is assigned only once, so the same
		/// ObservableCollection lasts for the group's whole life and subscribers to its change
		/// events keep receiving them.
		/// </summary>
		private ObservableCollection<ModuleItem> _modules = new ObservableCollection<ModuleItem>();
		public ObservableCollection<ModuleItem> Modules => _modules;
		public ModuleAnimation? AnimationIn { get; set; } = new ModuleAnimation();
		public ModuleAnimation? AnimationOut { get; set; } = new ModuleAnimation();
	}
}

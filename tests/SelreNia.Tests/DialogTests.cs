/*
 * Headless Avalonia tests that drive the settings dialogs the way a user does: buttons get a
 * raised Click event, values are set straight on the controls, and the results are read from the
 * model objects or the callbacks the dialogs report to. Tests that open MainWindow first write a
 * settings file naming a temporary template and a loopback port; KeptSettings restores the real
 * file afterwards, which is why the collection runs without parallelism. Asynchronous work is
 * awaited by polling with Until, and child dialogs are taken from their owner's OwnedWindows.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Views;

namespace SelreNia.Tests;

/// <summary>The main window and the animation dialog write the settings file, so these tests run alone.</summary>
[CollectionDefinition(nameof(DialogTests), DisableParallelization = true)]
public class DialogTestsAlone;

[Collection(nameof(DialogTests))]
public class DialogTests
{
    /// <summary>Shown, with its opening layout work done, as a user finds it.</summary>
    static void Open(Window w) { w.Show(); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); }
    /// <summary>
    /// Raising ClickEvent runs the Click handlers directly, with no pointer input and no hit
    /// testing.
    /// </summary>
    static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Sets IsChecked and raises Click as well, so handlers attached to either one run.
    /// </summary>
    static void Check(RadioButton r) { r.IsChecked = true; Click(r); }
    /// <summary>
    /// Last picks the most recently opened owned window of that type.
    /// </summary>
    static T Owned<T>(Window w) where T : Window => w.OwnedWindows.OfType<T>().Last();
    /// <summary>
    /// Finds a button by its string content; First throws if no such button exists.
    /// </summary>
    static Button Labelled(Window w, string text) => w.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

    /// <summary>
    /// Polls up to 200 times at 15 ms, about 3 seconds, then asserts the condition, so a timeout
    /// fails the test.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(15);
        Assert.True(done());
    }

    /// <summary>Puts the settings file back as it was.</summary>
    sealed class KeptSettings : IDisposable
    {
        /// <summary>
        /// The settings file MainWindow reads at start, under AppPaths.BaseDir.
        /// </summary>
        readonly string _path = Path.Combine(AppPaths.BaseDir, "selrenia_settings.json");
        readonly byte[]? _kept;
        public KeptSettings() => _kept = File.Exists(_path) ? File.ReadAllBytes(_path) : null;
        /// <summary>
        /// If no file existed before the test, the one the test wrote is deleted.
        /// </summary>
        public void Dispose() { if (_kept is null) File.Delete(_path); else File.WriteAllBytes(_path, _kept); }
    }

    /// <summary>The main window as the program starts it, with a template of these elements remembered in the settings.</summary>
    static async Task<(MainWindow, TemplateInstance)> OpenMain(string path, string elements)
    {
        // One group G with the given elements, on a 1280x720 canvas.
        File.WriteAllText(path, "{\"canvas\":{\"width\":1280,\"height\":720},\"groups\":[{\"name\":\"G\",\"elements\":[" + elements + "]}]}");
        // Port 0 lets the OS choose a free loopback port; the listener is stopped at once, so only
        // the number goes into the settings.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        new AppSettings { XmlFilePath = path, AdapterIp = "127.0.0.1", Port = ((IPEndPoint)port.LocalEndpoint).Port }.Save();
        port.Stop();
        var main = new MainWindow();
        main.Show();
        // The template file name appearing in TxtXmlFile shows the window has loaded the template
        // from the settings.
        await Until(() => main.TxtXmlFile.Text == Path.GetFileNameWithoutExtension(path));
        // _main is not public, so the TemplateInstance the window edits is read by reflection.
        var field = typeof(MainWindow).GetField("_main", BindingFlags.NonPublic | BindingFlags.Instance)!;
        return (main, (TemplateInstance)field.GetValue(main)!);
    }

    /// <summary>
    /// Element A, the Stopwatch, is edited live, saved, then restored by Cancel; B only fills the
    /// template so that A is the second element.
    /// </summary>
    [AvaloniaFact]
    public async Task Clock_FromMainWindow_TypesFormatRunningSaveAndCancel()
    {
        using var kept = new KeptSettings();
        using var d = new TempDir();
        var path = d.File("show.selreniatemplate");
        var (main, t) = await OpenMain(path, "{\"type\":\"clock\",\"name\":\"B\"},{\"type\":\"clock\",\"name\":\"A\",\"ClockType\":\"Stopwatch\"}");
        try
        {
            Click(Labelled(main, "Clock settings"));
            var w = Owned<ClockTimerSettingsWindow>(main);
            var a = t.Elements.OfType<ClockElement>().Single(c => c.Name == "A");
            Check(w.RbCountdownValue);
            w.NumericUpDownPerc.Value = 2;
            w.ToggleZeroPadHours.IsChecked = false;
            w.ToggleKeepRunning.IsChecked = true;
            Check(w.RbFmt12);
            // The choices land on element A at once, before anything is saved.
            Assert.Equal(("CountdownValue", "12h", true), (a.ClockType, a.ClockFormat, a.KeepRunningOffAir));
            // A countdown of 2 formats as 0:02:00; the hour has no leading zero because
            // ZeroPadHours is off.
            Assert.Equal("0:02:00", ClockTextFormatter.FormatClockElementLive(a));
            Click(w.BtnStart);
            Assert.Equal("Running", a.ClockRunState);
            Click(w.BtnPause);
            Assert.Equal("Paused", a.ClockRunState);
            Click(w.BtnStop);
            Assert.Equal("Stopped", a.ClockRunState);

            // A switch to a target countdown sets the target an hour ahead; Clock forces auto start on, keep running off.
            Check(w.RbCountdownTarget);
            Assert.True(Math.Abs((DateTime.Parse(a.TargetDateTime) - DateTime.Now.AddHours(1)).TotalSeconds) < 5);
            Check(w.RbClock);
            Assert.Equal((true, false, false), (a.AutoStart, a.KeepRunningOffAir, w.ToggleAutoStart.IsEnabled));

            Click(w.BtnSaveToTemplate);
            // Index 1 is A, the second element in the template JSON; the saved file keeps the
            // edited type and format.
            var saved = JsonNode.Parse(File.ReadAllText(path))!["groups"]![0]!["elements"]![1]!;
            Assert.Equal(("A", "Clock", "12h"), ((string?)saved["name"], (string?)saved["ClockType"], (string?)saved["ClockFormat"]));
            Click(w.BtnCancel);
            Assert.False(w.IsVisible);
            // Cancel puts A's type, format and zero padding back even after saving to the
            // template.
            Assert.Equal(("Stopwatch", "24h", true), (a.ClockType, a.ClockFormat, a.ZeroPadHours));
        }
        finally { main.Close(); }
    }

    /// <summary>
    /// The kind indices used here are 0 for xlsx, 1 for CSV, 2 for a sheet link and 3 for a folder.
    /// </summary>
    [AvaloniaFact]
    public async Task DataSource_FromMainWindow_EachKind_LoaderErrorKeepsTheWindowOpen()
    {
        using var kept = new KeptSettings();
        using var d = new TempDir();
        var csv = d.File("names.csv");
        File.WriteAllText(csv, "Name\nAnn\n");
        var folder = Directory.CreateDirectory(d.File("drop")).FullName;
        File.WriteAllText(Path.Combine(folder, "x.csv"), "Name\nBo\n");
        var (main, t) = await OpenMain(d.File("show.selreniatemplate"), "{\"type\":\"textblock\",\"name\":\"Name\"}");
        try
        {
            Click(main.BtnDataSource);
            var w = Owned<DataSourceWindow>(main);
            async Task Ok(int kind, string location)
            {
                w.CmbKind.SelectedIndex = kind;
                w.TxtLocation.Text = location;
                Click(w.BtnOk);
                // Waits until the load either shows an error or closes the window.
                await Until(() => w.TxtError.IsVisible || !w.IsVisible);
            }
            string Text() => t.Elements.OfType<TextBlockElement>().Single().Text;

            // An .xlsx that is no workbook, then a sheet link nobody answers: the loader's error, window open.
            await Ok(0, csv);
            Assert.StartsWith("Data source error: ", w.TxtError.Text);
            // Nothing is expected to listen on loopback port 9, so the request fails.
            await Ok(2, "http://127.0.0.1:9/sheet?output=csv");
            Assert.StartsWith("Data source error: ", w.TxtError.Text);
            Assert.True(w.IsVisible && w.BtnOk.IsEnabled);
            // The folder source picks x.csv; the window closes and the Name text becomes "Bo".
            await Ok(3, folder);
            Assert.Equal((false, "Bo"), (w.IsVisible, Text()));

            Click(main.BtnDataSource);
            w = Owned<DataSourceWindow>(main);
            await Ok(1, csv);
            // TxtExcelFile shows the source's file name without its extension.
            await Until(() => main.TxtExcelFile.Text == "names");
            Assert.Equal(("names", "Csv", "Ann"), (main.TxtExcelFile.Text, t.DataSource!.Kind, Text()));
        }
        finally { main.Close(); }
    }

    [AvaloniaFact]
    public void Animation_ButtonsEditCopies_ApplyOkCancel_StaggerLicensedOnly()
    {
        using var kept = new KeptSettings();
        var animIn = new ModuleAnimation { Type = "Fade", Duration = 300 };
        var applied = new List<(ModuleAnimation In, ModuleAnimation Out)>();
        int staggered = 0;
        // IsMultiSelect returning true makes the dialog act as if several modules were selected.
        var dlg = new AnimationSettingsDialog { OnApply = (i, o) => applied.Add((i, o)), OnApplyDelayDifference = (_, _, _, _) => staggered++, IsMultiSelect = () => true };
        dlg.LoadValues(animIn, new ModuleAnimation(), false);
        Open(dlg);
        Click(dlg.BtnTypeInSlide); Click(dlg.BtnDirInRight); Click(dlg.BtnEaseInOut); Click(dlg.BtnClipModuleIn);
        dlg.NudDurationIn.Value = 800;
        dlg.NudDelayIn.Value = 100;
        Click(dlg.BtnTypeOutWipe); Click(dlg.BtnDirOutTop);
        dlg.NudDelayOut.Value = 50;
        // With Wipe as the out type, this out easing button is disabled.
        Assert.False(dlg.BtnEaseOutIn.IsEnabled);
        Click(dlg.BtnApply);
        var (i, o) = Assert.Single(applied);
        Assert.Equal(("Slide", "Right", "Out", true, 800.0, 100.0), (i.Type, i.Direction, i.Easing, i.ClipToModule, i.Duration, i.Delay));
        // animIn.Type is still Fade, so Apply reports edited copies and leaves the loaded object
        // as it was.
        Assert.Equal(("Wipe", "Top", 50.0, "Fade"), (o.Type, o.Direction, o.Delay, animIn.Type));

        // Several modules unlicensed: the order can be picked, the delay difference stays off.
        Assert.Equal((true, false), (dlg.BtnOrderIncIn.IsEnabled, dlg.NudDelayDiffIn.IsEnabled));
        Click(dlg.BtnOrderIncIn);
        // Increasing order leaves DirInDec false.
        Assert.False(dlg.DirInDec);
        Click(dlg.BtnTypeInZoom);
        Click(dlg.BtnCancel);
        // The Zoom choice made after Apply is dropped by Cancel: no second apply call.
        Assert.Equal((false, 1), (dlg.IsVisible, applied.Count));

        // A fresh dialog without a delay-difference callback; OK applies once more, and staggered
        // stays 0 throughout.
        dlg = new AnimationSettingsDialog { OnApply = (i, o) => applied.Add((i, o)) };
        dlg.LoadValues(i, o, false);
        Open(dlg);
        Click(dlg.BtnOk);
        Assert.Equal((false, 2, 0), (dlg.IsVisible, applied.Count, staggered));
    }

    [AvaloniaFact]
    public void Animation_TargetRulesDisableWhatCannotApply()
    {
        var dlg = new AnimationSettingsDialog { AnimTargetHasTransform = () => true, AnimTargetHasShadow = () => true };
        dlg.LoadValues(new ModuleAnimation { Type = "Wipe", ClipToModule = true }, new ModuleAnimation(), false);
        // A transformed target allows None, Fade and Wipe; a shadow takes the module clip away.
        Assert.Equal([true, true, false, false, false, true],
            new[] { dlg.BtnTypeInNone, dlg.BtnTypeInFade, dlg.BtnTypeInSlide, dlg.BtnTypeInZoom, dlg.BtnTypeInRotate, dlg.BtnTypeInWipe }.Select(b => b.IsEnabled));
        // The shadow disables the module clip and clears it; Wipe keeps its direction buttons.
        Assert.Equal((false, false, true), (dlg.BtnClipModuleIn.IsEnabled, dlg.WorkIn.ClipToModule, dlg.BtnDirInLeft.IsEnabled));
        Click(dlg.BtnTypeInFade);
        // Fade has no direction, so the direction buttons turn off.
        Assert.False(dlg.BtnDirInLeft.IsEnabled);
        // A group always animates on the full canvas.
        dlg.LoadValues(new ModuleAnimation { Type = "Slide", ClipToModule = true }, new ModuleAnimation(), true);
        // The last argument loads the values for a group, which turns the module clip off and
        // disables its button.
        Assert.Equal((false, false), (dlg.WorkIn.ClipToModule, dlg.BtnClipModuleIn.IsEnabled));
    }

    [AvaloniaFact]
    public async Task Animation_PreviewPlaysTheTargetsThenClears()
    {
        var box = new RectangleElement { Width = 100, Height = 50, AnimationIn = new ModuleAnimation { Type = "Fade", Duration = 100 } };
        var dlg = new AnimationSettingsDialog();
        Open(dlg);
        // With no GetPreview set, nothing is drawn; the canvas stays empty on black.
        Click(dlg.BtnPreviewIn);
        Assert.Equal((0, Brushes.Black), (dlg.PreviewCanvas.Children.Count, dlg.PreviewCanvas.Background));
        dlg.GetPreview = () => ([box], 1280, 720);
        Click(dlg.BtnPreviewIn);
        Assert.NotEmpty(dlg.PreviewCanvas.Children);
        // The canvas clears itself once the 100 ms fade has played.
        await Until(() => dlg.PreviewCanvas.Children.Count == 0);
        Click(dlg.BtnPreviewInOut);
        Click(dlg.BtnPreviewStop);
        // Stop clears the canvas at once, without waiting for the in and out to finish.
        Assert.Empty(dlg.PreviewCanvas.Children);
    }

    [AvaloniaFact]
    public async Task Chart_PickCsv_HeaderColourPickAndCancelLegendAnimRefresh_CancelRestores()
    {
        using var d = new TempDir();
        File.WriteAllText(d.File("empty.csv"), "");
        File.WriteAllText(d.File("c.csv"), "Name,Score\nA,3\nB,5\nC,\"1,5\"\n");
        // The module starts with one series, 1 and 2, which Cancel must bring back.
        var m = new ModuleItem { Type = ModuleType.Chart, ChartSourceKind = "Csv", ChartSeriesData = ["1;2"], ChartAutoRefresh = false };
        ChartSettingsData? live = null;
        var w = new ChartSettingsWindow();
        w.Initialize(m, x => live = x, () => { });
        w.Show();

        Click(w.BtnBrowse);
        var ds = Owned<DataSourceWindow>(w);
        ds.CmbKind.SelectedIndex = 1;
        ds.TxtLocation.Text = d.File("empty.csv");
        Click(ds.BtnOk);
        // An empty CSV shows this message and the data source dialog stays open for another try.
        await Until(() => ds.TxtError.Text == "The selected data source contains no data.");
        ds.TxtLocation.Text = d.File("c.csv");
        Click(ds.BtnOk);
        await Until(() => !ds.IsVisible && live != null);
        Assert.Equal(["Name", "Score"], live!.SeriesNames);
        Assert.Equal([3, 5, 1.5], live.Series[1]); // "1,5" has a decimal comma
        w.CbHeaderRow.IsChecked = false;
        // Without a header row, the header line becomes data, so the second series grows to 4
        // values.
        await Until(() => live.Series[1].Count == 4);

        // The second child of SeriesPanel is the second series' row; its second child is its
        // colour button.
        Click((Button)((Grid)w.SeriesPanel.Children[1]).Children[1]);
        var picker = Owned<ColorPickerDialog>(w);
        picker.Picker.Color = Colors.Lime;
        Click(picker.BtnOk);
        Click(w.BtnBackgroundColor);
        // The cancelled background picker leaves the colour at #FFFFFFFF.
        Click(Owned<ColorPickerDialog>(w).BtnCancel);
        w.NudLegendFontSize.Value = 30;
        w.CmbDataAnim.SelectedIndex = 2;
        w.CbAutoRefresh.IsChecked = true;
        // Choosing a data animation (index 2, Fade) enables its duration field.
        Assert.Equal(("#FF00FF00", "#FFFFFFFF", 30.0, "Fade", true, true),
            (live.SeriesColors[1], live.BackgroundColor, live.LegendFontSize, live.DataAnimType, live.Source.AutoRefresh, w.NudDataAnimDuration.IsEnabled));

        Click(w.BtnCancel);
        Assert.Equal((18.0, "None", false, ""), (live.LegendFontSize, live.DataAnimType, live.Source.AutoRefresh, live.Source.Location));
        // Cancel reports the original settings again, including the first series 1;2 and an empty
        // source location.
        Assert.Equal([1, 2], live.Series[0]);
    }

    [AvaloniaFact]
    public async Task Ticker_InlineFileSpeedGapPaste_CancelRestores()
    {
        var got = new List<(string, string, string, double, double)>();
        var w = new TickerSettingsWindow();
        // Each change is reported with all five values: text, source, file, speed, gap.
        w.Initialize("News", "Inline", "", 10, 50, (t, s, f, sp, g) => got.Add((t, s, f, sp, g)));
        w.Show();
        w.TxtText.Text = "ab";
        w.TxtFilePath.Text = "/tmp/news.txt";
        Check(w.RbFile);
        w.NudSpeed.Value = 200;
        w.NudGap.Value = 80;
        Assert.Equal(("ab", "File", "/tmp/news.txt", 200.0, 80.0), got[^1]);

        // A paste composes the text and goes in once, at the caret.
        await TopLevel.GetTopLevel(w)!.Clipboard!.SetTextAsync("e\u0301");
        w.TxtText.CaretIndex = 1;
        w.TxtText.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.V, KeyModifiers = KeyModifiers.Control });
        await Until(() => w.TxtText.Text != "ab");
        // Pasted at caret 1, the composed é sits between a and b, entered once.
        Assert.Equal("a\u00e9b", w.TxtText.Text);
        Click(w.BtnCancel);
        // Cancel reports the values the window was opened with.
        Assert.Equal(("News", "Inline", "", 10.0, 50.0), got[^1]);
    }

    [AvaloniaFact]
    public void TextBox_SizeAnchorPaddingBackgroundCornersStrokeSwap()
    {
        var got = new List<(string Auto, string Anchor, double Top, BrushData Bg, double Corner, BrushData Stroke, double Thick)>();
        var w = new TextBoxSettingsWindow();
        // Arguments in order: auto size, anchor, four paddings, background, corner radius, stroke
        // and its thickness; the callback reports the same values after each change.
        w.Initialize("None", "Left", 10, 30, 10, 30, new BrushData { Color = "#FF112233" }, 0, new BrushData { Color = "#00000000" }, 0,
            (a, an, t, _, _, _, bg, c, s, th) => got.Add((a, an, t, bg, c, s, th)), () => { });
        w.Show();
        w.CbAutoSize.SelectedIndex = 3;
        w.CbAnchor.SelectedIndex = 2;
        w.NudPaddingTop.Value = 25;
        w.NudCornerRadius.Value = 12;
        w.NudStrokeThickness.Value = 4;
        var (auto, anchor, top, bg, corner, _, thick) = got[^1];
        // Auto-size index 3 reads Both and anchor index 2 reads Right.
        Assert.Equal(("Both", "Right", 25.0, "#FF112233", 12.0, 4.0), (auto, anchor, top, bg.Color, corner, thick));

        Click(w.BtnStrokeColor);
        Click(Labelled(w.OwnedWindows.Last(), "OK"));
        Click(w.BtnSwitch);
        // After the stroke picker's OK and the swap, the background holds the stroke colour
        // #FF000000 and the stroke holds the old background.
        Assert.Equal(("#FF000000", "#FF112233"), (got[^1].Bg.Color, got[^1].Stroke.Color));
        Click(w.BtnBackgroundGradient);
        var g = Owned<GradientEditorWindow>(w);
        Check(g.RbRadial);
        // Radial gradient mode is reported live with two stops.
        Assert.Equal(("RadialGradient", 2), (got[^1].Bg.Type, got[^1].Bg.Stops!.Count));
        Click(g.BtnOk);
        Click(w.BtnBackgroundClear);
        // Clearing the background leaves it solid and fully transparent.
        Assert.Equal(("Solid", "#00000000"), (got[^1].Bg.Type, got[^1].Bg.Color));
    }

    [AvaloniaFact]
    public async Task Table_SourceHeaderOrderReloadSpacingFontWidthsColoursAnim_CancelRollsBack()
    {
        using var d = new TempDir();
        var csv = d.File("t.csv");
        File.WriteAllText(csv, "Name,Score\nBob,3\nAnn,10\n");
        // The stored location is wrapped in quotes and still loads.
        var m = new ModuleItem { Type = ModuleType.Table, TableSourceKind = "Csv", TableSourceLocation = $"\"{csv}\"", TableRows = 2, TableColumns = 2, TableColumnSpacing = 0, TableRowSpacing = 0, TableAutoOrder = false };
        Dictionary<(int, int), string>? applied = null, reloaded = null;
        (string Location, int Rows, List<double> Widths)? ok = null;
        var live = new List<string>();
        TableSettingsWindow OpenTable(ModuleItem item)
        {
            var t = new TableSettingsWindow();
            // The first callback records the cells and the location, rows and widths passed on OK;
            // the second records reloaded cells; most of the rest log each live change to live in
            // order.
            t.Initialize(item, (s, r, _, ws, _, _, _, _, _, _, c) => (applied, ok) = (c, (s.Location, r, ws)), (_, _, _, c) => reloaded = c, (_, _, _, _) => live.Add("select"),
                _ => { }, c => live.Add("bg " + c), (_, _, _) => { }, f => live.Add("font " + f),
                (col, type, _, _) => live.Add($"anim {col} {type}"), (c, r) => live.Add($"spacing {c} {r}"),
                ws => live.Add("widths " + string.Join(";", ws)), _ => { }, (_, _) => { });
            t.Show();
            return t;
        }
        var w = OpenTable(m);
        // With the header row on, the three CSV lines give 2 data rows.
        await Until(() => w.TxtInfo.Text == "Rows: 2   Columns: 2");
        // Unlicensed: no preview window and no row/column selection.
        Assert.False(w.BtnApply.IsEnabled || w.BtnPreview.IsEnabled || w.CmbSelectRow.IsEnabled);

        w.CbHeaderRow.IsChecked = false;
        await Until(() => w.TxtInfo.Text == "Rows: 3   Columns: 2");
        w.CbAutoOrder.IsChecked = true;
        Click(w.BtnApply);
        // With auto order on, rows sort by the first column: Ann, Bob, then the former header Name
        // at row 3.
        Assert.Equal(("Ann", "Name"), (applied![(1, 1)], applied[(3, 1)]));
        // Reload Data after a failed load: the columns and their widths come back.
        File.Move(csv, csv + ".gone");
        Click(w.BtnReload);
        // The moved file makes Reload fail and clear the loaded data.
        await Until(() => w.TxtInfo.Text == "No data loaded.");
        File.Move(csv + ".gone", csv);
        Click(w.BtnReloadData);
        await Until(() => reloaded != null);
        Assert.Equal("Ann", reloaded![(1, 1)]);
        // Moved back, Reload Data restores the 3 rows and 2 columns.
        Assert.Equal("Rows: 3   Columns: 2", w.TxtInfo.Text);

        w.NudColSpacing.Value = 10;
        w.NudFontSize.Value = 30;
        // The first column width set to 70 leaves the second one 30, shown as 70;30 from 50;50.
        w.ColumnsPanel.Children.OfType<Grid>().First().Children.OfType<NumericUpDown>().Single().Value = 70;
        Assert.False(w.BtnGridColor.IsEnabled);
        Click(w.BtnBackgroundColor);
        var picker = Owned<ColorPickerDialog>(w);
        picker.Picker.Color = Colors.Red;
        Click(picker.BtnOk);
        w.CmbAnimTarget.SelectedItem = "Column";
        w.CmbAnimType.SelectedItem = "Fade";
        Click(w.BtnAnimApply);
        // Each change is sent live as it happens, in this order.
        Assert.Equal(["spacing 10 0", "font 30", "widths 70;30", "bg #FFFF0000", "anim True Fade"], live);
        // Reload Data sends the cells only: the spacing, font and widths stay pending.
        reloaded = null;
        Click(w.BtnReloadData);
        await Until(() => reloaded != null);
        Assert.True(w.BtnApply.IsEnabled);
        // Closing without OK takes the live spacing, font size and widths back.
        Click(w.BtnCancel);
        // Cancel sends rollbacks for spacing, font size (24) and widths only; background and
        // animation get none.
        Assert.Equal(["spacing 0 0", "font 24", "widths 50;50"], live.Skip(5));

        // An empty table: a source picked, then the widths' own Apply, then OK still passes the source on.
        ok = null;
        // A table module with no data source yet.
        w = OpenTable(new ModuleItem { Type = ModuleType.Table });
        Click(w.BtnBrowse);
        var ds = Owned<DataSourceWindow>(w);
        ds.CmbKind.SelectedIndex = 1;
        ds.TxtLocation.Text = csv;
        Click(ds.BtnOk);
        await Until(() => w.TxtInfo.Text == "Rows: 2   Columns: 2");
        w.ColumnsPanel.Children.OfType<Grid>().First().Children.OfType<NumericUpDown>().Single().Value = 60;
        Click(w.BtnWidthsApply);
        Click(w.BtnOk);
        // OK reports the unquoted path, the 2 data rows and the widths applied before it, 60;40.
        Assert.Equal((csv, 2, "60;40"), (ok!.Value.Location, ok.Value.Rows, string.Join(";", ok.Value.Widths)));
        // Without auto order, Bob stays in data row 2, below the header in row 1.
        Assert.Equal("Bob", applied![(2, 1)]);
    }

    [AvaloniaFact]
    public void TablePreview_RowAndColumnColours()
    {
        var rows = new List<string>();
        var changes = new List<string>();
        var w = new TablePreviewWindow();
        // No row colours at first, and column colours "" and lime, so the second column is lime.
        w.Initialize(2, 2, new() { [(1, 1)] = "Ann" }, "#FF0048D8", "#FFFFFFFF", rows, ["", "#FF00FF00"], (r, i, c) => changes.Add($"{r} {i} {c}"));
        w.Show();
        // Grid column 0 holds the row headers, so grid cell (1,2) is the first data row's second
        // column.
        Color Cell() => ((SolidColorBrush)w.PreviewGrid.Children.OfType<Border>().Single(b => Grid.GetRow(b) == 1 && Grid.GetColumn(b) == 2).Background!).Color;
        var rowHeader = w.PreviewGrid.Children.OfType<StackPanel>().First(p => Grid.GetColumn(p) == 0 && Grid.GetRow(p) == 1);

        // A row colour wins over a column colour; X gives the column colour back.
        Assert.Equal(Colors.Lime, Cell());
        // In the row header, the second child picks a colour and the third clears it.
        Click((Button)rowHeader.Children[1]);
        var picker = Owned<ColorPickerDialog>(w);
        picker.Picker.Color = Colors.Red;
        Click(picker.BtnOk);
        // The picked row colour overrides the column colour and is written to rows[0].
        Assert.Equal((Colors.Red, "#FFFF0000"), (Cell(), rows[0]));
        Click((Button)rowHeader.Children[2]);
        Assert.Equal((Colors.Lime, ""), (Cell(), rows[0]));
        // Each change reports a row flag, the index 1 and the colour; clearing sends an empty
        // colour.
        Assert.Equal(["True 1 #FFFF0000", "True 1 "], changes);
    }
}

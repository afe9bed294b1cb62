/*
 * Drives the program's windows headlessly in Avalonia. Most tests open MainWindow and open a tool
 * window from it by clicking its button. They then feed input through raised events, simulated
 * drag-and-drop and mouse calls, and check controls, private fields read by reflection, files
 * saved to disk and the local web server. Templates are written into a temporary folder by Tpl,
 * and Pump or Until run the dispatcher so that timers, fades and asynchronous loads can finish.
 * The constructor keeps and deletes the program's settings and autosave files, then saves settings
 * that put the web server on a free loopback port; Dispose puts the kept files back.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelreNia.Controls;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Views;

namespace SelreNia.Tests;

/// <summary>Runs alone, after the parallel tests: these tests write the program's settings file.</summary>
[CollectionDefinition("Program settings", DisableParallelization = true)]
public sealed class ProgramSettingsCollection;

/// <summary>The multi-template player, slideshow, basic scoreboard and modules windows, each opened from the main window.</summary>
[Collection("Program settings")]
public sealed class PlayerAndSlideshowTests : IDisposable
{
    /// <summary>
    /// File names under AppPaths.BaseDir that the tests overwrite; each one is kept by the
    /// constructor and restored by Dispose.
    /// </summary>
    static readonly string[] Kept = ["selrenia_settings.json", "selrenia_multiplayer.vutemplatelist", "slideshow_autosave.selreniashow"];
    /// <summary>
    /// Maps each full path to its bytes before the test, or to null when the file did not exist.
    /// </summary>
    readonly Dictionary<string, byte[]?> _kept = new();
    readonly TempDir _d = new();
    readonly int _port;

    /// <summary>Keeps the program's own settings and lists; the web server goes to loopback on a free port.</summary>
    public PlayerAndSlideshowTests()
    {
        // Each kept file is deleted, so every test starts with no settings, no autosaved session
        // and no autosaved slideshow.
        foreach (var p in Kept.Select(n => Path.Combine(AppPaths.BaseDir, n)))
        {
            _kept[p] = File.Exists(p) ? File.ReadAllBytes(p) : null;
            File.Delete(p);
        }
        // Binding to port 0 lets the OS choose a free loopback port; the listener is stopped
        // straight away so that the program's web server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        new AppSettings { AdapterIp = "127.0.0.1", Port = _port, ActivationPromptShown = true }.Save();
    }

    public void Dispose()
    {
        // A null entry means the file did not exist before, so whatever the test created is
        // deleted.
        foreach (var (p, b) in _kept)
            if (b is null) File.Delete(p); else File.WriteAllBytes(p, b);
        _d.Dispose();
    }

    /// <summary>
    /// Writes a template package named after name with one group "G": text blocks Title ("T") and
    /// Home ("5"), a 5-minute countdown clock and a rectangle. When animMs is above zero, the group
    /// also gets Fade in and out animations of that length.
    /// </summary>
    string Tpl(string name, int animMs = 0)
    {
        // With $$ only the doubled braces interpolate, so {{animMs}} becomes the number while the
        // single JSON braces stay literal.
        var anim = animMs > 0 ? $$""","AnimationIn":{"Type":"Fade","Duration":{{animMs}}},"AnimationOut":{"Type":"Fade","Duration":{{animMs}}}""" : "";
        var path = _d.File(name + ".selreniatemplate");
        // With $$$ only triple braces interpolate, so {{{anim}}} splices in the animation text, or
        // nothing when anim is empty.
        TemplatePackage.Save(path, $$$"""
            {"canvas":{"width":1920,"height":1080},"groups":[{"name":"G"{{{anim}}},"elements":[
             {"type":"textblock","name":"Title","Text":"T"},{"type":"textblock","name":"Home","Text":"5"},
             {"type":"clock","name":"Clock","ClockType":"CountdownValue","CountdownMinutes":"5"},
             {"type":"rectangle","name":"Bar","size":{"width":100,"height":50}}]}]}
            """, []);
        return path;
    }

    /// <summary>Runs the dispatcher loop (timers included) for ms.</summary>
    static void Pump(int ms)
    {
        // A one-shot timer clears frame.Continue after ms, and PushFrame keeps processing
        // dispatcher work, timers included, until then.
        var frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(ms));
        Dispatcher.UIThread.PushFrame(frame);
    }

    /// <summary>
    /// Polls every 10 ms for up to 3 seconds, then asserts once more, so a condition still false at
    /// the deadline fails the test.
    /// </summary>
    static void Until(Func<bool> ok)
    {
        var end = DateTime.UtcNow.AddSeconds(3);
        while (!ok() && DateTime.UtcNow < end) Pump(10);
        Assert.True(ok());
    }

    /// <summary>
    /// Raises Click directly, without any pointer input; a handler still runs on a disabled button.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Finds the first button whose tooltip or string content matches; First throws if there is
    /// none.
    /// </summary>
    static Button Btn(ILogical root, string tipOrText) => root.GetLogicalDescendants().OfType<Button>()
        .First(b => ToolTip.GetTip(b) as string == tipOrText || b.Content as string == tipOrText);
    /// <summary>
    /// Reads a private instance field by reflection; a wrong name throws a NullReferenceException
    /// because of the null-forgiving operator.
    /// </summary>
    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    /// <summary>
    /// Converts a point inside v, by default 3,3 from its top-left, into window coordinates for the
    /// headless mouse calls.
    /// </summary>
    static Point At(Visual v, Window w, double x = 3, double y = 3) => v.TranslatePoint(new Point(x, y), w)!.Value;

    static void Drop(Window w, params string[] paths)
    {
        var dt = new DataTransfer();
        // Each path is resolved to a storage file synchronously through .Result; the ! assumes the
        // lookup returns a file.
        foreach (var p in paths) dt.Add(DataTransferItem.CreateFile(w.StorageProvider.TryGetFileFromPathAsync(p).Result!));
        // DragEnter must come before Drop, and both land at 260,150 in the window.
        foreach (var type in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
            w.DragDrop(new Point(260, 150), type, dt, DragDropEffects.Copy);
        Pump(20);
    }

    static MainWindow OpenMain()
    {
        var main = new MainWindow();
        main.Show();
        Pump(50);
        return main;
    }

    static MultiTemplatePlayerWindow OpenPlayer(MainWindow main)
    {
        Click(main.FindControl<Button>("BtnMultiPlayer")!);
        // Clicking the button stores the player in the private field _multiPlayerWindow, which is
        // read back here.
        var player = Field<MultiTemplatePlayerWindow>(main, "_multiPlayerWindow");
        // Lays out the rows now, so that TranslatePoint and the mouse input in later steps hit
        // real positions.
        player.UpdateLayout();
        return player;
    }

    static (MainWindow, MultiTemplatePlayerWindow) Open()
    {
        var main = OpenMain();
        return (main, OpenPlayer(main));
    }

    const string Play = "Start / Stop template", ClockTip = "Start / Stop clock";
    /// <summary>
    /// Reads the autosaved session list from disk on every access, so it shows what the player last
    /// wrote.
    /// </summary>
    static TemplateListFile Session => TemplateListFile.Load(TemplateListFile.AutoSessionPath);
    static IEnumerable<string> Names(MultiTemplatePlayerWindow p) => p.GetInspectTemplates().Select(t => t.Name);
    static Control[] Rows(Window player) => player.FindControl<StackPanel>("RowList")!.Children.ToArray();
    /// <summary>
    /// Casts to TextBlockElement, so it only works for text elements such as Title or Home.
    /// </summary>
    static string Text(MultiTemplatePlayerWindow p, int row, string name) =>
        ((TextBlockElement)p.GetInspectTemplates()[row].Elements.First(e => e.Name == name)).Text;
    /// <summary>
    /// Takes the first text block containing " / ", which is the row's data-source position such as
    /// "2 / 4".
    /// </summary>
    static string Indicator(Control row) => row.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text!.Contains(" / ")).Text!;

    [AvaloniaFact]
    public void Player_AddByButtonAndDrop_TwoRowsWhileUnlicensed()
    {
        var (main, player) = Open();
        Click(player.FindControl<Button>("BtnAdd")!);   // the picker gives no file here
        Pump(20);
        Assert.Empty(Rows(player));

        // Three templates and a text file are dropped: the text file is ignored and the limit of
        // two keeps only a and b.
        Drop(player, Tpl("a"), Tpl("b"), Tpl("c"), _d.File("notes.txt"));
        Assert.Equal(["a", "b"], Names(player));
        var message = Assert.Single(player.OwnedWindows);
        Assert.StartsWith("Without activation you can load up to 2 templates", ((TextBlock)message.Content!).Text);
        Assert.Equal(2, Session.Entries.Count);
        message.Close();

        var list = new TemplateListFile();   // a list past the limit is cut, with the same notice
        // "cab" gives the entries c, a and b in that order; the limit of two keeps c and a.
        foreach (var n in "cab") list.Entries.Add(new() { TemplatePath = _d.File(n + ".selreniatemplate") });
        list.Save(_d.File("three.vutemplatelist"));
        Drop(player, _d.File("three.vutemplatelist"));
        // Until waits because the list load and its notice may arrive after Drop's own pump.
        Until(() => player.OwnedWindows.Count == 1);
        Assert.Equal(["c", "a"], Names(player));
        main.Close();
    }

    [AvaloniaFact]
    public void Player_PlayStopAllOut_AnimatesLayersAndClocks()
    {
        var (main, player) = Open();
        // Row a fades in and out over 150 ms; row b has no animation.
        Drop(player, Tpl("a", 150), Tpl("b"));
        var (a, b) = (Rows(player)[0], Rows(player)[1]);
        Assert.False(Btn(a, Play).IsEnabled);   // no output yet

        var web = main.FindControl<CustomToggle>("ToggleWebPanel")!;
        // Turning on the web panel gives the player an output, which enables the Play buttons.
        web.IsChecked = true;
        Click(Btn(a, Play));
        Assert.True(player.HasActiveRow());
        Assert.False(Btn(a, Play).IsEnabled);   // locked while the fade runs
        var preview = main.FindControl<Canvas>("PreviewCanvas")!;
        // Exactly one layer canvas in the main preview has content, the one for row a.
        Assert.Single(preview.Children.OfType<Canvas>(), c => c.Children.Count > 0);
        // Play turns back on once the 150 ms fade has ended.
        Until(() => Btn(a, Play).IsEnabled);

        var clock = (ClockElement)player.GetInspectTemplates()[0].Elements.First(e => e is ClockElement);
        Click(Btn(a, ClockTip));
        Assert.Equal("Running", clock.ClockRunState);
        Click(Btn(a, ClockTip));
        Assert.Equal("Stopped", clock.ClockRunState);

        Click(Btn(b, Play));
        // A second playing row adds a second layer canvas to the preview.
        Assert.Equal(2, preview.Children.OfType<Canvas>().Count());
        Click(player.FindControl<Button>("BtnAllOut")!);
        Assert.False(player.HasActiveRow());
        // All Out clears the active rows at once, but the layers leave the preview only after
        // their animations, hence the wait.
        Until(() => !preview.Children.OfType<Canvas>().Any());
        Click(Btn(b, Play));
        web.IsChecked = false;   // no output left: nothing stays on air
        Assert.False(player.HasActiveRow());
        main.Close();
    }

    [AvaloniaFact]
    public void Player_DataSourcePerRow_PrevNextWheel()
    {
        // The first line is the header and the three names follow it; the indicator counts the
        // header, so Alice is "2 / 4" and Previous is disabled on her row.
        File.WriteAllText(_d.File("names.csv"), "Title\nAlice\nBob\nCarol\n");
        var (main, player) = Open();
        Drop(player, Tpl("a"));
        var row = Rows(player)[0];
        Click(Btn(row, "Data Source (Ctrl+click: refresh)"));
        var dialog = Assert.IsType<DataSourceWindow>(Assert.Single(player.OwnedWindows));
        dialog.FindControl<ComboBox>("CmbKind")!.SelectedIndex = 1;   // CSV
        dialog.FindControl<TextBox>("TxtLocation")!.Text = _d.File("names.csv");
        Click(dialog.FindControl<Button>("BtnOk")!);
        Until(() => !dialog.IsVisible && Indicator(row) == "2 / 4");
        Assert.Equal(("Alice", false), (Text(player, 0, "Title"), Btn(row, "Previous row").IsEnabled));
        Click(Btn(row, "Next row"));
        Assert.Equal(("Bob", "3 / 4"), (Text(player, 0, "Title"), Indicator(row)));
        Click(Btn(row, "Previous row"));
        Assert.Equal("Alice", Text(player, 0, "Title"));

        player.UpdateLayout();
        var panel = Btn(row, "Next row").FindAncestorOfType<Border>()!;
        // Three downward wheel notches from Alice step to row 3, then row 4, and the third notch
        // stays on Carol.
        for (int i = 0; i < 3; i++) player.MouseWheel(At(panel, player), new Vector(0, -1));   // stops at the last row
        Assert.Equal(("Carol", "4 / 4"), (Text(player, 0, "Title"), Indicator(row)));
        var saved = Assert.Single(Session.Entries);
        // The saved entry keeps ExcelRow 1 (Alice) even though row 4 is shown.
        Assert.Equal(("Csv", 1), (saved.DataSource.Kind, saved.ExcelRow));   // stepping does not save the row
        main.Close();
    }

    [AvaloniaFact]
    public void Player_ListGridCompact_Preview_DragReorder()
    {
        var (main, player) = Open();
        Drop(player, Tpl("a"), Tpl("b"));
        player.UpdateLayout();
        var name = Rows(player)[1].GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == "b");
        // A press and release on the row's name shows that template in the player's preview
        // canvas.
        player.MouseDown(At(name, player), MouseButton.Left);
        player.MouseUp(At(name, player), MouseButton.Left);
        Assert.NotEmpty(player.FindControl<Canvas>("PlayerPreviewCanvas")!.Children);

        // The row's first Border serves as the drag handle; dropping it onto row 0 moves b to the
        // top, and the session is saved in the new order.
        var handle = Rows(player)[1].GetLogicalDescendants().OfType<Border>().First();
        player.MouseDown(At(handle, player), MouseButton.Left);
        player.MouseMove(At(Rows(player)[0], player, 40, 10));
        player.MouseUp(At(Rows(player)[0], player, 40, 10), MouseButton.Left);
        Assert.Equal(["b", "a"], Names(player));
        Assert.EndsWith("b.selreniatemplate", Session.Entries[0].TemplatePath);

        // Grid view with compact cards replaces the rows with cards, and the compact cards have no
        // clock button.
        player.FindControl<CustomToggle>("ToggleViewMode")!.IsChecked = true;
        player.FindControl<CustomToggle>("ToggleCompactCards")!.IsChecked = true;
        var cards = player.FindControl<WrapPanel>("CardList")!;
        Assert.Equal((2, 0, true), (cards.Children.Count, Rows(player).Length, cards.IsVisible));
        Assert.DoesNotContain(cards.GetLogicalDescendants().OfType<Button>(), b => ToolTip.GetTip(b) as string == ClockTip);
        player.FindControl<CustomToggle>("TogglePlayerPreview")!.IsChecked = false;
        Assert.False(player.FindControl<Border>("PlayerPreviewBox")!.IsVisible);
        // All three view toggles are written to the settings file as soon as they change.
        var s = AppSettings.Load();
        Assert.Equal((true, true, false), (s.MultiPlayerGridView, s.MultiPlayerGridCompact, s.MultiPlayerPreviewVisible));
        main.Close();
    }

    [AvaloniaFact]
    public void Player_LoadList_FindsMissingTemplates_AndSessionKeepsDataSource()
    {
        File.WriteAllText(_d.File("names.csv"), "Title\nAlice\nBob\n");
        // Template a is moved into show/templates, so the list's path for it is stale;
        // gone.selreniatemplate never existed.
        var moved = Directory.CreateDirectory(_d.File("show/templates")).FullName;
        var (a, b) = (Tpl("a"), Tpl("b"));
        File.Move(a, Path.Combine(moved, "a.selreniatemplate"));
        var list = _d.File("show/show.vutemplatelist");
        new TemplateListFile { Entries = [
            new() { TemplatePath = a, DataSource = new DataSourceConfig { Kind = "Csv", Location = _d.File("names.csv") }, ExcelRow = 2 },
            new() { TemplatePath = _d.File("gone.selreniatemplate") }, new() { TemplatePath = b }] }.Save(list);
        var (main, player) = Open();
        Drop(player, list);
        Until(() => player.OwnedWindows.Count == 1);
        var ask = (MissingTemplatesWindow)player.OwnedWindows[0];
        Assert.Equal("2 of the 3 templates in the list could not be found:", ask.FindControl<TextBlock>("TxtSummary")!.Text);
        // Searching next to the list finds a in show/templates, leaving one template missing.
        Click(ask.FindControl<Button>("BtnNextToList")!);
        Until(() => player.OwnedWindows.Count == 1 && player.OwnedWindows[0] != ask);
        ask = (MissingTemplatesWindow)player.OwnedWindows[0];
        Assert.StartsWith("1 of the 3", ask.FindControl<TextBlock>("TxtSummary")!.Text);
        Click(ask.FindControl<Button>("BtnChooseFolder")!);   // the folder picker gives nothing: asked again
        Until(() => player.OwnedWindows.Count == 1 && player.OwnedWindows[0] != ask);
        // Continue goes on without the missing template, so only a and b are loaded.
        Click(player.OwnedWindows[0].FindControl<Button>("BtnContinue")!);
        // ExcelRow 2 is shown as "3 / 3" with Bob, just as ExcelRow 1 meant Alice at "2 / 4" in
        // the data-source test.
        Until(() => player.OwnedWindows.Count == 0 && Indicator(Rows(player)[0]) == "3 / 3");
        Assert.Equal(["a", "b"], Names(player));
        Assert.Equal("Bob", Text(player, 0, "Title"));

        // The session list loaded again as a list: its data source is saved back once restored.
        File.Copy(TemplateListFile.AutoSessionPath, _d.File("again.vutemplatelist"));
        Drop(player, _d.File("again.vutemplatelist"));
        Until(() => Indicator(Rows(player)[0]) == "3 / 3" && Session.Entries[0].DataSource != null);
        // Reopening the player restores it from the session: two rows, the saved data row, and a's
        // moved path.
        player.Close();
        Pump(20);
        player = OpenPlayer(main);
        Until(() => Rows(player).Length == 2 && Indicator(Rows(player)[0]) == "3 / 3");
        Assert.Equal(Path.Combine(moved, "a.selreniatemplate"), player.GetInspectTemplates()[0].FilePath);
        main.Close();
    }

    [AvaloniaFact]
    public void Player_EditRow_OpensEditor_AndSavedTemplateReloads()
    {
        var a = Tpl("a");
        var (main, player) = Open();
        Drop(player, a);
        Click(Btn(Rows(player)[0], "Open in Template Editor"));
        Pump(50);
        // The editor window is stored in the main window's private field _templateEditorWindow.
        var editor = Field<TemplateEditorWindow>(main, "_templateEditorWindow");
        Assert.EndsWith(" - a", editor.FindControl<TextBlock>("TxtTemplateName")!.Text);
        // The template on disk is rewritten, and calling OnTemplateSaved directly makes the player
        // reload that row's text.
        TemplatePackage.WriteJsonPreservingImages(a, TemplatePackage.ReadJson(a).Replace("\"Text\":\"T\"", "\"Text\":\"Edited\""));
        editor.OnTemplateSaved!(a);
        Assert.Equal("Edited", Text(player, 0, "Title"));
        editor.Close();
        main.Close();
    }

    [AvaloniaFact]
    public void Slideshow_BuildSaveOpen_PlaysFadeAndCut_Stops()
    {
        // Both files get the same PNG bytes; the upper-case extension of 2.PNG is still accepted.
        File.WriteAllBytes(_d.File("1.png"), TempDir.Png);
        File.WriteAllBytes(_d.File("2.PNG"), TempDir.Png);
        var main = OpenMain();
        Click(Btn(main, "Slides…"));
        var win = Assert.IsType<SlideShowSettingsWindow>(Assert.Single(main.OwnedWindows));
        win.UpdateLayout();
        var list = win.FindControl<ListBox>("SlideList")!;
        // Only the two PNG files become slides; x.gif is never written and is not added.
        Drop(win, _d.File("1.png"), _d.File("2.PNG"), _d.File("x.gif"));
        Assert.Equal(2, list.Items.Count);
        foreach (var row in list.Items.Cast<Grid>())
        {
            var box = row.Children.OfType<TextBox>().Single();
            // Each slide is set to one second, and Enter commits the value typed into the box.
            box.Text = "0:0:1";
            box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        }
        ((Grid)list.Items[1]!).Children.OfType<ComboBox>().Single().SelectedItem = "Cut";
        win.Close();
        Assert.Equal("2 slides configured", main.FindControl<TextBlock>("TxtSlidesStatus")!.Text);
        main.Close();

        main = OpenMain();   // the autosaved list is opened at the next start
        Assert.Equal("2 slides loaded", main.FindControl<TextBlock>("TxtSlidesStatus")!.Text);
        var play = main.FindControl<Button>("BtnSlidePlay")!;
        Click(play);
        // The web server's state shows slideFade 1000 while slide 1 fades and 0 for the cut to
        // slide 2; the one-second slides fit within Until's 3 seconds.
        Until(() => Get("state").Contains("\"slideFade\":1000"));   // slide 1 fades in
        Until(() => Get("state").Contains("\"slideFade\":0"));      // slide 2 cuts
        Assert.Equal("Slide 2/2: 2.PNG", main.FindControl<TextBlock>("TxtSlidesStatus")!.Text);
        Click(play);
        // Stopping puts the button caption back to "Play slideshow".
        Until(() => play.Content as string == "Play slideshow");
        main.Close();
    }

    [AvaloniaFact]
    public void OutputWindow_ASlideShownWhileTheLastOneFadesOutStays()
    {
        var w = new OutputWindow();
        w.Show();
        using var a = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(TempDir.Png));
        using var b = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(TempDir.Png));
        w.ShowSlide(a, "Cut", 0);
        // While slide a fades out over 200 ms, slide b is shown with a cut; once the fade ends,
        // only b's image remains.
        var fade = w.FadeOutSlideAsync(200);
        w.ShowSlide(b, "Cut", 0);
        Until(() => fade.IsCompleted);
        Assert.Same(b, Assert.Single(w.Canvas.Children.OfType<Image>()).Source);
        w.Close();
    }

    string Get(string path)
    {
        using var http = new HttpClient();
        // Until waits on the request by pumping the dispatcher instead of blocking the UI thread,
        // with a 3-second limit.
        var t = http.GetStringAsync($"http://127.0.0.1:{_port}/{path}");
        Until(() => t.IsCompleted);
        return t.Result;
    }

    [AvaloniaFact]
    public void Scoreboard_MapAdjustResetRenameSave_AndBrowserPage()
    {
        var (main, player) = Open();
        Drop(player, Tpl("score"));
        Click(Btn(main, "Basic scoreboard"));
        var sb = Field<BasicScoreboardWindow>(main, "_scoreboardWindow");
        // Reads the current text of a module in the template "score" as the scoreboard sees it.
        string? Score(string module) => main.ScoreboardGetText("score", module);
        Assert.Equal("score", sb.FindControl<ComboBox>("CmbTemplate")!.SelectedItem);
        var (g1, g2) = (sb.FindControl<BasicScoreboardGroup>("Group0")!, sb.FindControl<BasicScoreboardGroup>("Group1")!);
        var box1 = g1.FindControl<ComboBox>("ModuleBox")!;
        Assert.Equal(["Home", "Title"], box1.ItemsSource!.Cast<string>());   // text modules, the clock left out
        box1.SelectedItem = "Home";
        Assert.Equal("0", Score("Home"));   // mapping zeroes the module
        g2.FindControl<ComboBox>("ModuleBox")!.SelectedItem = "Title";

        // +, + and − leave Home at 1, and one + puts Title at 1.
        foreach (var b in new[] { "+", "+", "−" }) Click(Btn(g1, b));
        Click(Btn(g2, "+"));
        Assert.Equal(("1", "1"), (Score("Home"), Score("Title")));
        // Two presses of − from 1 stop at 0 instead of going negative.
        foreach (var b in new[] { "−", "−" }) Click(Btn(g1, b));
        Click(Btn(g2, "Reset to 0"));
        Assert.Equal(("0", "0"), (Score("Home"), Score("Title")));   // never below zero
        Click(Btn(g2, "+"));
        // Reset all clears Title's 1 back to 0.
        Click(sb.FindControl<Button>("BtnResetAll")!);
        Assert.Equal("0", Score("Title"));

        g1.FindControl<TextBox>("NameBox")!.Text = "Home team";
        // The new group name reaches the main window before Save is pressed.
        Assert.Equal("Home team", main.GetScoreboardGroupNames()[0]);
        Click(Btn(sb, "Save"));
        var saved = AppSettings.Load().BasicScoreboard!;
        Assert.Equal(("score", "Home team", "Home", "Title"), (saved.SelectedTemplate, saved.Groups[0].GroupName, saved.Groups[0].ModuleName, saved.Groups[1].ModuleName));

        Assert.True(sb.FindControl<Button>("BtnBrowser")!.IsEnabled);
        Assert.True(main.TryGetBasicScoreboardWebUrl(out var url));
        Assert.Equal($"http://127.0.0.1:{_port}/BasicScoreboard", url);
        Assert.Contains("<html", Get("BasicScoreboard"), StringComparison.OrdinalIgnoreCase);
        sb.Close();
        main.Close();
    }

    [AvaloniaFact]
    public void Modules_HideAndShow()
    {
        // Settings are saved again with XmlFilePath set to template a, which the main window loads
        // when it opens.
        new AppSettings { AdapterIp = "127.0.0.1", Port = _port, XmlFilePath = Tpl("a") }.Save();
        var main = OpenMain();
        Click(Btn(main, "Modules"));
        var win = Assert.IsType<ModulesWindow>(Assert.Single(main.OwnedWindows));
        var toggles = win.GetLogicalDescendants().OfType<CustomToggle>().ToArray();
        // Skip(1) drops the window's first text block; the rest name each element with its type,
        // and the clock is listed as a TextBlock.
        Assert.Equal(["Title (TextBlock)", "Home (TextBlock)", "Clock (TextBlock)", "Bar (Rectangle)"],
            win.GetLogicalDescendants().OfType<TextBlock>().Skip(1).Select(t => t.Text));
        var preview = main.FindControl<Canvas>("LivePreviewCanvas")!;
        int shown = preview.Children.Count(c => c.IsVisible);
        // Turning off the first toggle hides one child of the live preview, and turning it on
        // again shows it.
        toggles[0].IsChecked = false;
        Assert.Equal(shown - 1, preview.Children.Count(c => c.IsVisible));
        toggles[0].IsChecked = true;
        Assert.Equal(shown, preview.Children.Count(c => c.IsVisible));
        win.Close();
        main.Close();
    }
}

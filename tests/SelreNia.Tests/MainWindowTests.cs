/*
 * Headless tests that open the real MainWindow on settings written to the shared settings file.
 * Each test drives the window by raising button clicks, sending mouse and wheel input or setting
 * control properties. It reads results from controls, owned windows and the window's web routes
 * (/json, /state, /control). Every wait goes through Until, which pumps the dispatcher and its
 * timers, so animations, refreshes and HTTP work move on while a test waits. Window class handlers
 * collect every window that opens, and Dispose closes them and puts the settings file back. A
 * module initializer points the update and licence URLs at local ports before any window reads
 * them.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Views;

namespace SelreNia.Tests;

/// <summary>Alone: these tests own the settings file and the licence client's one setup.</summary>
[CollectionDefinition(nameof(MainWindowTests), DisableParallelization = true)]
public class MainWindowCollection { }

/// <summary>The main window's jobs: opened on saved settings, driven by its controls, watched through its windows and web routes.</summary>
[Collection(nameof(MainWindowTests))]
public sealed class MainWindowTests : IDisposable
{
    /// <summary>
    /// Every test saves over this file; Dispose restores the bytes kept in _kept, or deletes the
    /// file if there was none.
    /// </summary>
    static readonly string SettingsPath = Path.Combine(AppPaths.BaseDir, "selrenia_settings.json");
    static readonly HttpClient Http = new();
    /// <summary>
    /// Chosen once and kept static, so the port in SELRENIA_UPDATE_URL is the one UpdateServer
    /// binds later in the update test.
    /// </summary>
    static readonly int UpdatePort = FreePort();

    /// <summary>Before MainWindow reads them (in every test class): updates come from UpdateServer below, the licence server is a closed port.</summary>
    [ModuleInitializer]
    internal static void PointChecksHere()
    {
        // Both variables are set at assembly load, before any test constructs a window. The
        // licence URL gets a fresh port with nothing bound, so every licence call fails to
        // connect.
        Environment.SetEnvironmentVariable("SELRENIA_UPDATE_URL", $"http://127.0.0.1:{UpdatePort}");
        Environment.SetEnvironmentVariable("SELRENIA_LICENSE_URL", $"http://127.0.0.1:{FreePort()}/api/v1");
    }

    /// <summary>
    /// The tests lean on these numbers: the Name text fades in over 200 ms, while group G fades out
    /// over 600 ms, longer than the element's 200. /json lists Name as module 0 and the Watch
    /// stopwatch as module 1. The canvas size 1280x720 is what the drop and output checks compare
    /// against.
    /// </summary>
    const string Json = """
        {"canvas":{"width":1280,"height":720},"groups":[{"name":"G","AnimationOut":{"Type":"Fade","Duration":600},"elements":[
         {"type":"textblock","name":"Name","AnimationIn":{"Type":"Fade","Duration":200},"AnimationOut":{"Type":"Fade","Duration":200}},
         {"type":"clock","name":"Watch","ClockType":"Stopwatch","AnimationOut":{"Type":"None"}}]}]}
        """;

    readonly TempDir _dir = new();
    /// <summary>
    /// Read in the constructor, before the test writes anything, so the file from before the test
    /// is what Dispose puts back.
    /// </summary>
    readonly byte[]? _kept = File.Exists(SettingsPath) ? File.ReadAllBytes(SettingsPath) : null;
    readonly List<Window> _windows = new();
    readonly IDisposable _opened, _closed;

    public MainWindowTests()
    {
        // Class handlers see every window in the process, not only windows main owns, so fill, key
        // and badge windows are found through _windows.
        _opened = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => _windows.Add(w));
        _closed = Window.WindowClosedEvent.AddClassHandler<Window>((w, _) => _windows.Remove(w));
    }

    public void Dispose()
    {
        // ToList is needed because each Close raises WindowClosedEvent, whose handler removes the
        // window from _windows during the loop.
        foreach (var w in _windows.ToList()) w.Close();
        // Gives the closing windows time to finish before the handlers that track them are
        // removed.
        Pump(100);
        _opened.Dispose(); _closed.Dispose();
        if (_kept is null) File.Delete(SettingsPath); else File.WriteAllBytes(SettingsPath, _kept);
        _dir.Dispose();
    }

    [AvaloniaFact]
    public void Start_ShowsTheActivationWindowOnTheFirstRunOnly()
    {
        // Saved with the prompt not yet shown. The first pass should show ActivationWindow and
        // record the flag; the second pass reads the recorded flag and shows nothing.
        Settings(s => s.ActivationPromptShown = false).Save();
        foreach (bool first in new[] { true, false })
        {
            var desktop = new ClassicDesktopStyleApplicationLifetime();
            // Starts through App, so MainWindow is created by the lifetime as on a real launch,
            // not by the constructor Open uses.
            new App { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown; // closing main must not end the test session
            var main = (MainWindow)desktop.MainWindow!;
            main.Show();
            Until(() => main.TxtServerUrl.Text is { Length: > 0 });
            Pump(50); // it is shown at background priority
            Assert.Equal(first, main.OwnedWindows.OfType<ActivationWindow>().Any());
            Assert.True(AppSettings.Load().ActivationPromptShown);
            main.Close();
        }
    }

    [AvaloniaFact]
    public void Template_LoadsByDrop_TheBuiltInOneOtherwise()
    {
        // The path names a file that never exists, so the window falls back to the built-in
        // template.
        var main = Open(s => s.XmlFilePath = _dir.File("gone.selreniatemplate"));
        Assert.Equal("(built-in)", main.TxtXmlFile.Text);
        Click(Find(main, "Load template")); // the picker gives nothing here: the template stays
        Assert.Equal("(built-in)", main.TxtXmlFile.Text);

        var data = new DataTransfer();
        // Wait's result is null-forgiven because TryGetFileFromPathAsync can return null; the file
        // exists here because Template() just wrote it.
        data.Add(DataTransferItem.CreateFile(Wait(main.StorageProvider.TryGetFileFromPathAsync(new Uri(Template())))!));
        // DropEvent is raised straight on PreviewBorder with the file in a DataTransfer, so no
        // real drag is needed.
        main.PreviewBorder.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, main.PreviewBorder, default, KeyModifiers.None));
        // The template's file name without its extension.
        Assert.Equal("show", main.TxtXmlFile.Text);
        Assert.Equal((1280d, 720d), (main.LivePreviewCanvas.Width, main.LivePreviewCanvas.Height));
    }

    [AvaloniaFact]
    public void Title_GoesInAndOutWithItsAnimations()
    {
        var main = Open();
        Click(main.BtnTitlePlay);
        Assert.False(main.BtnTitlePlay.IsEnabled); // held while the 200 ms fade-in plays
        Assert.True(Visible(main));
        Until(() => main.BtnTitlePlay.IsEnabled);
        Click(main.BtnTitlePlay);
        // 400 ms is past the element's 200 ms fade but short of the group's 600, so the title must
        // still be on air.
        Pump(400);
        Assert.True(Visible(main)); // on air until the group's 600 ms fade-out has played
        Until(() => !Visible(main));
    }

    [AvaloniaFact]
    public void DataSource_RowsByButtonsAndWheel_CtrlClickAndAutoRefresh()
    {
        var csv = Csv("Ada", "Grace", "Alan");
        var main = Open(s =>
        {
            s.ControlEnabled = true;
            // RefreshPaused stops the 0.2 s refresh from running by itself; ControlEnabled is
            // needed for the datarefreshplay route later in the test.
            s.DataSource = new() { Kind = "Csv", Location = csv, AutoRefresh = true, RefreshSeconds = 0.2, RefreshPaused = true };
        });
        Until(() => main.TxtExcelFile.Text == "names");
        // The indicator counts the header line, so one header plus three names gives 4 rows, and
        // Ada is row 2.
        Assert.Equal(("2 / 4", "Ada"), Row(main));
        Click(main.BtnNextRow);
        Assert.Equal(("3 / 4", "Grace"), Row(main));
        Click(main.BtnPrevRow);
        // Ctrl with one wheel notch down asks for ten rows: from row 2 that would be 12, so it
        // stops at 4.
        main.MouseWheel(At(main, main.PreviewBorder), new Vector(0, -1), RawInputModifiers.Control); // ten down, stops at the last
        Assert.Equal(("4 / 4", "Alan"), Row(main));
        // Without Ctrl, one notch up moves one row: 4 goes to 3.
        main.MouseWheel(At(main, main.PreviewBorder), new Vector(0, 1));
        Assert.Equal(("3 / 4", "Grace"), Row(main));

        // Csv rewrites the same names.csv, so the loaded source now holds changed data.
        Csv("Ada", "Grace Hopper", "Alan");
        Pump(400);
        Assert.Equal("Grace", Row(main).Item2); // paused: no refresh by itself
        var at = At(main, main.BtnDataSource);
        // Real pointer input is used because Click raises the routed event without modifiers, and
        // the Ctrl case needs Ctrl held.
        main.MouseDown(at, MouseButton.Left, RawInputModifiers.Control);
        main.MouseUp(at, MouseButton.Left, RawInputModifiers.Control);
        Until(() => Row(main).Item2 == "Grace Hopper");
        Assert.Empty(main.OwnedWindows); // Ctrl+click refreshes instead of opening the dialog

        // The route turns refresh back on, and the window saves that at once, as the settings read
        // straight after show.
        Assert.Contains("\"ok\":true", Web(main, "/control?template=show&action=datarefreshplay"));
        Assert.False(AppSettings.Load().DataSource!.RefreshPaused);
        Csv("Ada", "Grace", "Alan Turing");
        // Moving from row 3 to row 4 lands on the changed name, which the resumed 0.2 s refresh
        // brings in.
        Click(main.BtnNextRow);
        Until(() => Row(main).Item2 == "Alan Turing");
    }

    [AvaloniaFact]
    public void Preview_BackgroundSwatchesAndModes()
    {
        var main = Open();
        var swatches = main.BgButtonPanel.Children.OfType<Button>().ToList();
        Click(swatches[2]);
        Assert.Equal(Colors.Lime, Solid(main.PreviewBackground.Background));
        Click(swatches[^1]);
        // The last swatch gives the preview a VisualBrush rather than a solid colour.
        Assert.IsType<VisualBrush>(main.PreviewBackground.Background); // checkerboard for the transparent one

        Assert.True(main.PreviewLayer.IsVisible && !main.OnAirLayer.IsVisible);
        // Both toggles are set in one statement; the on-air layer replaces the preview layer once
        // preview mode is checked.
        main.TogglePreviewMode.IsChecked = main.ToggleWebPanel.IsChecked = true;
        Assert.True(main.OnAirLayer.IsVisible && !main.PreviewLayer.IsVisible);
        Click(main.BtnTitlePlay); // on air with an output on: the red frame
        Assert.Equal(Color.Parse("#FFD93025"), Solid(main.PreviewBorderOuter.BorderBrush));
        main.TogglePreviewVisible.IsChecked = false;
        Assert.False(main.PreviewBorderOuter.IsVisible);
    }

    [AvaloniaFact]
    public void ExternalFillAndKey_WithFillModeAndKeyOffset()
    {
        var main = Open();
        // Turning both on opens an OutputWindow and a KeyWindow; Single fails if either opens
        // twice.
        main.ToggleExternalScreen.IsChecked = main.ToggleExternalKey.IsChecked = true;
        var fill = _windows.OfType<OutputWindow>().Single();
        var key = _windows.OfType<KeyWindow>().Single();
        // Fill width and key height both follow the template's 1280x720 canvas.
        Assert.Equal((1280d, 720d), (fill.Canvas.Width, key.Canvas.Height));
        Assert.True(main.NudExtKeyOffset.IsEnabled);
        Assert.False(fill.StraightOverlay.IsVisible); // premultiplied with no offset: drawn directly

        main.CbExtFillMode.SelectedIndex = 1; // straight: captured, shown as frames
        Assert.True(fill.StraightOverlay.IsVisible && key.StraightOverlay.IsVisible);
        main.CbExtFillMode.SelectedIndex = 0;
        main.NudExtKeyOffset.Value = 2; // an offset keeps the capture
        Assert.True(fill.StraightOverlay.IsVisible);
        main.NudExtKeyOffset.Value = 0;
        Assert.False(fill.StraightOverlay.IsVisible);

        // Turning both off disables the key offset box and closes both windows.
        main.ToggleExternalKey.IsChecked = main.ToggleExternalScreen.IsChecked = false;
        Assert.False(main.NudExtKeyOffset.IsEnabled);
        Assert.DoesNotContain(_windows, w => w is OutputWindow or KeyWindow);
    }

    [AvaloniaFact]
    public void IdentifyDisplays_ShowsEachDisplaysNumber()
    {
        var main = Open();
        Click(Find(main, "Identify displays"));
        // The badge is the only window besides main, and the assertion expects it to read 1.
        var badge = Assert.Single(_windows, w => w != main);
        Assert.Equal("1", ((TextBlock)((Border)badge.Content!).Child!).Text);
    }

    [AvaloniaFact]
    public void BlackMagicAndCombined4K_AreRefusedWithoutALicence()
    {
        var main = Open(s => s.ControlEnabled = true);
        // The licence check fails against the closed port, and the toggles are disabled once it is
        // done.
        Until(() => !main.ToggleComb4k.IsEnabled);
        Assert.False(main.ToggleBlackMagic.IsEnabled);
        Web(main, "/control?action=bmtoggle"); // the web control sets the toggles all the same
        Web(main, "/control?action=combined4ktoggle");
        Assert.False(main.ToggleBlackMagic.IsChecked || main.ToggleComb4k.IsChecked);
        Assert.Empty(main.BmFillHost.Children); // no DeckLink or 4K fill is drawn
        Assert.DoesNotContain(_windows, w => w is Combined4KWindow);

        // Starting from fill in quadrant 1 and key in 0, moving the key to 1 pushes the fill to 0.
        Assert.Equal((1, 0), (main.Cb4kFillQuad.SelectedIndex, main.Cb4kKeyQuad.SelectedIndex));
        main.Cb4kKeyQuad.SelectedIndex = 1; // fill and key never share a quadrant
        Assert.Equal((0, 1), (main.Cb4kFillQuad.SelectedIndex, main.Cb4kKeyQuad.SelectedIndex));
    }

    [AvaloniaFact]
    public void WebPanel_ServesAndTakesControl_RebindsAndCopiesItsAddress()
    {
        var main = Open(s => s.ControlEnabled = true);
        // Kept so the test can show later that the old address stops answering after the rebind.
        var url = Url(main);
        // Starting a template is refused until the web panel gives the window an active output.
        Assert.Contains("no active output", Web(main, "/control?template=show&action=templatestart"));
        main.ToggleWebPanel.IsChecked = true;
        Assert.Contains("\"enabled\":true", Web(main, "/state"));
        Assert.StartsWith("<!DOCTYPE html>", Web(main, "/"));
        Assert.Contains("\"ok\":true", Web(main, "/control?template=show&action=templatestart"));
        Assert.True(Visible(main));
        // The value is a URL-encoded tab; /json must escape it for the document to parse.
        Assert.Contains("\"ok\":true", Web(main, "/control?template=show&module=Name&action=settext&value=a%09b"));
        Assert.Equal("a\tb", Shown(main).GetProperty("modules")[0].GetProperty("text").GetString()); // /json stays valid

        int port = FreePort();
        main.TxtPort.Focus();
        main.TxtPort.Text = port.ToString();
        // Moving focus off the port box is what makes the server rebind to the typed port.
        main.CbAdapter.Focus(); // leaving the port box rebinds
        Until(() => Url(main) == $"http://127.0.0.1:{port}");
        Assert.ThrowsAny<Exception>(() => Get(url + "/state"));

        main.TxtServerUrl.BringIntoView();
        // Brought into view and laid out so the box has real on-screen bounds before a pointer is
        // sent to it.
        main.UpdateLayout();
        var at = At(main, main.TxtServerUrl);
        main.MouseDown(at, MouseButton.Left);
        main.MouseUp(at, MouseButton.Left);
        // Clicking the address text puts the current URL on the clipboard; the read is pumped
        // until it matches.
        Until(() => Wait(main.Clipboard!.TryGetTextAsync()) == Url(main));
    }

    [AvaloniaFact]
    public void Clock_StartsAndStops()
    {
        var main = Open();
        Click(main.BtnClockTimer);
        // While running, the Watch module reports Running and the button turns red; a second click
        // stops it and clears the background.
        Assert.Equal(("Running", Color.Parse("#FFD93025")), (Clock(main), Solid(main.BtnClockTimer.Background)));
        Click(main.BtnClockTimer);
        Assert.Equal(("Stopped", Brushes.Transparent), (Clock(main), main.BtnClockTimer.Background));
    }

    [AvaloniaFact]
    public void Help_HandsTheManualToTheSystemOpener()
    {
        // A stand-in xdg-open, first in PATH, writes down the file it was given.
        string opener = _dir.File("xdg-open"), log = _dir.File("opened"), path = Environment.GetEnvironmentVariable("PATH")!;
        // The script writes its first argument to the log file; the file must be executable for
        // the lookup to run it.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" > '{log}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Putting the temp dir first in PATH means a lookup of xdg-open finds this script; finally
        // puts the old PATH back.
        Environment.SetEnvironmentVariable("PATH", _dir.Path + ":" + path);
        try
        {
            var main = Open();
            Click(Find(main, "Help"));
            Until(() => File.Exists(log) && File.ReadAllText(log).Trim().Length > 0);
            var manual = File.ReadAllText(log).Trim();
            // The logged argument is the path of the manual file written for the opener; the test
            // reads it, then deletes it.
            Assert.Contains("<title>VU Titler User Manual</title>", File.ReadAllText(manual));
            File.Delete(manual);
            Assert.Empty(main.OwnedWindows); // no error shown
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [AvaloniaFact]
    public void Settings_RefusesActivation_SavesAndIsKeptAcrossARestart()
    {
        // These values belong to other windows, so the check at the end shows that saving from
        // this window leaves them as they were.
        var main = Open(s => { s.MultiPlayerGridView = true; s.AnimDialogWidth = 640; }); // values other windows own
        // Swatch 4 is the blue one, as the reopened window shows at the end.
        Click(main.BgButtonPanel.Children.OfType<Button>().ElementAt(4));
        main.TogglePreviewMode.IsChecked = main.ToggleWebPanel.IsChecked = true;
        main.CbExtFillMode.SelectedIndex = 1;
        Click(main.BtnTitlePlay);
        Click(Find(main, "Settings"));
        var dlg = main.OwnedWindows.OfType<SettingsWindow>().Single();
        Assert.True(dlg.BtnActivate.IsEnabled && !dlg.BtnDeactivate.IsEnabled); // nothing to deactivate

        Click(dlg.BtnActivate);
        var act = dlg.OwnedWindows.OfType<ActivationWindow>().Single();
        act.SerialBox.Text = "ABCDE-FGHJK-LMNPQ-RSTUV"; // fails the checksum
        Click(act.ActivateBtn);
        // The button comes back once the activation attempt has finished, so the status text is
        // final by then.
        Until(() => act.ActivateBtn.IsEnabled);
        Assert.StartsWith("Invalid serial number.", act.StatusText.Text);
        act.Close();

        int port = FreePort();
        dlg.NudFadeIn.Value = 2000;
        dlg.NudPort.Value = port;
        dlg.ToggleControl.IsChecked = true;
        Click(dlg.BtnSave);
        // Saving rebinds the web server to the new port, and the URL box shows it once that is
        // done.
        Until(() => Url(main) == $"http://127.0.0.1:{port}");
        var s = AppSettings.Load();
        Assert.Equal((2000, port, true), (s.SlideshowFadeInMs, s.Port, s.ControlEnabled));
        main.Close();
        Pump(100);

        // keep skips writing new settings, so the window reopens on what the first window saved.
        main = Open(keep: true);
        Assert.Equal((Colors.Blue, port), (Solid(main.PreviewBackground.Background), new Uri(Url(main)).Port));
        Assert.True(main.TogglePreviewMode.IsChecked && main.ToggleWebPanel.IsChecked && Visible(main));
        Assert.Equal((1, "show"), (main.CbExtFillMode.SelectedIndex, main.TxtXmlFile.Text));
        s = AppSettings.Load();
        Assert.Equal((true, 640d), (s.MultiPlayerGridView, s.AnimDialogWidth));
    }

    [AvaloniaFact]
    public void UpdateCheck_ShowsANewerVersionOnly()
    {
        // Bound to the port set in SELRENIA_UPDATE_URL, and reporting a version higher than the
        // app's.
        using var server = new UpdateServer(UpdatePort) { Version = "99.0" };
        Settings().Save();
        // Built directly rather than through Open: the server URL only appears after the update
        // form is closed, so Open's wait would time out.
        var main = new MainWindow();
        main.Show();
        Until(() => main.OwnedWindows.OfType<UpdateForm>().Any());
        var form = main.OwnedWindows.OfType<UpdateForm>().Single();
        Assert.Contains("Latest version: 99.0", form.lblMessage.Text);
        Assert.Equal("https://updates.example", form.LinkLabel.Text);
        Click(Find(form, "OK"));
        Until(() => main.TxtServerUrl.Text is { Length: > 0 }); // the settings are applied once it is closed
        main.Close();

        // Reporting the app's own version should bring up no update form.
        server.Version = typeof(App).Assembly.GetName().Version!.ToString();
        main = Open();
        Assert.Empty(main.OwnedWindows);
    }

    // ── helpers ──

    AppSettings Settings(Action<AppSettings>? set = null)
    {
        // Loopback adapter and a free port for the web server; prompt already shown, so no
        // activation window opens; the template is a freshly saved copy.
        var s = new AppSettings { AdapterIp = "127.0.0.1", Port = FreePort(), ActivationPromptShown = true, TemplateSectionExpanded = true, XmlFilePath = Template() };
        set?.Invoke(s);
        return s;
    }

    /// <summary>The main window on these settings (or the saved ones), once its web server runs.</summary>
    MainWindow Open(Action<AppSettings>? set = null, bool keep = false)
    {
        if (!keep) Settings(set).Save();
        var main = new MainWindow();
        main.Show();
        Until(() => main.TxtServerUrl.Text is { Length: > 0 });
        return main;
    }

    string Template()
    {
        var path = _dir.File("show.selreniatemplate");
        // Each call rewrites the same show.selreniatemplate, whose file name is the "show" the
        // window displays.
        TemplatePackage.Save(path, Json, []);
        return path;
    }

    string Csv(params string[] names)
    {
        var path = _dir.File("names.csv");
        File.WriteAllText(path, "Name\n" + string.Join("\n", names) + "\n");
        return path;
    }

    /// <summary>
    /// First throws unless the live preview holds a TextBlock whose parent carries the
    /// VisualElement named Name.
    /// </summary>
    static (string?, string?) Row(MainWindow m) => (m.TxtRowIndicator.Text,
        m.LivePreviewCanvas.GetLogicalDescendants().OfType<TextBlock>().First(t => t.GetLogicalParent() is Control { Tag: VisualElement { Name: "Name" } }).Text);

    static string Url(MainWindow m) => m.TxtServerUrl.Text!;
    static string Web(MainWindow m, string route) => Get(Url(m) + route);
    /// <summary>
    /// Reads the first template in /json; Clock below takes modules[1], the Watch stopwatch in
    /// Json.
    /// </summary>
    static JsonElement Shown(MainWindow m) => JsonDocument.Parse(Web(m, "/json")).RootElement.GetProperty("templates")[0];
    static bool Visible(MainWindow m) => Shown(m).GetProperty("visible").GetBoolean();
    static string? Clock(MainWindow m) => Shown(m).GetProperty("modules")[1].GetProperty("runState").GetString();

    /// <summary>
    /// content is the receiver of Equals, so a button with null or non-string content simply
    /// doesn't match.
    /// </summary>
    static Button Find(Window w, string content) => w.GetLogicalDescendants().OfType<Button>().First(b => content.Equals(b.Content));
    static Color Solid(IBrush? b) => ((ISolidColorBrush)b!).Color;
    /// <summary>
    /// The routed event skips hit testing and modifiers, which is why the Ctrl and wheel cases use
    /// real pointer input.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>Just inside the left edge: a text is hit only where it is drawn.</summary>
    static Point At(Window w, Control c) => c.TranslatePoint(new Point(5, c.Bounds.Height / 2), w)!.Value;

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs the UI thread's work and timers until done() holds (3 s at most).</summary>
    static void Until(Func<bool> done, int ms = 3000)
    {
        // Each pass runs a nested dispatcher frame for about 10 ms and fails the test once the
        // deadline passes.
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            var frame = new DispatcherFrame(); // a frame runs the timers too, RunJobs does not
            DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(10));
            Dispatcher.UIThread.PushFrame(frame);
        }
    }

    static void Pump(int ms)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        // Until's own timeout is set 1 s past the deadline, so it never fires before the pause
        // ends.
        Until(() => DateTime.UtcNow >= end, ms + 1000);
    }

    /// <summary>
    /// The task is waited on by pumping the dispatcher instead of blocking, so UI-thread work the
    /// task needs can still run.
    /// </summary>
    static T Wait<T>(Task<T> t) { Until(() => t.IsCompleted); return t.Result; }
    /// <summary>
    /// Two waits: one for the response, then one for its body as text.
    /// </summary>
    static string Get(string url) => Wait(Wait(Http.GetAsync(url)).Content.ReadAsStringAsync());

    /// <summary>The update server's one answer: the published version.</summary>
    sealed class UpdateServer : IDisposable
    {
        readonly HttpListener _listener = new();
        public string Version = "";

        public UpdateServer(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    // Every request gets the current Version whatever its path, and the field can
                    // be changed between windows.
                    var ctx = await _listener.GetContextAsync();
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Version));
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener ends the accept loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}

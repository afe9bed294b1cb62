/*
 * Tests the service layer directly, with no server in between. ControlCommands applies a named
 * action to a model element and reports which ControlEffect the caller should act on.
 * ClockTextFormatter turns times and clock elements into display strings, TableLayout splits a
 * rectangle into cells and gaps, and CrashGuard writes its log file. Each test builds its own
 * elements and temp files. The only shared state is the real crash log, which the last test saves
 * and restores.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using SelreNia.Models;
using SelreNia.Services;
using static SelreNia.Services.ControlEffect;

namespace SelreNia.Tests;

public class ServicesTests
{
    /// <summary>
    /// Runs one command and checks both success and the reported effect; the command's Error text
    /// becomes the assertion message, so a failure shows why the action was refused.
    /// </summary>
    static void Ok(VisualElement el, string action, string? value, ControlEffect effect)
    {
        var r = ControlCommands.Execute(el, action, value);
        Assert.True(r.Ok, r.Error);
        Assert.Equal(effect, r.Effect);
    }

    /// <summary>
    /// Needs the headless app because setimage decodes a real bitmap through Skia.
    /// </summary>
    [AvaloniaFact]
    public void ControlCommands_ModuleActions()
    {
        using var d = new TempDir();
        var (text, ticker, clock, rect, img) = (new TextBlockElement(), new TickerElement(), new ClockElement(), new RectangleElement(), new ImageElement());

        // Action names match in any case, and the effect depends on the element type: settext asks
        // a text block for Render but a ticker for TickerContent.
        Ok(text, "SetText", "Hi", Render);
        Ok(ticker, "settext", "Hi", TickerContent);
        Ok(clock, "setcolor", "#FF112233", TickerContent);
        Ok(rect, "setcolor", "#FF112233", Render);
        // The value is trimmed and read without regard to case; repeating it reports None because
        // the module is already hidden.
        Ok(rect, "enablemodule", " false ", ModuleVisibility);
        Ok(rect, "enablemodule", "False", None);
        Ok(rect, "setstrokecolor", "#FF000000", Render);
        Ok(rect, "setstrokethickness", "2.5", Render);
        // Position takes "x, y" with optional spaces, and size takes "wxh" with either case of x.
        Ok(rect, "setposition", "10.5, -20", Render);
        Ok(rect, "setsize", "1920X1080", Render);
        Assert.Equal(("Hi", "#FF112233", false, "#FF000000", 2.5, 10.5, -20.0, 1920.0, 1080.0),
            (text.Text, rect.Fill!.Color, rect.IsVisible, rect.Stroke!.Color, rect.StrokeThickness, rect.X, rect.Y, rect.Width, rect.Height));

        Ok(clock, "setcountdown", "01:02:03", Render);
        Ok(clock, "settargetdatetime", " 2030-01-02 03:04:05 ", Render);
        Ok(clock, "clockstart", null, ClockStart);
        Ok(clock, "clockpause", null, ClockPause);
        Ok(clock, "clockstop", null, ClockStop);
        Assert.Equal((1, 2, 3, "2030-01-02 03:04:05"), (clock.CountdownHours, clock.CountdownMinutes, clock.CountdownSeconds, clock.TargetDateTime));

        Ok(ticker, "settickerspeed", "120", RenderFull);
        var file = d.File("ticker.txt");
        // Mixed CRLF and LF breaks are expected to collapse to single spaces, giving "a b c".
        File.WriteAllText(file, "a\r\nb\nc");
        Ok(ticker, "settickerfile", file, TickerContent);
        Assert.Equal((120.0, "File", "a b c"), (ticker.ScrollSpeed, ticker.TextSource, ticker.Text));
        // Switching back to inline text clears FilePath and sets both Text and PendingText.
        Ok(ticker, "settickerinline", "News", TickerContent);
        Assert.Equal(("Inline", null, "News", "News"), (ticker.TextSource, ticker.FilePath, ticker.Text, ticker.PendingText));

        var png = d.File("logo.png");
        File.WriteAllBytes(png, TempDir.Png);
        Ok(img, "setimage", png, RenderImage);
        Assert.Equal((png, new PixelSize(1, 1)), (img.ImagePath, img.ImageBitmap!.PixelSize));
    }

    [Fact]
    public void ControlCommands_BadValueChangesNothing()
    {
        var clock = new ClockElement { CountdownMinutes = 5 };
        // Sixty minutes is out of range, so the call fails and the earlier value of 5 must
        // survive; parsing fails before anything is assigned.
        Assert.False(ControlCommands.Execute(clock, "setcountdown", "00:60:00").Ok);
        Assert.Equal(5, clock.CountdownMinutes);
        Assert.StartsWith("unknown action", ControlCommands.Execute(clock, "explode", "1").Error);
    }

    [Fact]
    public void ClockTextFormatter_FormatsClocksAndCountdowns()
    {
        Assert.Equal("12:05:09 AM", ClockTextFormatter.FormatTimeOfDay(new DateTime(2024, 1, 1, 0, 5, 9), "12h", true, false));
        Assert.Equal("01:05:09 PM", ClockTextFormatter.FormatTimeOfDay(new DateTime(2024, 1, 1, 13, 5, 9), "12h", true, true));
        Assert.Equal("05:09", ClockTextFormatter.FormatTimeOfDay(new DateTime(2024, 1, 1, 13, 5, 9), "24h", false, true));
        // 90065 seconds is 25 h 1 min 5 s; the hour count does not wrap at 24.
        Assert.Equal("25:01:05", ClockTextFormatter.SecondsToHms(90065, true, false));

        Assert.Equal("0:00:00", ClockTextFormatter.FormatTargetCountdown("2000-01-01 00:00:00", true, false));
        Assert.Equal("00:00", ClockTextFormatter.FormatTargetCountdown("not a date", false, true));
        // Two hours and thirty seconds ahead, cut to whole seconds, so the 02:00 prefix holds
        // while the seconds drift during the test.
        var target = DateTime.Now.AddHours(2).AddSeconds(30).ToString("yyyy-MM-dd HH:mm:ss");
        Assert.StartsWith("02:00:", ClockTextFormatter.FormatTargetCountdown(target, true, true));

        var countdown = new ClockElement { ClockType = "CountdownValue", CountdownSeconds = 10 };
        countdown.ClockRunState = "Running";
        Assert.Equal("00:00:10", ClockTextFormatter.FormatClockElementLive(countdown));
        var stopwatch = new ClockElement { ClockType = "Stopwatch", ShowHours = false };
        Assert.Equal("00:00", ClockTextFormatter.FormatClockElementLive(stopwatch));
    }

    [Fact]
    public void TableLayout_SplitsBoundsWithSpacing()
    {
        // Widths 2:1 split 300 into 200 and 100, and four rows share 100 minus three 4-unit gaps,
        // so each row is 22 high. Cell (2,2) starts at x 10+200 and y 20+22+4, and its content
        // rect is inset by 4 on each side.
        var l = new TableLayout(new Rect(10, 20, 300, 100), 4, 2, [2, 1], 0, 4);
        Assert.Equal(new Rect(210, 46, 100, 22), l.CellBgRect(2, 2));
        Assert.Equal(new Rect(214, 50, 92, 14), l.CellRect(2, 2));
        Assert.Equal(new Rect(10, 42, 300, 4), l.HLineRect(1));
        // With zero column spacing the vertical line is a 2-wide strip centred on the boundary at
        // x 210.
        Assert.Equal(new Rect(209, 20, 2, 100), l.VLineRect(1));
        Assert.Equal((false, true), (l.HasColSpacing, l.HasRowSpacing));

        // Spacing too wide for the height is clamped so each of the 3 rows keeps 1 unit.
        var tight = new TableLayout(new Rect(0, 0, 90, 100), 3, 3, null, 0, 60);
        // The two gaps shrink to 48.5 each, so the rows sit at y 0, 49.5 and 99, each 1 high, and
        // 90 splits into three 30-wide columns.
        Assert.Equal(new Rect(30, 99, 30, 1), tight.CellRect(3, 2));
    }

    [Fact]
    public void CrashGuard_LogWritesAndRotates()
    {
        // The test uses the real log path, so any existing log is held in memory and written back
        // afterwards.
        var path = CrashGuard.LogPath;
        var kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            // The assertions below only hold if an oversized log is replaced by the next entry
            // instead of appended to.
            File.WriteAllText(path, new string('x', 1_000_001));
            CrashGuard.Run("Test", () => throw new InvalidOperationException("boom"));
            CrashGuard.Log("Bare", null);
            var lines = File.ReadAllLines(path);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[Test\] System.InvalidOperationException: boom", lines[0]);
            Assert.EndsWith("[Bare] (no exception object)", lines[^1]);
        }
        finally
        {
            if (kept is null) File.Delete(path); else File.WriteAllBytes(path, kept);
        }
    }
}

/*
 * Checks the template package format and the parser that reads it. TemplatePackage stores the
 * template JSON and embedded images in one zip. TemplateInstance.LoadTemplate turns such a package
 * into elements, tables and group settings. The parser test first saves the Template JSON into a
 * package, so image paths in it resolve to entries inside the zip.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Tests;

public class TemplateTests
{
    /// <summary>
    /// Runs under the headless app because LoadImage decodes the embedded PNG.
    /// </summary>
    [AvaloniaFact]
    public void Package_WriteThenRead_KeepsJsonAndEmbeddedImage()
    {
        using var d = new TempDir();
        var path = d.File("t.selreniatemplate");
        TemplatePackage.Save(path, "{\"a\":1}", [("images/logo.png", TempDir.Png)]);

        Assert.True(TemplatePackage.IsZip(path));
        Assert.Equal("{\"a\":1}", TemplatePackage.ReadJson(path));
        // The entry was stored with a forward slash but is read with a backslash, so lookups do
        // not depend on the separator.
        Assert.Equal(TempDir.Png, TemplatePackage.ReadImageBytes(path, @"images\logo.png"));

        // Rewriting the JSON must keep the image entry, and the last assertion shows no stray
        // temporary file is left beside the package.
        TemplatePackage.WriteJsonPreservingImages(path, "{\"a\":2}");
        Assert.Equal("{\"a\":2}", TemplatePackage.ReadJson(path));
        Assert.Equal(new PixelSize(1, 1), TemplatePackage.LoadImage(path, "images/logo.png")!.PixelSize);
        Assert.Null(TemplatePackage.LoadImage(path, "images/none.png"));
        Assert.Equal([path], Directory.GetFiles(d.Path));
    }

    const string Template = """
        {"canvas":{"width":1280,"height":720},"groups":[
         {"name":"Hidden","visible":false,"elements":[{"type":"rectangle","name":"Gone"}]},
         {"name":"G","AnimationIn":{"Type":"Fade","Duration":300},"elements":[
          {"type":"rectangle","name":"Box","position":{"x":10,"y":20.5},"size":{"width":100,"height":50},"CornerRadius":"8","CornerRadiusTopLeft":"0",
           "Rectangle.Fill":{"Brush":{"Type":"LinearGradient","Color":"#FF000000","EndPoint":"1,0","Stops":[{"Color":"#FFFFFFFF","Position":"1"},{"Color":"#FF00FF00"}]}}},
          {"type":"textblock","name":"Title","Text":"Hello","FontSize":"1.5e2","Visible":"False","AnimationIn":{"Type":"Wipe","Duration":100,"Delay":50}},
          {"type":"ticker","name":"News","TextWordWrapping":"Wrap","ScrollSpeed":"80"},
          {"type":"clock","name":"Clock","ClockType":"CountdownValue","CountdownMinutes":"5","ShowHours":"False","AutoStart":"True"},
          {"type":"image","name":"Logo","ImagePath":"images/logo.png"},
          {"type":"chart","name":"Chart","ChartDataAnimType":"Fade","ChartSeriesData":"1;2;x|3","ChartSourceKind":"Csv","ChartSourceLocation":"c.csv"},
          {"type":"table","name":"T","TableRows":"3","TableColumns":"2","TableColumnWidths":"100;x;50","TableHeaderRow":"False","TableAutoRefresh":"True"}]}]}
        """;

    [AvaloniaFact]
    public void Parser_ReadsATemplatePackage()
    {
        using var d = new TempDir();
        var path = d.File("show.selreniatemplate");
        TemplatePackage.Save(path, Template, [("images/logo.png", TempDir.Png)]);
        var t = new TemplateInstance();
        t.LoadTemplate(path);

        Assert.Equal((1280, 720, "show"), (t.CompositionWidth, t.CompositionHeight, t.Name));
        // The hidden group's element is dropped. The table goes to Tables rather than Elements.
        // One chart entry becomes a _data element placed before the chart itself.
        Assert.Equal(["Box", "Title", "News", "Clock", "Logo", "Chart_data", "Chart"], t.Elements.Select(e => e.Name));
        Assert.All(t.Elements, e => Assert.Equal("G", e.GroupName));

        var box = (RectangleElement)t.Elements[0];
        // CornerRadius gives the box 8, and CornerRadiusTopLeft overrides only that corner to 0,
        // so bottom-right stays 8.
        Assert.Equal((10, 20.5, 100, 50, 0, 8), (box.X, box.Y, box.Width, box.Height, box.CornerRadiusTopLeft, box.CornerRadiusBottomRight));
        Assert.True(box.Fill!.IsLinearGradient);
        // The stop with no Position sorts before the one at 1.
        Assert.Equal(["#FF00FF00", "#FFFFFFFF"], box.Fill.Stops.Select(s => s.Color));
        // The box has no animation of its own, so it takes the group's Fade of 300 and is marked
        // as using the group animation.
        Assert.Equal(("Fade", 300.0, true), (box.AnimationIn!.Type, box.AnimationIn.Duration, box.UseGroupAnimation));

        var title = (TextBlockElement)t.Elements[1];
        // FontSize accepts exponent notation (1.5e2 is 150), and with no fill given the text comes
        // out white.
        Assert.Equal(("Hello", 150.0, false, "#FFFFFFFF", "Wipe"), (title.Text, title.FontSize, title.IsVisible, title.Fill!.Color, title.AnimationIn!.Type));
        var news = (TickerElement)t.Elements[2];
        // The template asks for Wrap, but a ticker is expected to stay NoWrap.
        Assert.Equal((80.0, "NoWrap"), (news.ScrollSpeed, news.TextWordWrapping));
        Assert.StartsWith("VU Titler", news.Text);
        var clock = (ClockElement)t.Elements[3];
        Assert.Equal(("CountdownValue", 5, false, true), (clock.ClockType, clock.CountdownMinutes, clock.ShowHours, clock.AutoStart));
        Assert.Equal("05:00", ClockTextFormatter.FormatClockElementLive(clock));
        Assert.NotNull(((ImageElement)t.Elements[4]).ImageBitmap);

        var data = (ChartElement)t.Elements[5];
        var chart = (ChartElement)t.Elements[6];
        // The data layer's delay of 300 matches the group's animation duration.
        Assert.Equal((ChartLayer.Data, ChartLayer.Chrome, "Fade", 300.0), (data.Layer, chart.Layer, data.AnimationIn!.Type, data.AnimationIn.Delay));
        // | separates series and ; separates values; an unparsable value stays as a null gap.
        Assert.Equal(new List<List<double?>> { new() { 1, 2, null }, new() { 3 } }, chart.Series);
        Assert.Equal(("Csv", "c.csv"), (chart.Source.Kind, chart.Source.Location));

        var table = Assert.Single(t.Tables);
        Assert.Equal(("T", 3, 2, false, true), (table.Name, table.Rows, table.Columns, table.HeaderRow, table.Source.AutoRefresh));
        // Unlike chart values, an unparsable column width is dropped, leaving 100 and 50.
        Assert.Equal([100, 50], table.ColumnWidths);
    }
}

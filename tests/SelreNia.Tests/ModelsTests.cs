/*
 * Round-trips the app settings, the slideshow list and the template list through their Save and
 * Load methods. It also checks that broken or missing files load as defaults instead of throwing.
 * The settings test works on the real settings file under AppPaths.BaseDir, so it keeps that
 * file's bytes first and writes them back afterwards, or deletes the file if there was none.
 */
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Tests;

public class ModelsTests
{
    [Fact]
    public void AppSettings_LoadNeverThrows_AndSaveLoadRoundTrips()
    {
        var path = Path.Combine(AppPaths.BaseDir, "selrenia_settings.json");
        var kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            File.WriteAllText(path, "{ not json");
            // A settings file that is not valid JSON still loads, and falls back to port 5005.
            Assert.Equal(5005, AppSettings.Load().Port);

            new AppSettings
            {
                Port = 6000, WebPanelOn = true, AnimAutoSaveOnModuleChange = false, XmlFilePath = "show.selreniatemplate",
                DataSource = new DataSourceConfig { Kind = "Folder", Location = "/data", RefreshSeconds = 0.5 },
                BasicScoreboard = new BasicScoreboardSettings
                {
                    SelectedTemplate = "score",
                    Groups = [new() { GroupName = "Home \"A\"\\1\nx", ModuleName = "Txt" }, new() { GroupName = "Away" }],
                },
            }.Save();
            var s = AppSettings.Load();

            // The saved object never sets BackgroundIndex, yet 3 is expected back after loading.
            Assert.Equal((6000, true, false, "show.selreniatemplate", 3), (s.Port, s.WebPanelOn, s.AnimAutoSaveOnModuleChange, s.XmlFilePath, s.BackgroundIndex));
            Assert.Equal(("Folder", "/data", 0.5), (s.DataSource!.Kind, s.DataSource.Location, s.DataSource.RefreshSeconds));
            Assert.Equal("score", s.BasicScoreboard!.SelectedTemplate);
            // The group name holds quotes, a backslash and a newline and must come back unchanged;
            // the second group never set a module name, so it loads as null.
            Assert.Equal([("Home \"A\"\\1\nx", "Txt"), ("Away", null)], s.BasicScoreboard.Groups.Select(g => (g.GroupName, g.ModuleName)));
        }
        finally
        {
            if (kept is null) File.Delete(path); else File.WriteAllBytes(path, kept);
        }
    }

    [Fact]
    public void SlideShowAndTemplateLists_SaveThenLoad()
    {
        using var d = new TempDir();
        var show = d.File("a.selreniashow");
        new SlideShowList { Loop = true, Items = [new() { FilePath = "/p/1.png", FileName = "1.png", Minutes = 1, Seconds = 75, Transition = "Cut" }] }.Save(show);
        var loaded = SlideShowList.Load(show);
        Assert.True(loaded.Loop);
        var item = Assert.Single(loaded.Items);
        // Duration adds Minutes and Seconds: 1 minute plus 75 seconds gives 135 seconds, so
        // seconds above 59 are not cut off.
        Assert.Equal(("/p/1.png", "1.png", "Cut", TimeSpan.FromSeconds(135)), (item.FilePath, item.FileName, item.Transition, item.Duration));

        var list = d.File("a.vutemplatelist");
        new TemplateListFile { Entries = [new() { TemplatePath = "/t/x.selreniatemplate", ExcelRow = 4, DataSource = new DataSourceConfig { Kind = "Csv", Location = "/d.csv" } }] }.Save(list);
        var entry = Assert.Single(TemplateListFile.Load(list).Entries);
        Assert.Equal(("/t/x.selreniatemplate", 4, "Csv", "/d.csv"), (entry.TemplatePath, entry.ExcelRow, entry.DataSource.Kind, entry.DataSource.Location));

        File.WriteAllText(list, "[broken");
        // Malformed JSON and a file that does not exist both load as an empty list of entries.
        Assert.Empty(TemplateListFile.Load(list).Entries);
        Assert.Empty(TemplateListFile.Load(d.File("missing")).Entries);
    }
}

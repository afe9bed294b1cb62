/*
 * Tests reading data sources and feeding them into templates and tables. Each test writes its
 * input files into a TempDir that is removed on dispose, then goes through TemplateInstance,
 * DataSourceReader or TableDataRefresher and checks row and column counts and cells keyed by
 * 1-based (row, column). The xlsx is assembled part by part through TempDir.Zip, so the reader is
 * tested against hand-written sheet, relationship and shared-string XML.
 */
using System.Text;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Tests;

public class DataSourceTests
{
    /// <summary>
    /// The spreadsheetml namespace attribute that each hand-written part needs for its elements to
    /// be recognised.
    /// </summary>
    const string Ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";

    /// <summary>A workbook whose first sheet is not sheet1.xml, with shared (rich, phonetic), inline, number and boolean cells; the last row's cells carry no reference.</summary>
    static void WriteXlsx(string path, string name) => TempDir.Zip(path,
        ("xl/workbook.xml", $"<workbook {Ns} xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Live\" sheetId=\"1\" r:id=\"rId7\"/></sheets></workbook>"),
        ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId7\" Type=\"ws\" Target=\"worksheets/live.xml\"/></Relationships>"),
        ("xl/sharedStrings.xml", $"<sst {Ns}><si><t>Name</t><rPh sb=\"0\" eb=\"4\"><t>ネーム</t></rPh><phoneticPr fontId=\"1\"/></si><si><t>Score</t></si><si><r><t>An</t></r><r><t>n {name}</t></r></si></sst>"),
        ("xl/worksheets/live.xml", $"<worksheet {Ns}><sheetData>"
            + "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c></row>"
            + "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>2</v></c><c r=\"B2\"><v>42</v></c></row>"
            + "<row r=\"3\"><c t=\"inlineStr\"><is><t>Bo</t></is></c><c t=\"b\"><v>1</v></c></row>"
            + "</sheetData></worksheet>"));

    /// <summary>
    /// The header row's Name and Score must match the textblock names, so the phonetic run under
    /// Name must not be appended to the header text.
    /// </summary>
    [Fact]
    public async Task Xlsx_FeedsTemplateTextsRowByRow()
    {
        using var d = new TempDir();
        var path = d.File("data.xlsx");
        WriteXlsx(path, "Lee");
        var t = new TemplateInstance();
        t.LoadTemplateFromJson("""{"canvas":{"width":1920,"height":1080},"groups":[{"name":"G","elements":[{"type":"textblock","name":"Name"},{"type":"textblock","name":"Score"}]}]}""");

        await t.LoadDataSourceAsync(new DataSourceConfig { Kind = "Xlsx", Location = path });

        string Texts() => string.Join("|", t.Elements.OfType<TextBlockElement>().Select(e => e.Text));
        // "Ann Lee" is built from the two rich-text runs "An" and "n Lee"; 42 is a plain number
        // cell with no type.
        Assert.Equal("Ann Lee|42", Texts());
        Assert.True(t.NextRow());
        // Row 3's cells have no r attribute, yet still land in columns A and B by position; the
        // boolean 1 reads as TRUE.
        Assert.Equal("Bo|TRUE", Texts());
        Assert.False(t.NextRow());
    }

    [Fact]
    public async Task LocalCsv_SemicolonsAndQuotedFields()
    {
        using var d = new TempDir();
        var path = d.File("data.csv");
        // Semicolon-separated, with CRLF line ends, a quoted field holding a semicolon, doubled
        // quotes and a bare LF inside quotes.
        File.WriteAllText(path, "Name;Note\r\n\"Smith; J.\";\"say \"\"hi\"\"\nok\"\r\n;x\r\n", Encoding.UTF8);

        var (rows, cols, cells, stamp) = await DataSourceReader.ReadAsync(new DataSourceConfig { Kind = "Csv", Location = path });

        // The LF inside the quoted field stays in the cell and does not start a row, so there are
        // 3 rows and not 4.
        Assert.Equal((3, 2), (rows, cols));
        Assert.Equal("Name", cells[(1, 1)]);
        Assert.Equal("Smith; J.", cells[(2, 1)]);
        Assert.Equal("say \"hi\"\nok", cells[(2, 2)]);
        // An empty field leaves no entry at all rather than an empty string.
        Assert.False(cells.ContainsKey((3, 1)));
        Assert.Equal("x", cells[(3, 2)]);
        // The read must report the same stamp as a probe of the unchanged file, since
        // TableRefresher_ProbesThenAppliesOnlyChanges relies on stamps to see whether anything
        // changed.
        Assert.Equal((await DataSourceReader.ProbeAsync(new DataSourceConfig { Kind = "Csv", Location = path })).Stamp, stamp);
    }

    [Fact]
    public async Task Folder_NewestFileWinsAndIsFollowed()
    {
        using var d = new TempDir();
        var config = new DataSourceConfig { Kind = "Folder", Location = d.Path };
        // An empty folder reads as 0 rows and 0 columns and probes as unavailable.
        Assert.Equal((0, 0, ""), await Read());
        Assert.False((await DataSourceReader.ProbeAsync(config)).Available);

        // "old" sorts after "new", so only the times can make the newer file win.
        var old = d.File("old.csv");
        File.WriteAllText(old, "Name\nOld\n");
        // LF-only line ends work too: a header and one data row give 2 rows and 1 column.
        var (rows, cols, first) = await Read();
        Assert.Equal((2, 1, "Old"), (rows, cols, first));
        // Both the creation and the write time are moved an hour back, so new.xlsx is newer by
        // either.
        File.SetCreationTimeUtc(old, DateTime.UtcNow.AddHours(-1));
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-1));

        WriteXlsx(d.File("new.xlsx"), "New");
        // The xlsx now wins: 3 rows, 2 columns, and cell (2,1) reads "Ann New".
        Assert.Equal((3, 2, "Ann New"), await Read());
        Assert.Equal(d.File("new.xlsx"), DataSourceReader.ResolveFolderFile(d.Path));

        async Task<(int, int, string)> Read()
        {
            var r = await DataSourceReader.ReadAsync(config);
            return (r.Rows, r.Cols, r.Cells.GetValueOrDefault((2, 1), ""));
        }
    }

    [Fact]
    public async Task TableRefresher_ProbesThenAppliesOnlyChanges()
    {
        using var d = new TempDir();
        var csv = d.File("table.csv");
        File.WriteAllText(csv, "H1,H2\na,b\nc,d\n");
        // The table starts with Rows = 1 and text elements only for row 2; the refresh sets Rows
        // from the data, here 2 rows after the header.
        var table = new TableInfo { Name = "T", Rows = 1, Columns = 2, Width = 200, Height = 100, Source = new DataSourceConfig { Kind = "Csv", Location = csv } };
        var els = new List<VisualElement> { new TextBlockElement { Name = "T-txt-A2" }, new TextBlockElement { Name = "T-txt-B2" } };
        string Texts() => string.Join("|", els.OfType<TextBlockElement>().Select(e => e.Name + "=" + e.Text));

        // The first round applies the data and adds A3 and B3; a second round with the file
        // unchanged reports false.
        Assert.True(await Round());
        Assert.Equal(2, table.Rows);
        Assert.Equal("T-txt-A2=a|T-txt-A3=c|T-txt-B2=b|T-txt-B3=d", Texts());
        Assert.False(await Round());

        // With one data row left, the row 3 elements are removed again.
        File.WriteAllText(csv, "H1,H2\nz,y\n");
        Assert.True(await Round());
        Assert.Equal("T-txt-A2=z|T-txt-B2=y", Texts());

        File.Delete(csv);
        // A deleted file applies nothing and the round reports false.
        Assert.False(await Round());

        // Each round starts a new refresh round before refreshing; onlyIfChanged makes the
        // refresher skip data whose stamp has not changed.
        Task<bool> Round()
        {
            DataSourceReader.BeginRefreshRound();
            return TableDataRefresher.RefreshAsync(table, els, onlyIfChanged: true);
        }
    }
}

/*
 * Reads the first worksheet of a workbook into a sparse grid of non-empty text cells, then serves
 * that grid as a sequence of data rows. The static ReadSheetMatrix copies the file into memory,
 * finds the first sheet through workbook.xml and its relationships, and decodes each cell against
 * the shared-string table. Its Cells result is passed to LoadMatrix, which builds the per-row
 * store and the column-name map. After loading, SetRow, MoveNext and MovePrevious move a 1-based
 * CurrentRow over the data region, GetCurrentRowData reads that row by column name, and Search and
 * RowLabel scan the same store. Dispose clears all loaded state and is also called at the start of
 * every load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace SelreNia.Services;

/// <summary>
/// Supplies text rows from a workbook. Reading is done straight from the
/// workbook's XML parts (<c>xl/sharedStrings.xml</c> plus the first sheet),
/// with the file opened read-only and shared, so it also works while another
/// program has the file open.
/// </summary>
public class ExcelReaderService : IDisposable
{
    /// <summary>
    /// Maps a column name to its 1-based sheet column; when two headers trim to the same name, the
    /// higher column is added later and wins.
    /// </summary>
    private readonly Dictionary<string, int> _columnMap = new();
    /// <summary>
    /// Sparse store keyed by absolute sheet row, then column; only non-empty values with positive
    /// indices are kept.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, string>> _cells = new();
    /// <summary>
    /// Highest absolute row holding a value; after a load it is never below _dataStartRow - 1, so
    /// TotalRows is never negative.
    /// </summary>
    private int _lastDataRow;
    private int _dataStartRow = 2;
    private bool _loaded;

    /// <summary>
    /// 1-based over the data region, not the sheet; 0 means no row is selected.
    /// </summary>
    public int CurrentRow { get; private set; }
    /// <summary>
    /// Blank rows inside the range still count, e.g. a header plus values down to sheet row 10
    /// gives 10 - 2 + 1 = 9 rows.
    /// </summary>
    public int TotalRows => _lastDataRow - _dataStartRow + 1;
    /// <summary>
    /// Stays false after a load that found no data rows, even though _loaded is set.
    /// </summary>
    public bool IsLoaded => _loaded && _lastDataRow >= _dataStartRow;

    /// <summary>
    /// Loads a sheet grid. With a header row, columns are named by the trimmed
    /// text of the first row; without one, they are named Column1, Column2, ...
    /// </summary>
    public void LoadMatrix(Dictionary<(int Row, int Column), string> cells, bool hasHeaderRow = true)
    {
        // Clears the previous load, because _lastDataRow only ever grows by max and the maps would
        // otherwise keep stale entries.
        Dispose();
        _dataStartRow = hasHeaderRow ? 2 : 1;

        var maxColumn = 0;
        foreach (var (key, value) in cells)
        {
            // Empty values are skipped so they neither create a row entry nor widen _lastDataRow
            // or maxColumn.
            if (string.IsNullOrEmpty(value)) continue;
            var (row, column) = key;
            if (row <= 0 || column <= 0) continue;
            if (!_cells.TryGetValue(row, out var rowCells))
            {
                rowCells = new Dictionary<int, string>();
                _cells[row] = rowCells;
            }
            rowCells[column] = value;
            if (row > _lastDataRow) _lastDataRow = row;
            if (column > maxColumn) maxColumn = column;
        }

        if (hasHeaderRow)
        {
            if (_cells.TryGetValue(1, out var headerRow))
            {
                // A header that is blank after trimming gives its column no name, so that column
                // never appears in GetCurrentRowData.
                foreach (var (column, raw) in headerRow.OrderBy(kv => kv.Key))
                {
                    var name = raw.Trim();
                    if (!string.IsNullOrEmpty(name))
                        _columnMap[name] = column;
                }
            }
        }
        else
        {
            // Names run up to the widest non-empty column in any row, e.g. maxColumn 3 gives
            // Column1, Column2 and Column3.
            for (int i = 1; i <= maxColumn; i++)
                _columnMap[$"Column{i}"] = i;
        }

        // With a header row and an empty grid, _lastDataRow is 0 and TotalRows would be -1;
        // raising it to 1 makes TotalRows 0.
        if (_lastDataRow < _dataStartRow)
            _lastDataRow = _dataStartRow - 1;

        CurrentRow = TotalRows > 0 ? 1 : 0;
        _loaded = true;
    }

    public void SetRow(int row)
    {
        // Needed because Math.Clamp throws when max is below min, which a TotalRows of 0 would
        // cause.
        if (TotalRows <= 0)
        {
            CurrentRow = 0;
            return;
        }
        // With 9 rows, SetRow(15) selects 9 and SetRow(-2) selects 1.
        CurrentRow = Math.Clamp(row, 1, TotalRows);
    }

    /// <summary>
    /// Returns the row as a column-name → value dictionary, with carriage
    /// returns (lone or in CRLF pairs) normalised to newlines.
    /// </summary>
    public Dictionary<string, string> GetCurrentRowData()
    {
        var values = new Dictionary<string, string>();
        if (CurrentRow <= 0) return values;

        // Converts to a sheet row: with a header, CurrentRow 1 is sheet row 2.
        var absoluteRow = _dataStartRow + CurrentRow - 1;
        _cells.TryGetValue(absoluteRow, out var rowCells);
        // Every mapped column gets a key and absent cells read as "", so callers always see the
        // same key set, even for a blank row.
        foreach (var (columnName, columnIndex) in _columnMap)
        {
            var raw = rowCells?.TryGetValue(columnIndex, out var value) == true ? value : "";
            // CRLF is replaced first so each pair becomes one newline, not two.
            var normalized = raw.Replace("\r\n", "\n").Replace("\r", "\n");
            values[columnName] = normalized;
        }
        return values;
    }

    public bool MoveNext()
    {
        // Returns false and leaves CurrentRow unchanged at the last row, and always when there are
        // no rows.
        if (CurrentRow >= TotalRows) return false;
        CurrentRow++;
        return true;
    }

    public bool MovePrevious()
    {
        if (CurrentRow <= 1) return false;
        CurrentRow--;
        return true;
    }

    /// <summary>
    /// Finds sheet rows whose text contains every whitespace-separated token of
    /// the query. Matching is case-insensitive and ignores diacritics. The
    /// returned row is 1-based over the data region, as used by SetRow.
    /// </summary>
    public List<RowMatch> Search(string query, int limit = 200)
    {
        var results = new List<RowMatch>();
        if (!IsLoaded)
            return results;

        // The query is folded the same way as the cells; because every whitespace character
        // becomes a space, splitting on ' ' also separates tab- or newline-delimited tokens.
        var tokens = FoldForSearch(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return results;

        // The scan stops once limit results are collected.
        for (int r = 1; r <= TotalRows && results.Count < limit; r++)
        {
            // Rows with no stored cells cannot match.
            if (!_cells.TryGetValue(_dataStartRow + r - 1, out var rowCells))
                continue;

            var folded = rowCells.ToDictionary(kv => kv.Key, kv => FoldForSearch(kv.Value));

            // Tokens may be found in different cells, e.g. "red box" matches a row with "Red" in
            // column 1 and "boxes" in column 4.
            var everyTokenFound = tokens.All(t => folded.Values.Any(v => v.Contains(t, StringComparison.OrdinalIgnoreCase)));
            if (!everyTokenFound)
                continue;

            // The anchor is the leftmost cell containing any token; First cannot fail because the
            // check above guarantees at least one such cell.
            var anchorColumn = folded.OrderBy(kv => kv.Key)
                .First(kv => tokens.Any(t => kv.Value.Contains(t, StringComparison.OrdinalIgnoreCase))).Key;
            // r is relative to the data region, so it can be passed straight to SetRow.
            results.Add(new RowMatch(r, RowLabel(rowCells, anchorColumn)));
        }
        return results;
    }

    /// <summary>List label for any sheet row, 1-based over the data region.</summary>
    public string RowLabel(int row)
        => row < 1 || row > TotalRows || !_cells.TryGetValue(_dataStartRow + row - 1, out var r) ? "" : RowLabel(r, 0);

    /// <summary>
    /// A row's first three cells, plus the matched cell when it lies further
    /// right, joined into one line. Internal line breaks are flattened to spaces.
    /// </summary>
    private static string RowLabel(Dictionary<int, string> rowCells, int anchorColumn)
    {
        // Takes the first three stored columns, which skip empty cells, e.g. cells in columns 2,
        // 4, 5 and 7 with anchor 7 give columns 2, 4, 5 and 7; the public overload passes anchor
        // 0, so nothing is added.
        var columns = rowCells.Keys.OrderBy(c => c).Take(3).ToList();
        if (anchorColumn > 0 && !columns.Contains(anchorColumn))
            columns.Add(anchorColumn);
        return string.Join(" · ", columns.Select(c => rowCells[c].Replace("\r", " ").Replace("\n", " ").Trim()));
    }

    public readonly record struct RowMatch(int Row, string Label);

    /// <summary>
    /// Lowercases, strips combining marks, and folds Unicode whitespace to
    /// plain spaces.
    /// </summary>
    private static string FoldForSearch(string text)
    {
        var stripped = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(stripped.Length);
        foreach (var c in stripped)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            // Invariant lowercasing keeps the result independent of the current culture.
            sb.Append(char.IsWhiteSpace(c) ? ' ' : char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    public void Dispose()
    {
        // Resets to the unloaded state only; the instance can be loaded again with LoadMatrix.
        _columnMap.Clear();
        _cells.Clear();
        CurrentRow = 0;
        _lastDataRow = 0;
        _loaded = false;
    }

    /// <summary>
    /// Reads the first sheet's cell grid straight from the workbook's XML
    /// parts. Shared string values are returned verbatim, so embedded line
    /// breaks survive.
    /// </summary>
    public static (int LastRow, int LastColumn, Dictionary<(int Row, int Column), string> Cells) ReadSheetMatrix(string xlsxPath)
    {
        var cells = new Dictionary<(int Row, int Column), string>();
        int lastRow = 0;
        int lastColumn = 0;

        byte[] archiveBytes;
        // FileShare.ReadWrite lets the open succeed while another process has the file open for
        // writing; copying it into memory closes the file before parsing begins.
        using (var source = new FileStream(xlsxPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var buffer = new MemoryStream())
        {
            source.CopyTo(buffer);
            archiveBytes = buffer.ToArray();
        }

        using var archiveStream = new MemoryStream(archiveBytes);
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read);

        // Shared strings are read first because string cells refer to them by index.
        var sharedStrings = ReadSharedStrings(archive);
        // Falls back to the conventional sheet path when the workbook or its relationships cannot
        // be resolved, and again below if the resolved entry is missing.
        var sheetPath = ResolveFirstSheetPath(archive) ?? "xl/worksheets/sheet1.xml";
        var sheetEntry = archive.GetEntry(sheetPath) ?? archive.GetEntry("xl/worksheets/sheet1.xml");
        if (sheetEntry == null)
            return (0, 0, cells);

        using var sheetStream = sheetEntry.Open();
        using var reader = XmlReader.Create(sheetStream);
        int rowIndex = 0, columnIndex = 0;
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element) continue;

            // A row's r attribute sets the row for cells that have no reference of their own; a
            // missing or unparsable one advances by one from the previous row. Such cells take the
            // column after the previous cell in the row.
            if (reader.LocalName == "row")
            {
                var rowAttribute = reader.GetAttribute("r");
                rowIndex = rowAttribute != null && int.TryParse(rowAttribute, out var parsedRow)
                    ? parsedRow : rowIndex + 1;
                columnIndex = 0;
                continue;
            }

            if (reader.LocalName != "c") continue;

            var cellRef = reader.GetAttribute("r");
            var cellType = reader.GetAttribute("t");
            int colIndex = columnIndex = cellRef != null ? ColumnFromRef(cellRef) : columnIndex + 1;
            int rIndex = cellRef != null ? RowFromRef(cellRef) : rowIndex;

            // Reading the cell through its own subtree keeps the value scan
            // inside the cell.
            using var cellReader = reader.ReadSubtree();
            var value = ReadCellValue(cellReader, cellType, sharedStrings);
            // Empty values are dropped, matching what LoadMatrix keeps.
            if (colIndex > 0 && rIndex > 0 && !string.IsNullOrEmpty(value))
            {
                cells[(rIndex, colIndex)] = value;
                if (rIndex > lastRow) lastRow = rIndex;
                if (colIndex > lastColumn) lastColumn = colIndex;
            }
        }

        return (lastRow, lastColumn, cells);
    }

    private static List<string> ReadSharedStrings(ZipArchive archive)
    {
        var result = new List<string>();
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry == null) return result;

        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream);
        while (reader.Read())
        {
            // Each si element is one shared string; its position in the list is the index that
            // string cells store.
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "si") continue;

            using var itemReader = reader.ReadSubtree();
            var sb = new StringBuilder();
            while (itemReader.Read())
            {
                // A rich-text item has several runs, each with its own t element, and their texts
                // are concatenated.
                if (itemReader.NodeType == XmlNodeType.Element && itemReader.LocalName == "t")
                    sb.Append(itemReader.ReadElementContentAsString());
                // A phonetic guide (rPh, e.g. furigana) is a reading hint, not cell text; it is passed
                // over whole, also when reading a t has just left the reader on it.
                while (itemReader.NodeType == XmlNodeType.Element && itemReader.LocalName == "rPh") itemReader.Skip();
            }
            result.Add(sb.ToString());
        }
        return result;
    }

    private static string? ResolveFirstSheetPath(ZipArchive archive)
    {
        var workbookEntry = archive.GetEntry("xl/workbook.xml");
        if (workbookEntry == null) return null;

        string? relationshipId = null;
        using (var stream = workbookEntry.Open())
        using (var reader = XmlReader.Create(stream))
        {
            while (reader.Read())
            {
                // Only the first sheet element in workbook order is used.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheet")
                {
                    // Tries the namespaced lookup first, then the literal qualified name.
                    relationshipId = reader.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
                        ?? reader.GetAttribute("r:id");
                    break;
                }
            }
        }

        if (string.IsNullOrEmpty(relationshipId)) return null;

        var relsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels");
        if (relsEntry == null) return null;

        using var relsStream = relsEntry.Open();
        using var relsReader = XmlReader.Create(relsStream);
        while (relsReader.Read())
        {
            if (relsReader.NodeType != XmlNodeType.Element || relsReader.LocalName != "Relationship") continue;

            var id = relsReader.GetAttribute("Id");
            var target = relsReader.GetAttribute("Target");
            if (id == relationshipId && !string.IsNullOrEmpty(target))
            {
                // A leading slash marks a package-absolute path; other targets are relative to
                // xl/, e.g. "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
                target = target.Replace('\\', '/');
                if (target.StartsWith("/")) return target.TrimStart('/');
                if (target.StartsWith("xl/")) return target;
                return "xl/" + target;
            }
        }
        return null;
    }

    private static string ReadCellValue(XmlReader cellReader, string? cellType, List<string> sharedStrings)
    {
        string rawValue = "";
        while (cellReader.Read())
        {
            if (cellReader.NodeType != XmlNodeType.Element) continue;

            // v holds ordinary values and t holds inline strings; if several appear, the last one
            // read wins.
            if (cellReader.LocalName == "v" || cellReader.LocalName == "t")
                rawValue = cellReader.ReadElementContentAsString();
        }

        // A non-numeric or out-of-range index falls through and returns the raw text.
        if (cellType == "s" && int.TryParse(rawValue, out var idx) && idx >= 0 && idx < sharedStrings.Count)
            return sharedStrings[idx];

        // Boolean cells store 1 or 0.
        if (cellType == "b")
            return rawValue == "1" ? "TRUE" : "FALSE";

        // Numbers and dates come back as stored text, with no formatting applied.
        return rawValue;
    }

    /// <summary>Converts an A1-style reference like "AB12" to its 1-based column index.</summary>
    private static int ColumnFromRef(string cellRef)
    {
        int col = 0;
        foreach (var ch in cellRef)
        {
            // Base 26 with no zero digit: "AB12" gives A = 1, then 1 × 26 + 2 = 28; the loop stops
            // at the first non-letter.
            if (ch >= 'A' && ch <= 'Z') col = col * 26 + (ch - 'A' + 1);
            else if (ch >= 'a' && ch <= 'z') col = col * 26 + (ch - 'a' + 1);
            else break;
        }
        return col;
    }

    private static int RowFromRef(string cellRef)
    {
        // Skips to the first digit, so "AB12" parses "12"; a reference with no digits or with
        // trailing non-digits gives 0.
        int i = 0;
        while (i < cellRef.Length && !char.IsDigit(cellRef[i])) i++;
        return i < cellRef.Length && int.TryParse(cellRef[i..], out var r) ? r : 0;
    }
}

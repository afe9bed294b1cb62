/*
 * Turns the first worksheet of an .xlsx package into a sparse (row, column) → text map, then
 * serves it as a list of data rows you can move through. ReadSheetMatrix loads the package into
 * memory and reads the shared-string table. It follows workbook.xml and its relationships to the
 * first sheet, falling back to xl/worksheets/sheet1.xml, and decodes each cell through
 * ReadCellValue. Its matrix has the shape LoadMatrix takes; LoadMatrix resets earlier state,
 * indexes the cells and builds the column-name map. SetRow, MoveNext and MovePrevious then move
 * CurrentRow, a 1-based data-row index, and GetCurrentRowData reads that row through the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace SelreNia.Services;

/// <summary>
/// Reads XLSX sheets as text matrices (row major, 1-based A1-style references). No Excel,
/// no COM; streams are buffered because ZipArchive can require seekable input.
/// </summary>
public class ExcelReaderService : IDisposable
{
    /// <summary>
    /// Maps header text (or ColumnN) to a 1-based sheet column. Only names in this map reach
    /// GetCurrentRowData, so in header mode a column with blank header text is never returned.
    /// </summary>
    private readonly Dictionary<string, int> _columnMap = new();
    /// <summary>
    /// Sparse store of sheet row → (column → text), holding only non-empty cells at positive
    /// coordinates.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, string>> _cells = new();

    private int _dataStartRow = 2;   // Row of first data after the header
    private int _lastDataRow;
    private bool _loaded;

    public int CurrentRow { get; private set; }
    /// <summary>
    /// Counts every sheet row from the first data row through the last non-empty one, gaps
    /// included. For example, header mode with cells in rows 1, 2 and 5 gives 5 - 2 + 1 = 4.
    /// </summary>
    public int TotalRows => _lastDataRow - _dataStartRow + 1;
    public bool IsLoaded => _loaded && _lastDataRow >= _dataStartRow;

    /// <summary>
    /// With headerRow, row 1 maps its trimmed, non-empty header texts to their columns.
    /// Without a header row, every column is keyed Column1, Column2, ... and data
    /// starts at row 1.
    /// </summary>
    public void LoadMatrix(Dictionary<(int Row, int Col), string> matrix, bool headerRow = true)
    {
        // Clears cells, map and position first so a second load does not merge with the first.
        Dispose();
        _dataStartRow = headerRow ? 2 : 1;

        int maxCol = 0;
        foreach (var kv in matrix)
        {
            // Empty cells are dropped, so they neither create rows nor raise _lastDataRow or
            // maxCol.
            if (string.IsNullOrEmpty(kv.Value))
            {
                continue;
            }
            var (row, col) = kv.Key;
            if (row <= 0 || col <= 0)
            {
                continue;
            }
            if (!_cells.TryGetValue(row, out var rowCells))
            {
                rowCells = new Dictionary<int, string>();
                _cells[row] = rowCells;
            }
            rowCells[col] = kv.Value;
            if (row > _lastDataRow)
            {
                _lastDataRow = row;
            }
            if (col > maxCol)
            {
                maxCol = col;
            }
        }

        if (headerRow)
        {
            if (_cells.TryGetValue(1, out var header))
            {
                // Walks header cells by ascending column, so when two headers trim to the same
                // name, the rightmost column wins.
                foreach (var kv in header.OrderBy(k => k.Key))
                {
                    var name = kv.Value.Trim();
                    if (name.Length > 0)
                    {
                        _columnMap[name] = kv.Key;
                    }
                }
            }
        }
        else
        {
            // maxCol spans all rows, so keys run Column1..ColumnN even where some rows are
            // shorter.
            for (int c = 1; c <= maxCol; c++)
            {
                _columnMap[$"Column{c}"] = c;
            }
        }
        // Caps the row count at zero when no data rows exist. For a header-only sheet _lastDataRow
        // stays 1 against a start of 2; an empty matrix in header mode moves 0 up to 1. Either way
        // TotalRows is 0.
        if (_lastDataRow < _dataStartRow)
        {
            _lastDataRow = _dataStartRow - 1;
        }
        // 0 means no current row, which GetCurrentRowData answers with an empty dictionary.
        CurrentRow = TotalRows > 0 ? 1 : 0;
        _loaded = true;
    }

    public void SetRow(int row)
    {
        if (TotalRows <= 0)
        {
            CurrentRow = 0;
            return;
        }
        // With 5 rows, SetRow(9) lands on 5 and SetRow(-3) on 1.
        CurrentRow = Math.Clamp(row, 1, TotalRows);
    }

    public Dictionary<string, string> GetCurrentRowData()
    {
        var result = new Dictionary<string, string>();
        if (CurrentRow <= 0)
        {
            return result;
        }
        // Converts the data index to a sheet row: in header mode CurrentRow 1 reads sheet row 2.
        int sheetRow = _dataStartRow + CurrentRow - 1;
        // A row with no stored cells leaves rowCells null, so every mapped column comes back as
        // "".
        _cells.TryGetValue(sheetRow, out var rowCells);
        foreach (var kv in _columnMap)
        {
            string value = rowCells != null && rowCells.TryGetValue(kv.Value, out var s) ? s : "";
            // CRLF is replaced before a lone CR, so "a\r\nb" becomes "a\nb" rather than two
            // newlines.
            value = value.Replace("\r\n", "\n").Replace("\r", "\n");
            result[kv.Key] = value;
        }
        return result;
    }

    public bool MoveNext()
    {
        if (CurrentRow < TotalRows)
        {
            CurrentRow++;
            return true;
        }
        return false;
    }

    public bool MovePrevious()
    {
        if (CurrentRow > 1)
        {
            CurrentRow--;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only clears in-memory state. _dataStartRow is kept until LoadMatrix sets it again.
    /// </summary>
    public void Dispose()
    {
        _columnMap.Clear();
        _cells.Clear();
        CurrentRow = 0;
        _lastDataRow = 0;
        _loaded = false;
    }

    /// <summary>
    /// Reads the first worksheet as a row-major matrix (A1-style positions).
    /// </summary>
    public static (int Rows, int Cols, Dictionary<(int Row, int Col), string> Matrix) ReadSheetMatrix(string xlsxPath)
    {
        var matrix = new Dictionary<(int Row, int Col), string>();
        int maxRow = 0;
        int maxCol = 0;
        byte[] bytes;
        // FileShare.ReadWrite lets the file be read while another process still has it open for
        // writing.
        using (var original = new FileStream(xlsxPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var source = new MemoryStream())
        {
            original.CopyTo(source);
            bytes = source.ToArray();
        }
        using var stream = new MemoryStream(bytes);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var sharedStrings = ReadSharedStrings(archive);
        string? sheetPath = ResolveFirstSheetPath(archive);
        var sheetEntry = sheetPath != null ? archive.GetEntry(sheetPath) : null;
        // Covers a missing workbook.xml, a missing relationship, or a resolved path with no
        // matching entry.
        sheetEntry ??= archive.GetEntry("xl/worksheets/sheet1.xml");
        if (sheetEntry == null)
        {
            return (0, 0, matrix);
        }

        using var sheetStream = sheetEntry.Open();
        using var reader = XmlReader.Create(sheetStream);
        int currentRow = 0, currentCol = 0;
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }
            if (reader.LocalName == "row")
            {
                // r is the spreadsheet row number; without it the row follows the previous one
                string? rVal = reader.GetAttribute("r");
                // For example, a row without r that follows row 4 becomes row 5.
                currentRow = rVal != null && int.TryParse(rVal, out int r) ? r : currentRow + 1;
                currentCol = 0;
            }
            else if (reader.LocalName == "c")
            {
                string? refAttr = reader.GetAttribute("r");
                string? typeAttr = reader.GetAttribute("t");
                // A cell without an r reference takes the column after the previous cell in the row.
                int col = currentCol = refAttr != null ? ColumnFromRef(refAttr) : currentCol + 1;
                // The cell's own reference decides its row, so "C7" gives column 3 and row 7.
                int row = refAttr != null ? RowFromRef(refAttr) : currentRow;
                // The subtree limits ReadCellValue to this cell. Disposing it leaves the outer
                // reader on the cell's end tag.
                using var cellSub = reader.ReadSubtree();
                string? value = ReadCellValue(cellSub, typeAttr, sharedStrings);
                // Only non-empty values are stored, so the returned Rows and Cols are the largest
                // coordinates of stored cells, not counts.
                if (col > 0 && row > 0 && !string.IsNullOrEmpty(value))
                {
                    matrix[(row, col)] = value;
                    if (row > maxRow)
                    {
                        maxRow = row;
                    }
                    if (col > maxCol)
                    {
                        maxCol = col;
                    }
                }
            }
        }
        return (maxRow, maxCol, matrix);
    }

    /// <summary>
    /// Builds the table in document order so a cell's index picks its text. Without
    /// xl/sharedStrings.xml the list is empty.
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive archive)
    {
        var result = new List<string>();
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry == null)
        {
            return result;
        }
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream);
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si")
            {
                // All t elements inside one si are joined, so rich-text runs come back as a single
                // string. Phonetic reading blocks (rPh) are skipped.
                using var sub = reader.ReadSubtree();
                var sb = new StringBuilder();
                // Each branch advances the reader: ReadElementContentAsString and Skip move past
                // an element, and Read moves one node, so the loop reaches EOF.
                while (!sub.EOF)
                {
                    if (sub.NodeType == XmlNodeType.Element && sub.LocalName == "t")
                    {
                        sb.Append(sub.ReadElementContentAsString());
                    }
                    else if (sub.NodeType == XmlNodeType.Element && sub.LocalName == "rPh")
                    {
                        sub.Skip();
                    }
                    else
                    {
                        sub.Read();
                    }
                }
                result.Add(sb.ToString());
            }
        }
        return result;
    }

    /// <summary>
    /// Takes the first sheet element in workbook.xml, reads its relationship id, then finds that
    /// id's Target in workbook.xml.rels. Any missing step returns null.
    /// </summary>
    private static string? ResolveFirstSheetPath(ZipArchive archive)
    {
        var wbEntry = archive.GetEntry("xl/workbook.xml");
        if (wbEntry == null)
        {
            return null;
        }
        string? relId = null;
        using (var stream = wbEntry.Open())
        using (var reader = XmlReader.Create(stream))
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheet")
                {
                    relId = reader.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
                        ?? reader.GetAttribute("r:id");
                    break;
                }
            }
        }
        if (string.IsNullOrEmpty(relId))
        {
            return null;
        }

        var relsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels");
        if (relsEntry == null)
        {
            return null;
        }
        using (var stream = relsEntry.Open())
        using (var reader = XmlReader.Create(stream))
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Relationship")
                {
                    string? id = reader.GetAttribute("Id");
                    string? target = reader.GetAttribute("Target");
                    if (id == relId && !string.IsNullOrEmpty(target))
                    {
                        // Turns targets into archive entry names: "/xl/worksheets/sheet2.xml"
                        // loses its leading slash, "worksheets/sheet2.xml" gains the xl/ prefix,
                        // and names already starting with xl/ are kept.
                        target = target.Replace('\\', '/');
                        if (target.StartsWith("/"))
                        {
                            return target.TrimStart('/');
                        }
                        return target.StartsWith("xl/") ? target : "xl/" + target;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Keeps the text of the last v or t element, so a formula cell yields its cached v and an
    /// inline string its t. A shared-string index outside the table returns the raw text; index 3
    /// with two strings returns "3". Booleans map "1" to TRUE and anything else to FALSE. Numbers
    /// and other types come back as stored, unformatted.
    /// </summary>
    private static string? ReadCellValue(XmlReader reader, string? typeAttr, List<string> sharedStrings)
    {
        string value = "";
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }
            if (reader.LocalName == "v" || reader.LocalName == "t")
            {
                value = reader.ReadElementContentAsString();
            }
        }
        if (typeAttr == "s" && int.TryParse(value, out int idx) && idx >= 0 && idx < sharedStrings.Count)
        {
            return sharedStrings[idx];
        }
        if (typeAttr == "b")
        {
            return value == "1" ? "TRUE" : "FALSE";
        }
        return value;
    }

    private static int ColumnFromRef(string refText)
    {
        int col = 0;
        foreach (char ch in refText)
        {
            if (ch is >= 'A' and <= 'Z')
            {
                // Letters form a base-26 number with A = 1, so "AB" gives 1 * 26 + 2 = 28. A
                // reference starting with a non-letter gives 0, and the caller then drops the
                // cell.
                col = col * 26 + (ch - 'A' + 1);
            }
            else if (ch is >= 'a' and <= 'z')
            {
                col = col * 26 + (ch - 'a' + 1);
            }
            else
            {
                break;
            }
        }
        return col;
    }

    private static int RowFromRef(string refText)
    {
        int i = 0;
        while (i < refText.Length && !char.IsDigit(refText[i]))
        {
            i++;
        }
        // Parses from the first digit: "AB12" gives 12, and no digit or an unparsable tail gives
        // 0.
        return i < refText.Length && int.TryParse(refText[i..], out int row) ? row : 0;
    }
}

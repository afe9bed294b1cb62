/*
 * Builds and parses the table element names of the form "{table}-txt-{letters}{row}" and
 * "{table}-bg-{letters}{row}". Column letters are spreadsheet-style, and a heading row shifts the
 * number in the name by one relative to the data row.
 */
namespace SelreNia.Services
{
    /// <summary>
    /// テーブルの要素名規約。
    /// セルは「{テーブル名}-txt-{列AA..}{行1始まり}」、列方向セル背景は「{テーブル名}-bg-{列AA..}{行1始まり}」。
    /// 「ヘッダ行あり」のとき要素名の行番号は 1 つずれる（RowNameOffset）。
    /// </summary>
    public static class TableNaming
    {
        public static string ColumnLetter(int column1Based)
        {
            string col = "";
            int c = column1Based;
            // Bijective base 26: 1 gives A, 26 gives Z and 27 gives AA. For 28: c becomes 27, 27 %
            // 26 = 1 adds 'B', then 27 / 26 = 1 adds 'A', giving "AB".
            while (c > 0) { c--; col = ((char)('A' + c % 26)) + col; c /= 26; }
            return col;
        }

        /// <summary>「ヘッダ行あり」のとき 1、なしは 0。</summary>
        public static int RowNameOffset(bool headerRow) => headerRow ? 1 : 0;

        public static string TextName(string tableName, int r1, int c1, bool headerRow)
            => $"{tableName}-txt-{ColumnLetter(c1)}{r1 + RowNameOffset(headerRow)}";
        public static string BgName(string tableName, int r1, int c1, bool headerRow)
            => $"{tableName}-bg-{ColumnLetter(c1)}{r1 + RowNameOffset(headerRow)}";

        public static bool TryParseCellName(string name, string prefix, out int col, out int row)
        {
            col = 0; row = 0;
            if (!name.StartsWith(prefix)) return false;
            string rest = name.Substring(prefix.Length);
            int i = 0;
            while (i < rest.Length && rest[i] >= 'A' && rest[i] <= 'Z') i++;
            // At least one uppercase letter followed by at least one more character is required,
            // so lowercase letters fail the parse.
            if (i == 0 || i == rest.Length) return false;
            // This is the inverse of ColumnLetter: "AB" gives 1*26 + 2 = 28.
            for (int k = 0; k < i; k++) col = col * 26 + (rest[k] - 'A' + 1);
            return int.TryParse(rest.Substring(i), out row) && row > 0;
        }

        /// <summary>
        /// セル（テキスト）要素名を解釈する。返る col／row は「CSV の行」（ヘッダ行ぶんを引いた値）で、
        /// データ取込側の (row, col) 添字そのもの。
        /// </summary>
        public static bool TryParseTextGrid(string name, string tableName, bool headerRow, out int col, out int row)
        {
            if (!TryParseCellName(name, tableName + "-txt-", out col, out row)) return false;
            // With a heading row, the heading element's name row 1 becomes 0 and is rejected, so
            // refreshes never touch heading cells.
            row -= RowNameOffset(headerRow);
            return row >= 1;
        }

        /// <summary>列方向セル背景「テーブル-bg-A1」の解釈（返る col／row は CSV の行）。</summary>
        public static bool TryParseBgGrid(string name, string tableName, bool headerRow, out int col, out int row)
        {
            if (!TryParseCellName(name, tableName + "-bg-", out col, out row)) return false;
            row -= RowNameOffset(headerRow);
            return row >= 1;
        }
    }
}

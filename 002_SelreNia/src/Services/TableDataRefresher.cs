/*
 * Reloads a table's data source and rewrites the table's named grid elements inside the shared
 * element list. RefreshAsync probes the source and reads it into a dictionary keyed by 1-based
 * (row, column). It can then drop the heading row and sort rows by the first column. After that it
 * resizes the row count, recomputes every element rectangle, writes cell text and reattaches
 * staggered animations. The helpers find elements only by the names TableNaming builds, so the
 * order of the final steps matters: ResizeRows must run before ApplyLayout and ApplyCells so that
 * cloned rows get positions and text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using SelreNia.Models;

namespace SelreNia.Services
{
    /// <summary>
    /// テーブル要素のデータ再読み込み（ファイル／CSV リンク）。`TABLE` 要素の Data 源を
    /// 読み直してセルテキストとグリッドのセル要素を作り直す。
    /// </summary>
    public static class TableDataRefresher
    {
        /// <param name="onlyIfChanged">true なら取得スタンプが直前と同じときは何もしない（自動更新用）。</param>
        /// <returns>変更を適用したら true。</returns>
        public static async Task<bool> RefreshAsync(TableInfo table, List<VisualElement> elements, bool onlyIfChanged)
        {
            // With no rows or no columns there is no grid to map data onto, so the source is not
            // even probed.
            if (table.Rows <= 0 || table.Columns <= 0) return false;

            // The probe comes before the full read so that an unavailable source returns false
            // without touching the table or its elements.
            var probe = await DataSourceReader.ProbeAsync(table.Source);
            if (!probe.Available) return false;
            // A null probe stamp cannot prove that nothing changed, so in that case the full read
            // goes ahead and the stamp check below decides.
            if (onlyIfChanged && probe.Stamp != null && probe.Stamp == table.LastStamp) return false;   // 変化なし

            (int maxRow, int maxCol, Dictionary<(int r, int c), string> cells, string stamp) data;
            try
            {
                // Any exception while reading is swallowed and reported as false, which leaves
                // LastStamp and the elements as they were.
                data = await DataSourceReader.ReadAsync(table.Source, onlyIfChanged);
            }
            catch { return false; }
            // CSV リンクが更新されていない：同じ stamp なら「変更なし」として板へは反映しない。
            if (onlyIfChanged && data.stamp == table.LastStamp) return false;
            // The stamp is stored before the empty-data check below, so a source that yields no
            // rows still advances LastStamp even though false is returned.
            table.LastStamp = data.stamp;
            int maxR = data.maxRow, maxC = data.maxCol;
            var cells = data.cells;

            // ヘッダ行あり：先頭の行（取込データの 1 行目＝見出し）をテーブルに適用しない。
            if (table.HeaderRow)
            {
                (maxR, cells) = StripHeaderRow(maxR, cells);
            }
            // For example, a source holding only a heading line has maxR 1, which drops to 0 after
            // stripping, so the refresh stops here and the elements are left unchanged.
            if (maxR <= 0 || maxC <= 0) return false;

            // 並び替え ON：先頭列（1 列目・数値同士なら数値で比較）で昇順に並べ替える。
            if (table.AutoOrder)
            {
                cells = SortByFirstColumn(maxR, maxC, cells);
            }

            // ReloadRows なら取込データの行数に合わせて増減し（最低 1 行）、そうでなければ Rows を維持する。
            int resizeTo = table.ReloadRows ? maxR : table.Rows;
            // With ReloadRows, 12 data rows on a 10-row table grow it to 12 rows. Without
            // ReloadRows, data rows beyond Rows have no elements and are simply not shown.
            if (resizeTo < 1) resizeTo = 1;
            if (resizeTo != table.Rows) ResizeRows(table, elements, resizeTo);
            // ResizeRows has already updated t.Rows, so the layout covers the cloned rows and
            // skips the removed ones.
            ApplyLayout(table, elements);
            ApplyCells(table, elements, cells);
            ApplyAutoAnimation(table, elements);
            return true;
        }

        /// <summary>先頭（1 行目＝見出し）を除いた残りの行を見出しなし相当に詰める。</summary>
        private static (int maxRow, Dictionary<(int r, int c), string> cells) StripHeaderRow(
            int maxR, Dictionary<(int r, int c), string> cells)
        {
            // Every key moves up one row and row 1 is dropped. For example, (1,1) "Name" is
            // discarded and (2,1) "Apple" becomes (1,1).
            var newCells = new Dictionary<(int r, int c), string>();
            foreach (var kv in cells)
            {
                if (kv.Key.r <= 1) continue;   // 1 行目は捨てる
                newCells[(kv.Key.r - 1, kv.Key.c)] = kv.Value;
            }
            // The maximum is clamped at 0, so an empty source never produces a negative row count.
            return (Math.Max(0, maxR - 1), newCells);
        }

        /// <summary>先頭列（1 列目）の値で行を並べ替えた dictionary を返す。数値なら数値比較。</summary>
        private static Dictionary<(int r, int c), string> SortByFirstColumn(int maxR, int maxC, Dictionary<(int r, int c), string> cells)
        {
            Dictionary<(int r, int c), string> areaCells = cells;
            // Only the row numbers 1..maxR are sorted; the cell values are copied into their new
            // positions afterwards.
            var rows = Enumerable.Range(1, maxR).ToList();
            rows.Sort((a, b) =>
            {
                areaCells.TryGetValue((a, 1), out string? va);
                areaCells.TryGetValue((b, 1), out string? vb);
                // A missing first-column cell sorts as an empty string.
                string sa = va ?? "", sb = vb ?? "";
                bool na = double.TryParse(sa, NumberStyles.Any, CultureInfo.InvariantCulture, out double da);
                bool nb = double.TryParse(sb, NumberStyles.Any, CultureInfo.InvariantCulture, out double db);
                // Numeric comparison needs both values to parse, so "9" sorts before "10". A pair
                // such as "10" and "abc" falls back to an ordinal, case-insensitive string
                // comparison. List.Sort is not stable, so rows with equal keys may change order.
                return (na && nb) ? da.CompareTo(db) : string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
            });

            var newCells = new Dictionary<(int r, int c), string>();
            for (int i = 0; i < maxR; i++)
            {
                // Output row i+1 takes every column of source row rows[i]. Absent cells stay
                // absent, and columns beyond maxC are dropped.
                int src = rows[i];
                for (int col = 1; col <= maxC; col++)
                {
                    if (areaCells.TryGetValue((src, col), out string? v)) newCells[(i + 1, col)] = v;
                }
            }
            return newCells;
        }

        /// <summary>
        /// 行を増減する。
        /// 行数を増やすときは 1 行目のセル要素（テキスト・列方向セル背景）と 1 本目の区切り線を複製し、
        /// 減らすときは余った行の要素を除く。
        /// </summary>
        private static void ResizeRows(TableInfo t, List<VisualElement> elements, int newRows)
        {
            // Only the first element with each name is indexed, so later duplicates are never used
            // as clone sources or targets.
            var byName = new Dictionary<string, VisualElement>();
            foreach (var e in elements)
                if (!string.IsNullOrEmpty(e.Name) && !byName.ContainsKey(e.Name)) byName[e.Name] = e;

            if (newRows > t.Rows)
            {
                // Each new row copies the text and background elements of row 1, column by column,
                // so added rows inherit row 1's styling.
                for (int r = t.Rows + 1; r <= newRows; r++)
                {
                    for (int col = 1; col <= t.Columns; col++)
                    {
                        CloneNamed(elements, byName,
                            TableNaming.TextName(t.Name, 1, col, t.HeaderRow),
                            TableNaming.TextName(t.Name, r, col, t.HeaderRow));
                        CloneNamed(elements, byName,
                            TableNaming.BgName(t.Name, 1, col, t.HeaderRow),
                            TableNaming.BgName(t.Name, r, col, t.HeaderRow));
                    }
                    // 行間の区切り線（「名前_H*」）も 1 本目を複製して足す
                    CloneNamed(elements, byName, $"{t.Name}_H1", $"{t.Name}_H{r - 1}");
                }
            }
            else
            {
                // Shrinking from 5 rows to 3 removes the elements of rows 4 and 5 together with
                // separators H3 and H4.
                for (int r = newRows + 1; r <= t.Rows; r++)
                {
                    for (int col = 1; col <= t.Columns; col++)
                    {
                        RemoveNamed(elements, TableNaming.TextName(t.Name, r, col, t.HeaderRow));
                        RemoveNamed(elements, TableNaming.BgName(t.Name, r, col, t.HeaderRow));
                    }
                    RemoveNamed(elements, $"{t.Name}_H{r - 1}");
                }
            }
            // The new count is set last because both loops above depend on the old t.Rows.
            t.Rows = newRows;
        }

        private static void CloneNamed(List<VisualElement> elements, Dictionary<string, VisualElement> byName, string fromName, string toName)
        {
            // An existing target is never overwritten, and a missing source adds nothing.
            if (byName.ContainsKey(toName)) return;
            if (!byName.TryGetValue(fromName, out var src)) return;
            var clone = src.CloneElement();
            clone.Name = toName;
            int srcIdx = elements.IndexOf(src);
            // The clone goes right after its source in the list, or at the end if the source is
            // not in the list. Repeated clones of one source therefore appear in reverse order.
            elements.Insert(srcIdx < 0 ? elements.Count : srcIdx + 1, clone);
            // Registering the clone lets later calls in the same resize see that this name now
            // exists.
            byName[toName] = clone;
        }

        private static void RemoveNamed(List<VisualElement> elements, string name)
        {
            // Only the first element with a matching name is removed.
            var v = elements.FirstOrDefault(x => x.Name == name);
            if (v != null) elements.Remove(v);
        }

        /// <summary>テーブル内の各要素（テキスト・列方向セル背景・区切り線／各「_V/_H」の Rect）を谷間レイアウトから求め直す。</summary>
        private static void ApplyLayout(TableInfo t, List<VisualElement> elements)
        {
            var l = new TableLayout(new Rect(t.X, t.Y, t.Width, t.Height), t.Rows, t.Columns, t.ColumnWidths, t.ColumnSpacing, t.RowSpacing);
            string linePrefix = t.Name + "_";

            foreach (var e in elements)
            {
                Rect? r = null;

                // 列方向セル背景「名前-bg-A1」・テキスト「-txt-A1」
                if (TableNaming.TryParseBgGrid(e.Name, t.Name, t.HeaderRow, out int bgCol, out int bgRow))
                {
                    // Elements whose name points outside the current grid keep their old
                    // rectangle.
                    if (bgCol > t.Columns || bgRow > t.Rows) continue;
                    r = l.CellBgRect(bgRow, bgCol);
                    // An explicit per-cell colour replaces the fill only when the element is a
                    // RectangleElement.
                    string? explicitColor = t.ExplicitCellColor(bgRow, bgCol);
                    if (explicitColor != null && e is RectangleElement rec)
                        rec.Fill = new BrushInfo { Color = explicitColor };
                }
                else if (TableNaming.TryParseTextGrid(e.Name, t.Name, t.HeaderRow, out int textCol, out int textRow))
                {
                    if (textCol > t.Columns || textRow > t.Rows) continue;
                    r = l.CellRect(textRow, textCol);
                }
                else if (e.Name.StartsWith(linePrefix))
                {
                    // The text after "{table}_" selects the shape: "BG" spans the whole table,
                    // V1..V(Columns-1) are vertical separators and H1..H(Rows-1) are horizontal
                    // ones. Any other suffix leaves the element unchanged.
                    string key = e.Name.Substring(linePrefix.Length);
                    if (key == "BG")
                        r = new Rect(t.X, t.Y, t.Width, t.Height);
                    else if (key.Length >= 2 && key[0] == 'V' && int.TryParse(key.Substring(1), out int vi) && vi >= 1 && vi < t.Columns)
                        r = l.VLineRect(vi);
                    else if (key.Length >= 2 && key[0] == 'H' && int.TryParse(key.Substring(1), out int hi) && hi >= 1 && hi < t.Rows)
                        r = l.HLineRect(hi);
                }

                if (r == null) continue;
                e.X = r.Value.X; e.Y = r.Value.Y;
                e.Width = r.Value.Width; e.Height = r.Value.Height;
            }
        }

        /// <summary>セル要素のテキストを書き換える（見つからない／取込範囲外のセルは空にする）。</summary>
        private static void ApplyCells(TableInfo t, List<VisualElement> elements, Dictionary<(int r, int c), string> cells)
        {
            foreach (var el in elements)
            {
                // Only TextBlockElements whose name parses as a cell of this table, inside the
                // current grid, have their text replaced.
                if (el is not TextBlockElement tb) continue;
                if (!TableNaming.TryParseTextGrid(el.Name, t.Name, t.HeaderRow, out int col, out int row)) continue;
                if (col > t.Columns || row > t.Rows) continue;
                cells.TryGetValue((row, col), out string? v);
                // Cells missing from the data become empty, so stale text from an earlier load is
                // cleared.
                tb.Text = v ?? "";
            }
        }

        /// <summary>列／行ごとに遅延をずらした自動アニメーション（In／Out）をセル要素へ付け直す。</summary>
        private static void ApplyAutoAnimation(TableInfo t, List<VisualElement> elements)
        {
            string? target = t.AutoAnimTarget;
            // Any target other than "Column" or "Row", or a type of "None", returns early and
            // leaves existing animations as they were.
            if ((target != "Column" && target != "Row") || t.AutoAnimType == "None") return;
            bool isColumn = target == "Column";
            foreach (var e in elements)
            {
                int oneBased = 0;
                // Background elements match whatever their element type; text cells only match
                // when they are TextBlockElements.
                if (TableNaming.TryParseBgGrid(e.Name, t.Name, t.HeaderRow, out int bgCol, out int bgRow))
                    oneBased = isColumn ? bgCol : bgRow;
                else if (e is TextBlockElement && TableNaming.TryParseTextGrid(e.Name, t.Name, t.HeaderRow, out int txtCol, out int txtRow))
                    oneBased = isColumn ? txtCol : txtRow;
                // Elements that match neither pattern keep index 0 and are skipped.
                if (oneBased < 1) continue;
                // The delay grows with the zero-based index. For example, AutoAnimDelay 0.2 gives
                // column 3 a delay of 0.4. In and Out use opposite directions.
                e.AnimationIn = new ModuleAnimation
                {
                    Type = t.AutoAnimType, Direction = isColumn ? "Right" : "Bottom",
                    Duration = t.AutoAnimDuration, Delay = (oneBased - 1) * t.AutoAnimDelay, Easing = "Linear",
                };
                e.AnimationOut = new ModuleAnimation
                {
                    Type = t.AutoAnimType, Direction = isColumn ? "Left" : "Top",
                    Duration = t.AutoAnimDuration, Delay = (oneBased - 1) * t.AutoAnimDelay, Easing = "Linear",
                };
            }
        }
    }
}

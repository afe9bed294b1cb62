/*
 * Splits a table rectangle into equal-height rows and weighted columns separated by gaps. The
 * constructor precomputes the row height and each column's start and width, and the rectangle
 * methods index these with 1-based row and column numbers.
 */
using System;
using System.Collections.Generic;
using Avalonia;

namespace SelreNia.Services
{
    /// <summary>
    /// テーブルの表示領域を行×列に分け、列ごと・行ごとの「まち（谷間）」をあけた幾何配置。
    /// セル・列方向セル背景・区切り線の矩形を求める。
    /// </summary>
    public sealed partial class TableLayout
    {
        private readonly Rect _bounds;
        private readonly int _rows, _cols;
        private readonly double _rowHeight, _colSpacing, _rowSpacing;
        private readonly double[] _colStart, _colWidth;   // 列ごとの x と幅

        public TableLayout(Rect bounds, int rowsCount, int columnsCount,
            List<double>? colWidths, double colSpacing, double rowSpacing)
        {
            _bounds = bounds;
            _rows = Math.Max(1, rowsCount);
            _cols = Math.Max(1, columnsCount);
            // 谷間は 0 以上で、幅（横）／高さ（縦）を超えない範囲に収める。
            _colSpacing = _cols > 1 ? Math.Max(0, Math.Min(colSpacing, (bounds.Width - _cols) / (_cols - 1))) : 0;
            _rowSpacing = _rows > 1 ? Math.Max(0, Math.Min(rowSpacing, (bounds.Height - _rows) / (_rows - 1))) : 0;
            // For example, a height of 200 with 4 rows and spacing 8 gives (200-24)/4 = 44.
            _rowHeight = (bounds.Height - (_rows - 1) * _rowSpacing) / _rows;

            // 各列の幅：指定があれば割合配分、なければ等分。
            var wts = new double[_cols];
            double sum = 0;
            for (int i = 0; i < wts.Length; i++)
            {
                // Missing or non-positive weights count as 0. If every weight is 0, the columns
                // are split equally.
                wts[i] = colWidths != null && i < colWidths.Count && colWidths[i] > 0 ? colWidths[i] : 0;
                sum += wts[i];
            }
            if (sum <= 0) { for (int i = 0; i < wts.Length; i++) wts[i] = 1; sum = wts.Length; }

            double usable = bounds.Width - (_cols - 1) * _colSpacing;
            _colStart = new double[_cols];
            _colWidth = new double[_cols];
            double x = bounds.X;
            for (int i = 0; i < _cols; i++)
            {
                _colStart[i] = x;
                // For example, weights [2,1,1] with a usable width of 300 give widths 150, 75 and
                // 75.
                _colWidth[i] = usable * (wts[i] / sum);
                x += _colWidth[i] + _colSpacing;
            }
        }

        public bool HasColSpacing => _colSpacing > 0;
        public bool HasRowSpacing => _rowSpacing > 0;

        /// <summary>行 r（1 始まり、上から）・列 c のテキストを置く矩形（セル枠を 4 だけ内側に縮める）。</summary>
        public Rect CellRect(int r, int c)
        {
            double x = _colStart[c - 1], y = RowY(r), w = _colWidth[c - 1], h = _rowHeight;
            // The text box is inset by 4 on each side. If that leaves less than 1 in either
            // dimension, the undeflated cell is used with a minimum size of 1.
            var outer = new Rect(x, y, w, h).Deflate(4);
            if (outer.Width < 1 || outer.Height < 1) outer = new Rect(x, y, Math.Max(1, w), Math.Max(1, h));
            return outer;
        }

        /// <summary>列方向セル背景（矩形部品）の矩形。セル枠そのものに合わせる。</summary>
        public Rect CellBgRect(int r, int c) => new Rect(_colStart[c - 1], RowY(r), _colWidth[c - 1], _rowHeight);
    }
}

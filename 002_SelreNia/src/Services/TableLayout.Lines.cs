/*
 * Turns the table's layout into rectangles: row bands, column bands and the separator lines
 * between them. Rows and columns are numbered from 1.
 */
using System;
using Avalonia;

namespace SelreNia.Services
{
    public sealed partial class TableLayout
    {
        // 区切り線の最小の太さ（谷間が 0 のときもこの太さで描く）。
        private const double LineThickness = 2;

        /// <summary>行 r（1 始まり）の上端の y。</summary>
        private double RowY(int r) => _bounds.Y + (r - 1) * (_rowHeight + _rowSpacing);

        /// <summary>行 r 全体の帯（表の幅いっぱい）。</summary>
        public Rect RowBand(int r) => new Rect(_bounds.X, RowY(r), _bounds.Width, _rowHeight);

        /// <summary>列 c 全体の帯（表の高さいっぱい）。</summary>
        public Rect ColBand(int c) => new Rect(_colStart[c - 1], _bounds.Y, _colWidth[c - 1], _bounds.Height);

        /// <summary>列 c と c+1 の間の縦線。谷間の中央に置く。</summary>
        public Rect VLineRect(int c)
        {
            // The line fills the gap but is never thinner than 2. Spacing 10 gives 10; spacing 0
            // gives 2, reaching 1 into each neighbour.
            double t = Math.Max(LineThickness, _colSpacing);
            // Centre of the gap: with start 100, width 200 and spacing 10 this is 305, so the line
            // spans 300 to 310.
            double mid = _colStart[c - 1] + _colWidth[c - 1] + _colSpacing / 2;
            return new Rect(mid - t / 2, _bounds.Y, t, _bounds.Height);
        }

        /// <summary>行 r と r+1 の間の横線。谷間の中央に置く。</summary>
        public Rect HLineRect(int r)
        {
            double t = Math.Max(LineThickness, _rowSpacing);
            // Same centring for rows: the bottom of row r plus half the row spacing.
            double mid = RowY(r) + _rowHeight + _rowSpacing / 2;
            return new Rect(_bounds.X, mid - t / 2, _bounds.Width, t);
        }
    }
}

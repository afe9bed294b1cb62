/*
 * Holds one table of a template: its position and size, grid dimensions, cell styling, per-row and
 * per-column color overrides, automatic animation settings, data source and refresh bookkeeping.
 * All members are settable data, and ExplicitCellColor is the only logic.
 */
using System;
using System.Collections.Generic;

namespace SelreNia.Models
{
    /// <summary>
    /// Описание таблицы внутри шаблона: позиция, размеры и внешний вид.
    /// </summary>
    public class TableInfo
    {
        public string Name { get; set; } = "";                 // Имя таблицы

        // Позиция и размеры
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        // Внутренняя сетка таблицы
        public int Rows { get; set; }
        public int Columns { get; set; }
        public List<double> ColumnWidths { get; } = new List<double>();
        public double ColumnSpacing { get; set; } = 0;
        public double RowSpacing { get; set; } = 0;

        // Внешний вид ячейки
        public int FontSize { get => FontSizePixels; set => FontSizePixels = value; }
        private int FontSizePixels = 24;
        public bool HeaderRow { get; set; } = true;
        public string GridColor { get => GridColorHex; set => GridColorHex = value; }
        private string GridColorHex = "#FFFFFFFF";
        public string BackgroundColor { get => BackgroundColorHex; set => BackgroundColorHex = value; }
        private string BackgroundColorHex = "#FF0048D8";

        // Цветовая сетка: если строка/колонка задана, её ячейки рисуются этим цветом (строка важнее колонки)
        public List<string> RowColors { get; } = new List<string>();
        public List<string> ColumnColors { get; } = new List<string>();

        /// <summary>
        /// Rows and columns are 1-based, and a row color wins over a column color. An empty entry
        /// counts as unset and falls through; for row 2 with RowColors ["#F00", ""], the column
        /// list is checked next. A zero or out-of-range index on both lists yields null.
        /// </summary>
        public string? ExplicitCellColor(int row, int column)
        {
            if (row >= 1 && row <= RowColors.Count && !string.IsNullOrEmpty(RowColors[row - 1]))
                return RowColors[row - 1];
            if (column >= 1 && column <= ColumnColors.Count && !string.IsNullOrEmpty(ColumnColors[column - 1]))
                return ColumnColors[column - 1];
            return null;
        }

        public bool AutoOrder { get; set; } = false;

        public string AutoAnimTarget { get; set; } = "None";   // Цель анимации
        public string AutoAnimType { get; set; } = "None";     // Тип анимации
        public double AutoAnimDuration { get; set; } = 400;
        public double AutoAnimDelay { get; set; } = 30;

        // Источник данных этой таблицы
        public DataSourceConfig Source { get; set; } = new DataSourceConfig();

        public string LastStamp { get; set; } = "";

        /// <summary>
        /// Defaults to DateTime.MinValue, which is earlier than any real UTC time.
        /// </summary>
        public DateTime NextRefreshUtc { get; set; } = DateTime.MinValue;

        // Перезагружать строки таблицы
        public bool ReloadRows { get; set; } = true;
    }
}

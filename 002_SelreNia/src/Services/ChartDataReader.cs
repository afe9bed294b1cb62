using System.Collections.Generic;
using System.Globalization;

namespace SelreNia.Services;

/// <summary>
/// K čemu slouží: Tato čistá pomocná metoda slouží k převodu surových hodnot ze dvourozměrného slovníku  
/// (dat) na tabulková data vhodná pro vykreslení v grafu — tj. na seznam názvů sérií a seznamy  
/// číselných hodnot podle nastavení.  
/// Co by se stalo, kdybyste ji vypustil(a): Nebylo by možné převádět vstupní data z UI na číselné  
/// hodnoty vhodné pro vykreslení grafu; graf by zůstal prázdný a aplikace by neměla zobrazovaná data.
/// </summary>
public static class ChartDataReader
{
    /// <summary>
    /// K čemu slouží: Převádí textová data z UI na numerické sloupcové řady vhodné pro vykreslení: 
    /// nejprve určí počet řad (sliderSeriesCount, maximálně 6), poté pro každou řadu 
    /// seskládá seznam nullable double hodnot, kde chybějící nebo nečíselný text dává null, nakonec 
    /// odstraní trailing null-hodnoty.
    /// Co by se stalo, kdybyste ji vypustil(a): Převod textových dat z UI na numerické hodnoty pro  
    /// grafové sloupce by nefungoval — graf by nemohl vykreslit sloupce a aplikace by neměla  
    /// použitelné vstupy pro vizualizaci.
    /// </summary>
    public static (List<string> names, List<List<double?>> rows) Build(int sliderPointsCount,
        int sliderSeriesCount, Dictionary<(int x, int y), string> dic, bool firstRowIsHeader)
    {
        var names = new List<string>();
        var rows = new List<List<double?>>();

        // At most six series are read. A zero or negative count returns two empty lists.
        int seriesCount = sliderSeriesCount < 6 ? sliderSeriesCount : 6;
        if (seriesCount <= 0) return (names, rows);

        // Keys are 1-based (row, column). With a header, row 1 holds the series names and values
        // start at row 2.
        int firstRow = firstRowIsHeader ? 2 : 1;

        for (int s = 1; s <= seriesCount; s++)
        {
            // Series name (empty when unnamed)
            names.Add(firstRowIsHeader && dic.TryGetValue((1, s), out var nm) ? nm.Trim() : "");

            // Missing value becomes null.
            var vals = new List<double?>();
            // sliderPointsCount is the last row index and is included. With a header, a count of
            // 10 yields at most 9 values.
            for (int r = firstRow; r <= sliderPointsCount; r++)
                vals.Add(dic.TryGetValue((r, s), out var t) ? ParseValue(t) : null);

            // Only trailing null points are thrown away so a series keeps its true length.
            while (vals.Count > 0 && vals[vals.Count - 1] == null) vals.RemoveAt(vals.Count - 1);
            // A series with no numeric value is still added as an empty list, so names and rows
            // stay index-aligned.
            rows.Add(vals);
        }
        return (names, rows);
    }

    // Mezery a pevné mezery
    private static readonly char[] GroupSeparators = new[] { ' ', '\u00A0' };

    private static double? ParseValue(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        // Spaces and non-breaking spaces are stripped as digit grouping, so "1 234" becomes
        // "1234".
        foreach (var c in GroupSeparators) t = t.Replace(c.ToString(), "");

        // Invariant culture makes the result independent of the user's locale settings.
        if (double.TryParse(t, NumberStyles.Any & ~NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out double value))
            return value;

        // Hodnota s desetinnou čárkou (bez tečky) se zkusí ještě s tečkou.
        // Zpětná kompatibilita pro pouze ty hodnoty, které nyní vracejí null.
        if (t.Contains(',') && !t.Contains('.') &&
            double.TryParse(t.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out double swapped))
            return swapped;

        // Thousands commas, as in "1,234.5" or "1,234,567", are read last.
        if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out double grouped))
            return grouped;

        // Unparseable text becomes null, like a missing cell, so it breaks the line instead of
        // plotting as zero.
        return null;
    }
}

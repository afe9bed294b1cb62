using System.Threading.Tasks;
using SelreNia.Models;

namespace SelreNia.Services;

/// <summary>
/// K čemu slouží: Načte čerstvá data pro graf z jeho datového zdroje a uloží je přímo na ChartElement (sloupce a volitelné názvy řad), aby je mohl UI a export grafu vykreslit.
/// Co by se stalo, kdybyste ji vypustil(a): Grafy by se z připojeného datového zdroje nikdy neaktualizovaly a data by zůstala stará.
/// </summary>
public static class ChartDataRefresher
{
    /// <summary>
    ///  Asynchronně načte data grafu a uloží je do objektu ChartElement (graf). Ověří dostupnost datového zdroje, načte z něj data a poté parsuje získané surové hodnoty na platné reprezentace grafu (sériová data a názvy řad).
    ///  Co by se stalo, kdybyste ji vypustil(a): Data pro graf se nenačítají z datového zdroje a grafy by nebyly aktualizovány nebo by zůstaly prázdné.
    /// </summary>
    public static async Task<bool> RefreshAsync(ChartElement chart, bool onlyIfChanged)
    {
        DataSourceConfig src = chart.Source;
        // An unavailable source returns false before any read is attempted.
        var (available, probeStamp) = await DataSourceReader.ProbeAsync(src);
        if (!available) // Pokud je zdroj nedostupný, vrací se false
            return false;

        // Stamp zjištěný při ověření se shoduje s posledně načteným - data se nečtou.
        if (onlyIfChanged && probeStamp != null && probeStamp == chart.LastStamp)
            return false;

        string? stamp; // Stamp se používá k porovnání posledně načteného stavu Data Stamp se aktualizuje po každém načtení
        int sliderPointsCount, sliderSeriesCount;
        System.Collections.Generic.Dictionary<(int x, int y), string> dic;
        try
        {
            (sliderPointsCount, sliderSeriesCount, dic, stamp) = await DataSourceReader.ReadAsync(src, onlyIfChanged);
        }
        catch
        {
            // Read failures return false, like an unavailable source. Series and LastStamp keep
            // their previous values.
            return false;
        }

        // The read stamp is compared again because the probe may report no stamp. A null stamp
        // also matches a null LastStamp.
        if (onlyIfChanged && stamp == chart.LastStamp) // Když je Stamp stejný a volná podmínka onlyIfChanged je pravdivá pak se vrací false. Data nejsou načtena. Vrací se false. Efekt cache.
            return false;

        // LastStamp is stored before the empty check. A read that yields no series still counts as
        // seen, so it is skipped later while onlyIfChanged is set and the stamp is unchanged.
        chart.LastStamp = stamp; // Uloží se stamp načtených dat.

        var (names, rows) = ChartDataReader.Build(sliderPointsCount, sliderSeriesCount, dic, src.FirstRowIsHeader); // Z nalezených a načtených dat vytvoří graf. Odděluje názvy řad a jejich hodnoty.
        if (rows.Count == 0)
            return false;

        chart.Series = rows;
        // Without a header all names are empty, so the previous SeriesNames are kept.
        if (src.FirstRowIsHeader) chart.SeriesNames = names;
        return true;
    }
}

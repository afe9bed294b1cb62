/*
 * Lists module kinds, with None and Select alongside text, shapes, image, ticker, clock, table and
 * chart.
 */
namespace SelreNia.Views;

public enum ModuleType
{
    None,
    Select,
    Text,
    Rectangle,
    Ellipse,
    Triangle,
    Image,
    Ticker,
    Clock,
    Table,
    Chart,
}

/*
 * Lists three chart layer choices: all, chrome or data.
 */
namespace SelreNia.Models;

public enum ChartLayer { All, Chrome, Data }

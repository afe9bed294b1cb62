using System;
using System.IO;

namespace SelreNia.Services;

/// <summary>
/// K čemu slouží: Slouží k získání adresáře aplikace, který nezávisí na aktuálním pracovním adresáři (důležité pro čtení souborů, když byl spustitelný soubor aplikace spuštěn z jiného místa, než kde je umístěn).
/// Co se stane, když se vypustí: Aplikace by mohla vyvolat chyby při čtení souborů (kvůli změněnému pracovnímu adresáři) a nemusela by to být schopna najít soubory, což by mohlo způsobit selhání aplikace.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Prefers the folder of the running executable. Any exception, a null ProcessPath or a path
    /// without a folder falls through to AppContext.BaseDirectory.
    /// </summary>
    private static string ResolveBaseDir()
    {
        // ProcessPath je absolutni cesta k *.exe, vzdy ukazuje na skutecny spusteny soubor.
        try
        {
            string? exe = Environment.ProcessPath;
            // Under "dotnet SelreNia.dll" the process is the dotnet host, whose folder is not the program's.
            if (!string.IsNullOrEmpty(exe) && Path.GetFileNameWithoutExtension(exe) != "dotnet")
            {
                string? dir = Path.GetDirectoryName(exe);
                // GetDirectoryName can return null or empty for a root path, hence this second
                // check.
                if (!string.IsNullOrEmpty(dir)) return dir;
            }
        }
        catch { }

        // fallback v pripade nouze.
        return AppContext.BaseDirectory;
    }

    /// <summary>Absolutni adresar, kde lezi spusteny soubor aplikace (bez ohledu na aktivni CWD).</summary>
    public static string BaseDir { get; } = ResolveBaseDir();
}

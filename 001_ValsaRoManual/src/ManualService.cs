/*
 * Finds the manual next to the running executable and shows rendered HTML by writing it to the
 * temp folder and opening it with the shell. Both methods swallow exceptions: reading returns
 * null, and opening returns an error message.
 */
using System.Diagnostics;
using System.IO;

namespace ValsaRo.Manual;

public static class ManualService
{
    public static string ExeDirectory
    {
        get => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
    }

    public static string? ReadMarkdown(string fileName)
    {
        try
        {
            string full = Path.Combine(ExeDirectory, fileName);
            return File.Exists(full) ? File.ReadAllText(full) : null;
        }
        catch
        {
            return null;
        }
    }

    public static string? OpenHtml(string html, string fileBaseName)
    {
        try
        {
            // The name depends only on fileBaseName, so each reopen overwrites the same temp file.
            string path = Path.Combine(Path.GetTempPath(), fileBaseName + ".html");
            File.WriteAllText(path, html);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            return "Cannot open user manual: " + ex.Message;
        }
    }
}

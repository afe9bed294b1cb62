/*
 * Routes unhandled exceptions from the AppDomain, from unobserved tasks and, once the UI is up,
 * from the Avalonia dispatcher into one log file in the data directory. Install attaches the
 * process-wide handlers and InstallUiHandler the UI one. Run wraps an action so that its exception
 * is logged instead of thrown. Every path ends in Log, which serialises writes on a lock and
 * swallows its own failures, so logging never throws from inside a handler.
 */
using System;
using System.IO;
using System.Text;
using Avalonia.Threading;

namespace SelreNia.Services;

/// <summary>
/// Writes unhandled exceptions to a log file instead of letting them vanish.
/// We log and leave the process running where the CLR allows it.
/// </summary>
public static class CrashGuard
{
    private static readonly object _logLock = new();
    private static bool _installed;

    public static string LogPath => Path.Combine(AppPaths.DataDir, "selrenia_errors.log");

    public static void Install()
    {
        // Repeated calls return here, so the handlers are attached once and each exception is
        // logged once.
        if (_installed) return;
        _installed = true;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log("UnhandledException", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log("UnobservedTaskException", e.Exception);
            // Marks the task exception as observed, so the runtime treats it as handled after it
            // is logged.
            e.SetObserved();
        };
    }

    /// <summary>Call once the Avalonia UI is up.</summary>
    public static void InstallUiHandler()
    {
        try
        {
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                Log("UIThread", e.Exception);
                // Marks the exception as handled, so the dispatcher does not rethrow it and the UI
                // keeps running.
                e.Handled = true;
            };
        }
        catch { }
    }

    public static void Log(string source, Exception? ex)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
              .Append(" [").Append(source).Append("] ")
              .AppendLine(ex?.ToString() ?? "(no exception object)");
            // Keeps concurrent handlers from interleaving the size check, the delete and the
            // append.
            lock (_logLock)
            {
                var path = LogPath;
                // keep the file from growing forever
                var fi = new FileInfo(path);
                // Past 1,000,000 bytes the whole file is deleted, so the log starts again with
                // only this entry.
                if (fi.Exists && fi.Length > 1_000_000)
                    File.Delete(path);
                File.AppendAllText(path, sb.ToString());
            }
        }
        catch { }
    }

    public static void Run(string source, Action action)
    {
        try { action(); }
        catch (Exception ex) { Log(source, ex); }
    }
}

using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace SelreNia.Services;

/// <summary>
/// Intercepts unhandled exceptions globally and records each in selrenia_errors.log.
/// UI-thread faults and unobserved task faults are swallowed to keep the program running.
/// </summary>
public static class CrashGuard
{
    private static readonly object _logLock = new();
    private static bool _installed;

    public static string LogPath => Path.Combine(AppPaths.BaseDir, "selrenia_errors.log");

    /// <summary>Attaches the AppDomain / TPL fallback handlers. Call once during startup.</summary>
    public static void Install()
    {
        // The flag stops a second call from subscribing the handlers twice.
        if (_installed) return;
        _installed = true;

        // AppDomain handler: last-resort capture for exceptions thrown on worker threads.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log("UnhandledException", e.ExceptionObject as Exception);

        // TPL handler: exceptions observed but not retrieved by any continuation or Wait.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log("UnobservedTaskException", e.Exception);
            // Marking the exception observed stops the runtime from escalating it after it has
            // been logged.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Registers the dispatcher fallback for unhandled exceptions on the Avalonia UI thread.
    /// Call after the Avalonia application has started.
    /// </summary>
    public static void InstallUiHandler()
    {
        try
        {
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                Log("UIThread", e.Exception);
                // Handled tells the dispatcher not to rethrow, so the UI keeps running after the
                // fault.
                e.Handled = true;
            };
        }
        catch
        {
            // No UI dispatcher available: nothing to hook.
        }
    }

    /// <summary>Appends a timestamped exception record to the crash log (never throws).</summary>
    public static void Log(string source, Exception? ex)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
              .Append(" [").Append(source).Append("] ")
              .AppendLine(ex?.ToString() ?? "(no exception object)");

            // The lock keeps the size check, delete and append together when several threads log
            // at once.
            lock (_logLock)
            {
                var path = LogPath;
                // Size-based rotation so the log never grows unbounded.
                var fi = new FileInfo(path);
                // Once the file exceeds 1,000,000 bytes it is deleted, so the next record starts a
                // fresh file.
                if (fi.Exists && fi.Length > 1_000_000) File.Delete(path);

                File.AppendAllText(path, sb.ToString());
            }
        }
        catch
        {
            // The crash guard must never throw itself — swallow *anything*.
        }
    }

    /// <summary>
    /// Executes <paramref name="action"/>, logging (but never rethrowing) any exception it raises.
    /// Wrap peripheral operations that must never take the app down.
    /// </summary>
    public static void Run(string context, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the caller continues as if the action
            // had returned.
            Log(context, ex);
        }
    }
}

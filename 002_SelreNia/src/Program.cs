/*
 * Starts the Avalonia desktop app as a single instance: a named system mutex decides whether this
 * process runs the app or only brings forward the copy already running. When it runs, crash
 * logging is installed, startup exceptions are logged and rethrown, and the mutex is released once
 * the desktop lifetime returns.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Logging;
using SelreNia.Services;

namespace SelreNia;

internal class Program
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [STAThread]
    public static void Main(string[] args)
    {
        // Single-instance guard: hold the mutex for the entire process lifetime.
        // The `finally` block at the end releases it when the app exits.
        _mutex = new Mutex(true, @"Global\SelreNia_SingleInstance_A7F3B", out bool createdNew);
        // createdNew is false when another process already owns the named mutex.
        if (!createdNew)
        {
            BringExistingToFront();
            return;
        }

        CrashGuard.Install();

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            CrashGuard.Log("Startup", ex);
            throw;
        }
        finally
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
    }

    private static void BringExistingToFront()
    {
        var current = Process.GetCurrentProcess();
        // Other processes with the same name are checked, and only the first one with a main
        // window is targeted.
        foreach (var p in Process.GetProcessesByName(current.ProcessName).Where(p => p.Id != current.Id))
        {
            if (p.MainWindowHandle != IntPtr.Zero)
            {
                // The focus calls come from user32.dll, which exists only on Windows.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) break;
                SetForegroundWindow(p.MainWindowHandle);
                ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
                break;
            }
        }
    }

    private static Mutex _mutex = null!;
}

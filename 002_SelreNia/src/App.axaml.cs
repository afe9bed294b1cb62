using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Views;

namespace SelreNia;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Set up the unhandled-exception dialog before *anything* else runs —
        // the license warm-up below already starts a (fire-and-forget) task
        // that must not get a chance to fault before the handler exists.
        CrashGuard.InstallUiHandler();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing main exits even with the activation window open.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var main = new MainWindow();
            desktop.MainWindow = main;

            var settings = AppSettings.Load();
            if (!NorneTra.IsActivated && !settings.ActivationPromptShown)
            {
                // Saved before showing anything, so the prompt appears once even if this run later
                // fails.
                settings.ActivationPromptShown = true;
                settings.Save();
                NorneTra.WarmUpAsync();
                // Shown only after main opens, at background priority, so its owner is already on
                // screen.
                main.Opened += (_, _) => Dispatcher.UIThread.Post(
                    () => new ActivationWindow().Show(main),
                    DispatcherPriority.Background);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}

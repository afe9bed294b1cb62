/*
 * Lets the user activate with a serial number, open a purchase page, or close the dialog without
 * activating. A serial can come from typing, Enter or the paste button, and every path runs into
 * OnActivateClick. That method calls NorneTra.ActivateAsync and maps the result through
 * MessageFor. ShowStatus then reports it. On success the dialog tells its owning MainWindow to
 * apply a valid licence state before closing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using ValsaRo.Licensing;

namespace SelreNia.Views
{
    /// <summary>
    /// Activation dialog for VU Titler. The user can activate with a serial
    /// number, buy, or carry on with the limited build.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        private enum StatusKind { Info, Warn, Ok }

        public ActivationWindow()
        {
            InitializeComponent();
            MachineText.Text = $"Device: {Environment.MachineName}";
            // The returned task is not awaited, so the constructor does not wait for this call to
            // finish.
            NorneTra.WarmUpAsync();

            // Enter in the serial box starts activation directly; the KeyEventArgs is passed on as
            // the RoutedEventArgs the handler expects.
            SerialBox.KeyDown += (s, e) => { if (e.Key == Key.Enter) OnActivateClick(s, e); };
            Opened += (_, _) => SerialBox.Focus();
        }

        /// <summary>
        /// A non-blank clipboard text replaces the box contents trimmed and is submitted at once. A
        /// missing clipboard, empty text or any exception leaves the box unchanged.
        /// </summary>
        private async void OnPasteClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard == null) return;
                var text = await clipboard.TryGetTextAsync();
                if (string.IsNullOrWhiteSpace(text)) return;
                SerialBox.Text = text.Trim();
                SerialBox.CaretIndex = SerialBox.Text.Length;
                OnActivateClick(sender, e);
            }
            catch { /* clipboard unavailable — nothing to paste */ }
        }

        private async void OnActivateClick(object? sender, RoutedEventArgs e)
        {
            // A null or whitespace-only entry becomes empty after trimming and gets a warning
            // without any server call.
            string key = (SerialBox.Text ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                ShowStatus("Please enter your serial number.", StatusKind.Warn);
                return;
            }

            // Both inputs stay disabled while activation is awaited. They are re-enabled only on
            // the failure path, since success closes the window.
            ActivateBtn.IsEnabled = false;
            SerialBox.IsEnabled = false;
            ShowStatus("Activating…", StatusKind.Info);

            ActivationResult result;
            try
            {
                result = await NorneTra.ActivateAsync(key);
                // Only ServerUnreachable is retried, and only once, so there are at most two calls
                // 1.5 s apart. Every other result is final.
                if (result == ActivationResult.ServerUnreachable)
                {
                    // Try once more after a short pause.
                    await System.Threading.Tasks.Task.Delay(1500);
                    result = await NorneTra.ActivateAsync(key);
                }
            }
            catch
            {
                // Any exception from either attempt is reported as ServerUnreachable, so the user
                // sees the connection message and LastError, if set.
                result = ActivationResult.ServerUnreachable;
            }

            // On success the controls are left disabled. The owner is updated only when it is a
            // MainWindow; otherwise the window just closes.
            if (result == ActivationResult.Success)
            {
                ShowStatus("Activation successful. Thank you!", StatusKind.Ok);
                (Owner as MainWindow)?.ApplyLicenseState(valid: true);
                Close();
                return;
            }

            ActivateBtn.IsEnabled = true;
            SerialBox.IsEnabled = true;
            string message = MessageFor(result);
            // LastError is added on a new line only for ServerUnreachable, for example after a
            // caught exception, and only when it is non-empty.
            if (result == ActivationResult.ServerUnreachable && !string.IsNullOrEmpty(NorneTra.LastError))
                message += $"\n({NorneTra.LastError})";
            ShowStatus(message, StatusKind.Warn);
        }

        /// <summary>
        /// Success and any unlisted result fall to the generic failure text, though Success never
        /// reaches here from OnActivateClick.
        /// </summary>
        private static string MessageFor(ActivationResult r) => r switch
        {
            ActivationResult.InvalidSerial => "Invalid serial number. Please check that you typed it correctly.",
            ActivationResult.WrongProduct  => "This serial number does not belong to VU Titler.",
            ActivationResult.AlreadyActivatedElsewhere => "This serial number is already active on another computer. You can deactivate it in the licence portal and activate here again.",
            ActivationResult.ServerUnreachable => "Could not reach the activation server. Check your internet connection and try again.",
            ActivationResult.UpdateRequired => "This version is out of date; please update to activate.",
            _ => "Activation failed. Please try again."
        };

        /// <summary>
        /// Makes the status line visible and builds a new brush per call; Info and any other kind
        /// share the default colour.
        /// </summary>
        private void ShowStatus(string text, StatusKind kind)
        {
            StatusText.Text = text;
            StatusText.IsVisible = true;
            StatusText.Foreground = kind switch
            {
                StatusKind.Ok   => new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#A6E3A1")),
                StatusKind.Warn => new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#F38BA8")),
                _               => new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#A6ADC8")),
            };
        }

        /// <summary>
        /// Shell execute opens the checkout address with the system's default handler; a failure to
        /// start it is ignored and the dialog stays open.
        /// </summary>
        private void OnBuyClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://store.example/checkout/titler") { UseShellExecute = true });
            }
            catch { /* browser unavailable — nothing else to do */ }
        }

        /// <summary>
        /// Closing here does not call ApplyLicenseState, so the owner's licence state is left as it
        /// was.
        /// </summary>
        private void OnLimitedClick(object? sender, RoutedEventArgs e) => Close();
    }
}

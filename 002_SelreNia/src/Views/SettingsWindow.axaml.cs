/*
 * A modal dialog that edits fade timings, web control settings, the port and remote-template
 * options, and shows license status. The pre-populating constructor chains to the parameterless
 * one, so wheel handlers and the version label are set up first; it then fills the controls and
 * builds link labels from the host plus the port spinner. Callers should read the public
 * properties only when Saved is true: OnSave copies the control values into them and closes, while
 * Cancel closes and leaves Saved false with the defaults in place. Activation and deactivation go
 * through NorneTra and pass the new state to the owner window when it is a MainWindow.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Diagnostics;

namespace SelreNia.Views
{
    public partial class SettingsWindow : Window
    {
        public bool Saved { get; private set; }
        public int FadeInMs { get; private set; }
        public int FadeOutMs { get; private set; }
        public bool ControlEnabled { get; private set; }
        public string? ControlKey { get; private set; }
        public int Port { get; private set; } = 5005;
        public bool RemoteTemplatesShowClockValues { get; private set; } = true;
        public bool RemoteTemplatesEnabled { get; private set; } = true;

        public SettingsWindow()
        {
            InitializeComponent();

            // Mouse wheel adjusts numeric spinners.
            NudFadeIn.AddHandler(PointerWheelChangedEvent,
                new EventHandler<PointerWheelEventArgs>(OnNudWheel), Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
            NudFadeOut.AddHandler(PointerWheelChangedEvent,
                new EventHandler<PointerWheelEventArgs>(OnNudWheel), Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
            NudPort.AddHandler(PointerWheelChangedEvent,
                new EventHandler<PointerWheelEventArgs>(OnNudWheel), Avalonia.Interactivity.RoutingStrategies.Tunnel, true);

            NudPort.ValueChanged += (_, _) => UpdateWebPanelLinks();

            var vnr = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            LblVersion.Text = $"Version {vnr.ToString(4)}";
        }

        private void OnAboutLinkClick(object? sender, PointerPressedEventArgs e)
        {
            // Opens the URL stored in the Tag, not the displayed text, and swallows any launch
            // failure.
            if (sender is TextBlock tb && tb.Tag is string url && !string.IsNullOrEmpty(url))
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            }
        }

        private void OnNudWheel(object? sender, PointerWheelEventArgs e)
        {
            if (sender is not NumericUpDown nud) return;
            decimal step = nud.Increment;
            // A null Value counts as 0. Wheel up adds one Increment and wheel down subtracts one;
            // for example, with Increment 100 and Value 1550, wheel up gives 1650, which is then
            // clamped to Minimum and Maximum.
            decimal next = nud.Value.GetValueOrDefault() + (e.Delta.Y > 0 ? step : -step);
            nud.Value = Math.Clamp(next, nud.Minimum, nud.Maximum);
            // Marking the event handled stops any further routing of this wheel event.
            e.Handled = true;
        }

        /// <summary>Construct pre-populated with the current option values.</summary>
        public SettingsWindow(
            int fadeInMs,
            int fadeOutMs,
            bool controlEnabled,
            string? controlKey,
            int port,
            string? webServerUrl,
            bool remoteTemplatesEnabled,
            bool remoteTemplatesShowClockValues) : this()
        {
            NudFadeIn.Value = fadeInMs;
            NudFadeOut.Value = fadeOutMs;
            ToggleControl.IsChecked = controlEnabled;
            TxtKey.Text = controlKey ?? "";
            // An out-of-range port falls back to 5005, the same default the Port property starts
            // with.
            NudPort.Value = port is >= 1 and <= 65535 ? port : 5005;
            ToggleRemoteTemplatesEnabled.IsChecked = remoteTemplatesEnabled;
            ToggleRemoteTemplatesClockValues.IsChecked = remoteTemplatesShowClockValues;

            // Web panel links: use the configured host when known.
            _webHost = ExtractHost(webServerUrl);
            UpdateWebPanelLinks();

            RefreshLicenseStatus();
        }

        private string _webHost = "";

        private static string ExtractHost(string? urlPrefix)
        {
            var s = (urlPrefix ?? "").Trim();
            if (string.IsNullOrEmpty(s)) return "";
            try
            {
                if (!s.EndsWith("/")) s += "/";
                var u = new Uri(s);
                return u.Scheme + "://" + u.Host;
            }
            catch
            {
                return s.TrimEnd('/');
            }
        }

        private void UpdateWebPanelLinks()
        {
            int port = (int)(NudPort.Value ?? 5005);
            string baseUrl = string.IsNullOrEmpty(_webHost) ? "" : $"{_webHost}:{port}";
            LblXml.Text = baseUrl + "/xml";
            LblJson.Text = baseUrl + "/json";
            LblBasicScoreboard.Text = baseUrl + "/BasicScoreboard";
            LblRemoteTemplates.Text = baseUrl + "/RemoteTemplates";
        }

        private void RefreshLicenseStatus()
        {
            bool activated = NorneTra.IsActivated;
            LblLicenseStatus.Text = activated ? "Activated on this device" : "Not activated (limited mode)";
            // The two buttons are always opposite, so only the action that applies to the current
            // state is enabled.
            BtnActivate.IsEnabled = !activated;
            BtnDeactivate.IsEnabled = activated;
        }

        private async void OnActivate(object? sender, RoutedEventArgs e)
        {
            var win = new ActivationWindow();
            // Waits for the dialog to close, whatever its outcome, before re-reading the
            // activation state.
            await win.ShowDialog(this);
            RefreshLicenseStatus();
            (Owner as MainWindow)?.ApplyLicenseState(NorneTra.IsActivated);
        }

        private async void OnDeactivate(object? sender, RoutedEventArgs e)
        {
            // Disabling the button and showing progress prevents a second, overlapping
            // deactivation; the button is re-enabled only on failure.
            BtnDeactivate.IsEnabled = false;
            LblLicenseStatus.Text = "Deactivating…";
            bool ok = await NorneTra.DeactivateAsync();
            if (ok)
            {
                RefreshLicenseStatus();
                (Owner as MainWindow)?.ApplyLicenseState(false);
            }
            else
            {
                LblLicenseStatus.Text = "Deactivation failed (no server connection). Try again online.";
                BtnDeactivate.IsEnabled = true;
            }
        }

        private void OnLinkClick(object? sender, PointerPressedEventArgs e)
        {
            // Uses the label's displayed text itself as the launch target.
            if (sender is TextBlock tb && !string.IsNullOrEmpty(tb.Text))
            {
                try { Process.Start(new ProcessStartInfo(tb.Text) { UseShellExecute = true }); } catch { }
            }
        }

        private void OnSave(object? sender, RoutedEventArgs e)
        {
            // Null spinner values fall back to 1600 ms fades and port 5005.
            FadeInMs = (int)(NudFadeIn.Value ?? 1600);
            FadeOutMs = (int)(NudFadeOut.Value ?? 1600);
            ControlEnabled = ToggleControl.IsChecked;
            var key = TxtKey.Text?.Trim();
            // A blank or whitespace-only key is stored as null.
            ControlKey = string.IsNullOrEmpty(key) ? null : key;
            Port = (int)(NudPort.Value ?? 5005);
            RemoteTemplatesShowClockValues = ToggleRemoteTemplatesClockValues.IsChecked;
            RemoteTemplatesEnabled = ToggleRemoteTemplatesEnabled.IsChecked;
            // Enabling remote templates forces ControlEnabled on, even if its toggle was off.
            if (RemoteTemplatesEnabled && !ControlEnabled)
                ControlEnabled = true; // web control is required for RemoteTemplates, BasicScoreboard, automation
            // Saved is set only here, just before closing, so the caller can tell Save apart from
            // Cancel or closing the window.
            Saved = true;
            Close();
        }

        private void OnCancel(object? sender, RoutedEventArgs e) => Close();
    }
}

/*
 * Edits the settings of a list of clock modules in one window and pushes each change live through
 * the caller's apply callback. Initialize sorts the modules, stores a field-by-field snapshot of
 * each and loads the chosen one into the controls while _isInitializing keeps the change handlers
 * quiet. The change handlers route through ApplyCurrent, which reads all controls into one tuple,
 * sends it to _onApply and copies it into the selected entry. Switching modules first writes the
 * controls back into the entry being left. OK calls the commit callback, and Cancel replays the
 * snapshots through _onApply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SelreNia.Services;

namespace SelreNia.Views
{
    public partial class ClockTimerSettingsWindow : Window
    {
        /// <summary>
        /// Receives the module name followed by the fifteen values in ReadCurrent's tuple order:
        /// type, hours, minutes, seconds, target year to second, format, then the four flags.
        /// </summary>
        private Action<string, string, int, int, int, int, int, int, int,
                       int, int, string, bool, bool, bool, bool>? _onApply;
        private Action? _onCommit;
        private Action<string>? _onStart, _onPause, _onStop;
        private Action<string>? _onModuleSelected;
        private string _currentModuleName = "";
        private Action? _onSaveToTemplate;
        /// <summary>
        /// Copies taken at Initialize, kept apart from the list entries because those entries are
        /// changed in place while editing; Cancel replays these to restore every module.
        /// </summary>
        private readonly Dictionary<string, ClockModuleEntry> _initialByName = new();
        /// <summary>
        /// While true, ApplyCurrent and the selection handler return early, so values set from code
        /// are not sent back to the caller as user edits.
        /// </summary>
        private bool _isInitializing;

        public ClockTimerSettingsWindow()
        {
            InitializeComponent();
            // Registered for the tunnel phase so this step logic runs first and can mark the wheel
            // event handled.
            foreach (var nud in new[] { NumericUpDownOra, NumericUpDownPerc, NumericUpDownMasodperc,
                TargetEv, TargetHonap, TargetNap, TargetOra, TargetPerc, TargetMasodperc })
                nud.AddHandler(InputElement.PointerWheelChangedEvent, OnNudWheel, RoutingStrategies.Tunnel);
            
            // Toggles report through PropertyChanged; the handler reacts only to IsChecked
            // changes.
            ToggleShowHours.PropertyChanged += OnTogglePropertyChanged;
            ToggleZeroPadHours.PropertyChanged += OnTogglePropertyChanged;
            ToggleAutoStart.PropertyChanged += OnTogglePropertyChanged;
            ToggleKeepRunning.PropertyChanged += OnTogglePropertyChanged;
        }

        /// <summary>
        /// Until this runs, _onApply is null and _currentModuleName is empty, so ApplyCurrent and
        /// the Start, Pause and Stop buttons do nothing.
        /// </summary>
        public void Initialize(IEnumerable<ClockModuleEntry> modules, string initialName,
            Action<string, string, int, int, int, int, int, int, int, int, int, string, bool, bool, bool, bool> onApply,
            Action onCommit,
            Action<string> onStart, Action<string> onPause, Action<string> onStop,
            Action<string>? onModuleSelected, Action? onSaveToTemplate = null)
        {
            _onApply = onApply; _onCommit = onCommit;
            _onStart = onStart; _onPause = onPause; _onStop = onStop;
            _onModuleSelected = onModuleSelected;
            _onSaveToTemplate = onSaveToTemplate;
            BtnSaveToTemplate.IsVisible = onSaveToTemplate != null;

            // Sorted by name, ignoring case, for the combo box; the selection handler and
            // ApplyCurrent later write into these entries.
            var sorted = modules.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
            _initialByName.Clear();
            foreach (var m in sorted)
            {
                // If two modules share a name, the one later in sorted order overwrites the
                // earlier snapshot.
                _initialByName[m.Name] = new ClockModuleEntry
                {
                    Name = m.Name,
                    ClockType = m.ClockType,
                    Hours = m.Hours,
                    Minutes = m.Minutes,
                    Seconds = m.Seconds,
                    TargetYear = m.TargetYear,
                    TargetMonth = m.TargetMonth,
                    TargetDay = m.TargetDay,
                    TargetHour = m.TargetHour,
                    TargetMinute = m.TargetMinute,
                    TargetSecond = m.TargetSecond,
                    Format = m.Format,
                    ShowHours = m.ShowHours,
                    ZeroPadHours = m.ZeroPadHours,
                    AutoStart = m.AutoStart,
                    KeepRunning = m.KeepRunning,
                };
            }

            // Assigning ItemsSource, SelectedItem and control values can raise change events; the
            // flag stops those from reaching _onApply with half-loaded values.
            _isInitializing = true;
            CmbModules.ItemsSource = sorted;
            var selected = !string.IsNullOrEmpty(initialName)
                ? sorted.FirstOrDefault(m => m.Name == initialName)
                : null;
            // Example: initialName "B" not in the list falls back to the first sorted module; with
            // an empty list nothing is selected and no values are loaded.
            if (selected == null && sorted.Count > 0) selected = sorted[0];
            
            CmbModules.SelectedItem = selected;
            if (selected != null)
            {
                _currentModuleName = selected.Name;
                ApplyValuesToControls(selected);
            }
            _isInitializing = false;
        }

        private void OnModuleSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            
            // Save current values to the module we are leaving
            if (e.RemovedItems != null)
            {
                // The controls still show the module being left at this point, because the new one
                // is loaded only after this loop.
                foreach (var removed in e.RemovedItems)
                {
                    if (removed is ClockModuleEntry prev)
                    {
                        var cur = ReadCurrent();
                        prev.ClockType = cur.Type;
                        prev.Hours = cur.Hours;
                        prev.Minutes = cur.Minutes;
                        prev.Seconds = cur.Seconds;
                        prev.TargetYear = cur.TargetYear;
                        prev.TargetMonth = cur.TargetMonth;
                        prev.TargetDay = cur.TargetDay;
                        prev.TargetHour = cur.TargetHour;
                        prev.TargetMinute = cur.TargetMinute;
                        prev.TargetSecond = cur.TargetSecond;
                        prev.Format = cur.Format;
                        prev.ShowHours = cur.ShowHours;
                        prev.ZeroPadHours = cur.ZeroPadHours;
                        prev.AutoStart = cur.AutoStart;
                        prev.KeepRunning = cur.KeepRunning;
                    }
                }
            }

            // Load new values
            if (CmbModules.SelectedItem is ClockModuleEntry next)
            {
                _currentModuleName = next.Name;
                // Guarded again so loading the new module's values does not push them back through
                // ApplyCurrent.
                _isInitializing = true;
                ApplyValuesToControls(next);
                _isInitializing = false;
                
                // Called only after the controls show the new module.
                _onModuleSelected?.Invoke(next.Name);
            }
        }

        /// <summary>
        /// An unknown ClockType falls back to Clock, and any Format other than "12h" selects 24h.
        /// </summary>
        private void ApplyValuesToControls(ClockModuleEntry m)
        {
            switch (m.ClockType)
            {
                case "CountdownValue": RbCountdownValue.IsChecked = true; break;
                case "CountdownTarget": RbCountdownTarget.IsChecked = true; break;
                case "Stopwatch": RbStopwatch.IsChecked = true; break;
                default: RbClock.IsChecked = true; break;
            }
            
            NumericUpDownOra.Value = m.Hours;
            NumericUpDownPerc.Value = m.Minutes;
            NumericUpDownMasodperc.Value = m.Seconds;
            TargetEv.Value = m.TargetYear;
            TargetHonap.Value = m.TargetMonth;
            TargetNap.Value = m.TargetDay;
            TargetOra.Value = m.TargetHour;
            TargetPerc.Value = m.TargetMinute;
            TargetMasodperc.Value = m.TargetSecond;
            
            if (m.Format == "12h") RbFmt12.IsChecked = true; else RbFmt24.IsChecked = true;
            
            ToggleShowHours.IsChecked = m.ShowHours;
            ToggleZeroPadHours.IsChecked = m.ZeroPadHours;
            ToggleAutoStart.IsChecked = m.AutoStart;
            ToggleKeepRunning.IsChecked = m.KeepRunning;
            
            // Called explicitly so the enabled controls and forced toggle values match the loaded
            // type.
            UpdateControlEnableStates();
        }

        private void UpdateControlEnableStates()
        {
            // Same check order as ReadCurrent; with no type radio checked the kind is Clock.
            var kind = RbCountdownValue.IsChecked == true ? "CountdownValue"
                     : RbCountdownTarget.IsChecked == true ? "CountdownTarget"
                     : RbStopwatch.IsChecked == true ? "Stopwatch"
                     : "Clock";

            var isValueCountdown = kind == "CountdownValue";
            NumericUpDownOra.IsEnabled = isValueCountdown;
            NumericUpDownPerc.IsEnabled = isValueCountdown;
            NumericUpDownMasodperc.IsEnabled = isValueCountdown;

            var isTargetCountdown = kind == "CountdownTarget";
            TargetEv.IsEnabled = isTargetCountdown;
            TargetHonap.IsEnabled = isTargetCountdown;
            TargetNap.IsEnabled = isTargetCountdown;
            TargetOra.IsEnabled = isTargetCountdown;
            TargetPerc.IsEnabled = isTargetCountdown;
            TargetMasodperc.IsEnabled = isTargetCountdown;

            // Auto start and keep running apply only to Stopwatch and CountdownValue. For Clock
            // and CountdownTarget, auto start is forced on and keep running is forced off; for
            // example, going from a Stopwatch with auto start off to Clock turns auto start on.
            var isAutoStartRelevant = kind == "Stopwatch" || kind == "CountdownValue";
            ToggleAutoStart.IsEnabled = isAutoStartRelevant;
            if (!isAutoStartRelevant && !ToggleAutoStart.IsChecked) ToggleAutoStart.IsChecked = true;
            
            ToggleKeepRunning.IsEnabled = isAutoStartRelevant;
            if (!isAutoStartRelevant && ToggleKeepRunning.IsChecked) ToggleKeepRunning.IsChecked = false;
        }

        private (string Type, int Hours, int Minutes, int Seconds,
                 int TargetYear, int TargetMonth, int TargetDay, int TargetHour, int TargetMinute, int TargetSecond,
                 string Format, bool ShowHours, bool ZeroPadHours, bool AutoStart, bool KeepRunning) ReadCurrent()
        {
            var kind = RbCountdownValue.IsChecked == true ? "CountdownValue"
                     : RbCountdownTarget.IsChecked == true ? "CountdownTarget"
                     : RbStopwatch.IsChecked == true ? "Stopwatch" : "Clock";

            // A cleared field reads as 0, and the decimal is truncated to an int.
            int h = (int)NumericUpDownOra.Value.GetValueOrDefault();
            int m = (int)NumericUpDownPerc.Value.GetValueOrDefault();
            int s = (int)NumericUpDownMasodperc.Value.GetValueOrDefault();
            
            int tYear = (int)TargetEv.Value.GetValueOrDefault();
            // Month and day default to 1 rather than 0, so clearing them still gives a valid
            // calendar value.
            int tMonth = (int)TargetHonap.Value.GetValueOrDefault(1);
            int tDay = (int)TargetNap.Value.GetValueOrDefault(1);
            int tHour = (int)TargetOra.Value.GetValueOrDefault();
            int tMin = (int)TargetPerc.Value.GetValueOrDefault();
            int tSec = (int)TargetMasodperc.Value.GetValueOrDefault();
            
            var format = RbFmt12.IsChecked == true ? "12h" : "24h";
            
            bool showH = ToggleShowHours.IsChecked;
            bool zeroPad = ToggleZeroPadHours.IsChecked;
            bool autoStart = ToggleAutoStart.IsChecked;
            bool keepRunning = ToggleKeepRunning.IsChecked;

            return (kind, h, m, s, tYear, tMonth, tDay, tHour, tMin, tSec, format, showH, zeroPad, autoStart, keepRunning);
        }

        private void ApplyCurrent()
        {
            // Returns during loading, before Initialize, or when no module is selected.
            if (_isInitializing || _onApply == null || string.IsNullOrEmpty(_currentModuleName)) return;
            var c = ReadCurrent();
            _onApply(_currentModuleName, c.Type, c.Hours, c.Minutes, c.Seconds,
                c.TargetYear, c.TargetMonth, c.TargetDay, c.TargetHour, c.TargetMinute, c.TargetSecond,
                c.Format, c.ShowHours, c.ZeroPadHours, c.AutoStart, c.KeepRunning);

            // Update local list state
            if (CmbModules.SelectedItem is ClockModuleEntry current && current.Name == _currentModuleName)
            {
                current.ClockType = c.Type;
                current.Hours = c.Hours;
                current.Minutes = c.Minutes;
                current.Seconds = c.Seconds;
                current.TargetYear = c.TargetYear;
                current.TargetMonth = c.TargetMonth;
                current.TargetDay = c.TargetDay;
                current.TargetHour = c.TargetHour;
                current.TargetMinute = c.TargetMinute;
                current.TargetSecond = c.TargetSecond;
                current.Format = c.Format;
                current.ShowHours = c.ShowHours;
                current.ZeroPadHours = c.ZeroPadHours;
                current.AutoStart = c.AutoStart;
                current.KeepRunning = c.KeepRunning;
            }
        }

        // --- Event Handlers ---
        
        private void OnTypeChanged(object? sender, RoutedEventArgs e)
        {
            if (sender == RbCountdownTarget && RbCountdownTarget.IsChecked == true)
            {
                if (!_isInitializing) // Only set defaults if user manually changes it
                {
                    // Example: at 14:30:00 the target becomes today at 15:30:00; at 23:45 it
                    // becomes 00:45 the next day, because AddHours carries over into the date.
                    var def = DateTime.Now.AddHours(1);
                    TargetEv.Value = def.Year;
                    TargetHonap.Value = def.Month;
                    TargetNap.Value = def.Day;
                    TargetOra.Value = def.Hour;
                    TargetPerc.Value = def.Minute;
                    TargetMasodperc.Value = def.Second;
                }
            }
            // Runs before ApplyCurrent so any auto-start or keep-running value forced here is
            // included in the pushed values.
            UpdateControlEnableStates();
            ApplyCurrent();
        }

        private void OnNumericValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => ApplyCurrent();
        private void OnFormatChanged(object? sender, RoutedEventArgs e) => ApplyCurrent();
        private void OnTogglePropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Controls.CustomToggle.IsCheckedProperty)
                ApplyCurrent();
        }

        private void OnNudWheel(object? sender, PointerWheelEventArgs e)
        {
            if (sender is not NumericUpDown nud) return;
            // Example: value 7 with Ctrl and the wheel up gives 12; with Shift and the wheel down
            // gives -3, clamped to Minimum. Ctrl takes precedence when both keys are held.
            decimal step = e.Delta.Y > 0 ? 1m : -1m;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) step *= 5;
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) step *= 10;
            // An empty value counts as 0 before the step is added.
            var newVal = (nud.Value ?? 0) + step;
            if (newVal < nud.Minimum) newVal = nud.Minimum;
            if (newVal > nud.Maximum) newVal = nud.Maximum;
            nud.Value = newVal;
            // Marked handled so the NumericUpDown does not also apply its own wheel step.
            e.Handled = true;
        }

        /// <summary>
        /// Each button acts on the module currently shown and does nothing when none is selected.
        /// </summary>
        private void OnStartClicked(object? sender, RoutedEventArgs e) { if (!string.IsNullOrEmpty(_currentModuleName)) _onStart?.Invoke(_currentModuleName); }
        private void OnPauseClicked(object? sender, RoutedEventArgs e) { if (!string.IsNullOrEmpty(_currentModuleName)) _onPause?.Invoke(_currentModuleName); }
        private void OnStopClicked(object? sender, RoutedEventArgs e) { if (!string.IsNullOrEmpty(_currentModuleName)) _onStop?.Invoke(_currentModuleName); }
        /// <summary>
        /// Pushes the latest control values first so the template is saved with them.
        /// </summary>
        private void OnSaveToTemplateClicked(object? sender, RoutedEventArgs e) { ApplyCurrent(); _onSaveToTemplate?.Invoke(); }

        /// <summary>
        /// No apply is needed here because edits were already pushed as they happened.
        /// </summary>
        private void OnOk(object? sender, RoutedEventArgs e) { _onCommit?.Invoke(); Close(); }
        private void OnCancel(object? sender, RoutedEventArgs e)
        {
            if (_onApply != null)
            {
                // Revert without reloading files (which would restart running timers)
                foreach (var kvp in _initialByName)
                {
                    // Every snapshot is replayed, including modules that were never opened in this
                    // window.
                    var m = kvp.Value;
                    _onApply(m.Name, m.ClockType, m.Hours, m.Minutes, m.Seconds,
                        m.TargetYear, m.TargetMonth, m.TargetDay, m.TargetHour, m.TargetMinute, m.TargetSecond,
                        m.Format, m.ShowHours, m.ZeroPadHours, m.AutoStart, m.KeepRunning);
                }
            }
            Close();
        }
    }
}

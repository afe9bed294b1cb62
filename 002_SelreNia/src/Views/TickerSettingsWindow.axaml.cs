/*
 * Settings window for a scrolling ticker that pushes every edit live to a caller-supplied callback
 * and can roll it back. Initialize stores the callbacks and a snapshot of starting values, then
 * fills the controls while _isInitializing keeps the change handlers quiet. UpdateFromModule
 * refreshes the controls the same way without touching the snapshot, and SetInitialValues replaces
 * the snapshot alone. The change handlers all funnel into ApplyCurrent, which reads every control
 * and calls the apply callback. OK calls the commit callback and closes, while Cancel resends the
 * snapshot through the apply callback first.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Input.Platform;
using System;
using Avalonia.Platform.Storage;
using System.Linq;

namespace SelreNia.Views;

public partial class TickerSettingsWindow : Window
{
    private Action<string, string, string, double, double>? _onApply;
    private Action? _onCommit;
    private string _initialText = "";
    private string _initialSource = "Inline";
    private string _initialFilePath = "";
    private double _initialSpeed = 100;
    private double _initialGap = 50;
    /// <summary>
    /// Set while the window itself writes to the controls, so that ApplyCurrent skips those
    /// programmatic changes and they are not echoed back to the caller.
    /// </summary>
    private bool _isInitializing = false;

    public TickerSettingsWindow()
    {
        InitializeComponent();
        // Tunnel routing lets this handler see Ctrl+V before the TextBox runs its own paste.
        TxtText.AddHandler(KeyDownEvent, OnTxtTextKeyDown, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
    }

    private async void OnTxtTextKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.V && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
            {
                // Marked before the await, so neither the TextBox's own paste nor the bubble call
                // pastes again.
                e.Handled = true;
                // Any clipboard failure is swallowed, so the paste simply does not happen.
                try
                {
                    var text = await clipboard.TryGetTextAsync();
                    if (text != null)
                    {
                        // Form C composes sequences such as "e" followed by a combining acute
                        // accent into the single code point "é".
                        var normalized = text.Normalize(System.Text.NormalizationForm.FormC);
                        var current = TxtText.Text ?? "";
                        var start = TxtText.SelectionStart;
                        var end = TxtText.SelectionEnd;
                        // A backward selection has its start after its end, so min and max restore
                        // the order. For "abcdef" selected from 4 back to 1, before is "a", after
                        // is "ef", the pasted text replaces "bcd", and the caret lands at 1 plus
                        // its length.
                        var selStart = Math.Min(start, end);
                        var selEnd = Math.Max(start, end);
                        var before = current.Substring(0, Math.Min(selStart, current.Length));
                        var after = selEnd < current.Length ? current.Substring(selEnd) : "";
                        TxtText.Text = before + normalized + after;
                        TxtText.CaretIndex = before.Length + normalized.Length;
                    }
                }
                catch { }
            }
        }
    }

    public void Initialize(string text, string source, string filePath, double speed, double gap,
        Action<string, string, string, double, double>? onApply = null,
        Action? onCommit = null)
    {
        _isInitializing = true;
        _onApply = onApply;
        _onCommit = onCommit;
        _initialText = text ?? "";
        _initialSource = source ?? "Inline";
        _initialFilePath = filePath ?? "";
        _initialSpeed = speed;
        _initialGap = gap;

        TxtText.Text = _initialText;
        TxtFilePath.Text = _initialFilePath;
        // Only the displayed values are clamped to 20..400. The snapshot keeps the raw speed and
        // gap, so Cancel reports them unchanged.
        NudSpeed.Value = (decimal)Math.Clamp(speed, 20, 400);
        NudGap.Value = (decimal)Math.Clamp(gap, 20, 400);

        // Any source other than "File", including null, selects Inline.
        if (_initialSource == "File")
            RbFile.IsChecked = true;
        else
            RbInline.IsChecked = true;
        _isInitializing = false;
    }

    public void UpdateFromModule(string text, string source, string filePath, double speed, double gap)
    {
        _isInitializing = true;
        TxtText.Text = text ?? "";
        TxtFilePath.Text = filePath ?? "";
        NudSpeed.Value = (decimal)Math.Clamp(speed, 20, 400);
        NudGap.Value = (decimal)Math.Clamp(gap, 20, 400);

        if ((source ?? "Inline") == "File")
            RbFile.IsChecked = true;
        else
            RbInline.IsChecked = true;
        _isInitializing = false;
    }

    /// <summary>
    /// Replaces only the values that Cancel restores, leaving the controls and callbacks as they
    /// are.
    /// </summary>
    public void SetInitialValues(string text, string source, string filePath, double speed, double gap)
    {
        _initialText = text ?? "";
        _initialSource = source ?? "Inline";
        _initialFilePath = filePath ?? "";
        _initialSpeed = speed;
        _initialGap = gap;
    }

    private void ApplyCurrent()
    {
        // Does nothing while controls are being filled, or when no apply callback was given.
        if (_isInitializing || _onApply == null) return;
        var source = RbFile.IsChecked == true ? "File" : "Inline";
        var text = TxtText.Text ?? "";
        var filePath = TxtFilePath.Text ?? "";
        // Empty numeric boxes fall back to 100 and 50, the same values the snapshot fields start
        // with.
        var speed = (double)(NudSpeed.Value ?? 100);
        var gap = (double)(NudGap.Value ?? 50);
        _onApply(text, source, filePath, speed, gap);
    }

    private void OnSourceChanged(object? sender, RoutedEventArgs e)
    {
        ApplyCurrent();
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        ApplyCurrent();
    }

    private void OnFilePathChanged(object? sender, TextChangedEventArgs e)
    {
        ApplyCurrent();
    }

    private void OnNumericValueChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        ApplyCurrent();
    }

    private void OnNumericPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        if (sender is NumericUpDown nud)
        {
            decimal val = nud.Value ?? 0;
            // Standard precise step is 1, large step is 10
            decimal step = e.Delta.Y > 0 ? new decimal(1) : -1;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) step *= new decimal(10);

            decimal min = nud.Minimum;
            decimal max = nud.Maximum;

            decimal newValue = val + step;
            if (newValue < min) newValue = min;
            if (newValue > max) newValue = max;

            nud.Value = newValue;
            // Marked handled so the wheel does not also drive the control's own handling.
            e.Handled = true;
        }
    }

    private async void OnBrowse(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Errors from the picker are swallowed, leaving the path unchanged.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Text File",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Text Files") { Patterns = new[] { "*.txt", "*.csv", "*.log" } }, new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } } }
            });
            if (files.Count > 0)
            {
                TxtFilePath.Text = files[0].Path.LocalPath;
                // Picking a file also switches the source to File.
                RbFile.IsChecked = true;
            }
        }
        catch { }
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // The live-applied values stay in place; OK only signals the commit.
        _onCommit?.Invoke();
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        // Replays the snapshot through the apply callback, undoing every live edit made since the
        // snapshot was taken.
        _onApply?.Invoke(_initialText, _initialSource, _initialFilePath, _initialSpeed, _initialGap);
        Close();
    }
}

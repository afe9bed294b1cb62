/*
 * Shows a modal color picker and reports the chosen color only through a callback. Show creates
 * the dialog and calls Initialize to store the callback and seed the picker before display. OK
 * passes the picker's color to the callback and closes, while Cancel closes without calling it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace SelreNia.Views;

public partial class ColorPickerDialog : Window
{
    private Action<Color>? _onColorSelected;

    public ColorPickerDialog()
    {
        InitializeComponent();
    }

    public static void Show(Window parent, Color initial, Action<Color> onSelected)
    {
        var dlg = new ColorPickerDialog();
        dlg.Initialize(initial, onSelected);
        // The task from ShowDialog is not awaited, so Show returns at once.
        dlg.ShowDialog(parent);
    }

    private void Initialize(Color initial, Action<Color> onSelected)
    {
        _onColorSelected = onSelected;

        // Ensure initial color is set properly (force opaque if transparent)
        Picker.Color = initial.A == 0
            ? Color.FromArgb(255, initial.R, initial.G, initial.B)
            : initial;
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        _onColorSelected?.Invoke(Picker.Color);
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}

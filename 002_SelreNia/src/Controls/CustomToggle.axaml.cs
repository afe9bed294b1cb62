/*
 * Two-state toggle: each pointer press flips the IsChecked styled property, and every change to it
 * is mirrored into a ":checked" pseudo-class for styling.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace SelreNia.Controls;

public partial class CustomToggle : UserControl
{
    public static readonly StyledProperty<bool> IsCheckedProperty =
        AvaloniaProperty.Register<CustomToggle, bool>(nameof(IsChecked), false);

    public bool IsChecked
    {
        get => GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }
    
    public CustomToggle()
    {
        InitializeComponent();
    }
    
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsCheckedProperty && e.NewValue is bool isChecked)
        {
            // Done here rather than in the click handler so bindings and code setters also update
            // the style.
            PseudoClasses.Set(":checked", isChecked);
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        IsChecked = !IsChecked;
        // Keeps the press from bubbling to parent controls.
        e.Handled = true;
    }
}

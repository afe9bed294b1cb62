/*
 * Holds a position, an Avalonia color and a Border marker, plus a settable selection flag.
 */
using Avalonia.Controls;
using Avalonia.Media;
using SelreNia.Views;

namespace SelreNia.Views;

public class GradientStopItem
{
    public double Position { get; set; }
    public Color Color { get; set; }
    /// <summary>
    /// Stays null until a caller assigns a Border.
    /// </summary>
    public Border Marker { get; set; }
    private bool _isSelected;
    public bool IsSelected { set { _isSelected = value; } }
}

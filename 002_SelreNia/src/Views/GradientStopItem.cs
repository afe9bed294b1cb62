/*
 * Mutable data class: stop position and color, an optional marker control, and a selection flag
 * that can be set but not read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;

namespace SelreNia.Views
{
    // Reusable Gradient Stop Item Model
    public class GradientStopItem
    {
        public double Position { get; set; }
        public Color Color { get; set; }
        public Border? Marker { get; set; }
        private bool _isSelected;
        /// <summary>
        /// Set-only property; the value lands in _isSelected, which has no public getter.
        /// </summary>
        public bool IsSelected { set { _isSelected = value; } }
    }
}

using Avalonia.Media;

namespace SelreNia.Views;

/// <summary>One background swatch: its colour in the program and on the web output.</summary>
public record BackgroundPreset(Color AvaloniaColor, string CssColor, bool IsTransparent = false);

/// <summary>
/// The preview/output background swatches. Index 3 (magenta) is the default. The transparent one
/// shows as a checkerboard in the preview and leaves the web output see-through.
/// </summary>
public static class BackgroundPresets
{
    public static readonly BackgroundPreset[] Presets =
    {
        new(Colors.Black, "#000000"),
        new(Colors.White, "#FFFFFF"),
        new(Color.FromRgb(0, 255, 0), "#00FF00"),
        new(Color.FromRgb(255, 0, 255), "#FF00FF"),
        new(Color.FromRgb(0, 0, 255), "#0000FF"),
        new(Colors.Transparent, "transparent", IsTransparent: true),
    };
}

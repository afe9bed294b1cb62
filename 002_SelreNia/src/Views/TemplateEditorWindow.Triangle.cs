/*
 * Builds the closed triangle outline used for triangle modules, sized to a given width and height.
 * The figure starts at the top center, runs to the bottom right and bottom left, and is closed
 * back to the start.
 */
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

using Path = System.IO.Path;

namespace SelreNia.Views;

public partial class TemplateEditorWindow
{
    // StartPoint (a/2, 0) oben, danach (a, b) → (0, b): oben Spitze, unten Basis.
    private Avalonia.Media.Geometry CreateTriangleGeometry(double a, double b)
    {
        var geo = new Avalonia.Media.PathGeometry();
        var fig = new Avalonia.Media.PathFigure
        {
            StartPoint = new Avalonia.Point(a / 2.0, 0),
            IsClosed = true,
        };
        // The null-coalescing assignments make sure the segment and figure collections exist
        // before adding. For example, a=100 and b=80 gives (50,0), (100,80), (0,80).
        fig.Segments ??= new Avalonia.Media.PathSegments();
        fig.Segments.Add(new Avalonia.Media.LineSegment { Point = new Avalonia.Point(a, b) });
        fig.Segments.Add(new Avalonia.Media.LineSegment { Point = new Avalonia.Point(0, b) });
        geo.Figures ??= new Avalonia.Media.PathFigures();
        geo.Figures.Add(fig);
        return geo;
    }

}

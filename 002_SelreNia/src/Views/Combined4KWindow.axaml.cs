/*
 * Displays one combined frame with an optional overlay of four corner labels. SetFrame swaps the
 * image and forces a redraw. SetIdentify sets all four label texts, then shows or hides their
 * grid.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace SelreNia.Views;

public partial class Combined4KWindow : Window
{
    public Combined4KWindow()
    {
        InitializeComponent();
    }

    public void SetFrame(Bitmap bitmap)
    {
        CombImage.Source = bitmap;
        CombImage.InvalidateVisual();
    }

    public void SetIdentify(bool show, string tlText, string trText, string blText, string brText)
    {
        LblTL.Text = tlText;
        LblTR.Text = trText;
        LblBL.Text = blText;
        LblBR.Text = brText;
        IdentifyGrid.IsVisible = show;
    }
}

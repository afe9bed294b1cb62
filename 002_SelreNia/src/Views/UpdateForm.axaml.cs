/*
 * Shows a dialog with a message and, when the given text parses as an absolute URI, a clickable
 * link that opens it through the operating system's default handler; the OK button closes the
 * window.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SelreNia.Views;

/// <summary>
/// Form pro informování o nové verzi nebo dostupnosti projekt. stránky (+ linku)
/// </summary>
public partial class UpdateForm : Window
{
    private bool? Result { get; set; }

    private readonly string _updateUrl = string.Empty;

    public UpdateForm()
        => InitializeComponent();

    public UpdateForm(string message, string updateUrl)
        : this()
    {
        _updateUrl = updateUrl ?? string.Empty;
        TitleText.Text = _updateUrl == "https://buymeacoffee.com/example-creator" ? "Donation" : "Update available";
        lblMessage.Text = message ?? string.Empty;
        // The link shows only for an absolute URI; otherwise the label is cleared and hidden, so
        // there is nothing to click.
        if (Uri.TryCreate(_updateUrl, UriKind.Absolute, out _))
        {
            LinkLabel.Text = _updateUrl;
            LinkLabel.IsVisible = true;
        }
        else
        {
            LinkLabel.Text = string.Empty;
            LinkLabel.IsVisible = false;
        }
    }

    private void LinkLabel_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the operating system's default handler; any start
            // failure is swallowed and the dialog stays open.
            Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    private void BtnOK_Click(object? sender, RoutedEventArgs e)
    {
        Result = true;
        Close();
    }
}

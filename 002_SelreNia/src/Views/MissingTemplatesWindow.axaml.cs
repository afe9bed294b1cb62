/*
 * Presents a modal dialog that lists templates which could not be found and reports which of three
 * actions the user picked. ShowAsync builds the window, fills it through Initialize, awaits
 * ShowDialog, then reads the choice that a button handler stored through Finish before closing. If
 * the window is closed without a button, the result keeps its default value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace SelreNia.Views;

public partial class MissingTemplatesWindow : Window
{
    /// <summary>
    /// Set only by Finish and read by ShowAsync after the dialog has closed.
    /// </summary>
    MissingTemplatesChoice _result;

    public MissingTemplatesWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the "missing templates" dialog and returns the user's choice.
    /// </summary>
    public static async Task<MissingTemplatesChoice> ShowAsync(
        Window owner,
        IReadOnlyList<string> missingNames,
        int total,
        string listFolder,
        string? note = null)
    {
        var w = new MissingTemplatesWindow();
        w.Initialize(missingNames, total, listFolder, note);
        await w.ShowDialog(owner);
        return w._result;
    }

    void Initialize(IReadOnlyList<string> missingNames, int total, string listFolder, string? note)
    {
        // One missing name gets singular wording; 3 of 10 gives "3 of the 10 templates in the list
        // could not be found:".
        TxtSummary.Text = missingNames.Count == 1
            ? $"1 of the {total} templates in the list could not be found:"
            : $"{missingNames.Count} of the {total} templates in the list could not be found:";

        foreach (var name in missingNames)
        {
            ListPanel.Children.Add(new TextBlock
            {
                Text = name,
                Foreground = new SolidColorBrush(Color.Parse("#FF9399B2")),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        if (!string.IsNullOrEmpty(note))
        {
            TxtNote.Text = note;
            TxtNote.IsVisible = true;
        }

        // Searching next to the list is offered only when the folder exists, and the tooltip then
        // shows its path.
        if (string.IsNullOrEmpty(listFolder) || !System.IO.Directory.Exists(listFolder))
        {
            BtnNextToList.IsEnabled = false;
        }
        else
        {
            ToolTip.SetTip(BtnNextToList, listFolder);
        }
    }

    void OnSearchNextToList(object? sender, RoutedEventArgs e) => Finish(MissingTemplatesChoice.SearchNextToList);
    void OnChooseFolder(object? sender, RoutedEventArgs e) => Finish(MissingTemplatesChoice.ChooseFolder);
    void OnContinue(object? sender, RoutedEventArgs e) => Finish(MissingTemplatesChoice.Continue);

    void Finish(MissingTemplatesChoice choice)
    {
        // Stored before Close, so the ShowDialog awaited in ShowAsync returns with the choice
        // already set.
        _result = choice;
        Close();
    }
}

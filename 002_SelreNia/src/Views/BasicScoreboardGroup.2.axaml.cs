/*
 * Shows one scoreboard group and re-raises its button clicks and module selection changes as its
 * own events, with itself as sender, so a subscriber can read GroupIndex and do the scoring.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
namespace SelreNia.Views;

public partial class BasicScoreboardGroup : UserControl
{
    public int GroupIndex { get; private set; }

    public event EventHandler? MinusClicked;
    public event EventHandler? PlusClicked;
    public event EventHandler? ResetClicked;
    public event EventHandler? ModuleChanged;

    public BasicScoreboardGroup()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The index is zero-based but displayed one-based: index 0 shows "1" and "Group 1".
    /// </summary>
    public void Initialize(int index)
    {
        GroupIndex = index;
        GroupNumber.Text = (index + 1).ToString();
        NameBox.Text = $"Group {index + 1}";
    }

    private void OnMinusClick(object sender, RoutedEventArgs e)
    {
        MinusClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnPlusClick(object sender, RoutedEventArgs e)
    {
        PlusClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        ResetClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnModuleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Carries no selection details; subscribers must read the control's state themselves.
        ModuleChanged?.Invoke(this, EventArgs.Empty);
    }
}

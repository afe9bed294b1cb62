/*
 * Re-raises one scoreboard row's button clicks and module selection as plain events, with the row
 * itself as sender, so handlers can read GroupIndex from it. Initialize must be called after
 * construction to set the index, the number label and the default name.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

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

    public void Initialize(int groupIndex)
    {
        GroupIndex = groupIndex;
        // The index is zero-based but shown one-based: index 0 shows "1" and the name "Group 1".
        GroupNumber.Text = (groupIndex + 1).ToString();
        NameBox.Text = $"Group {groupIndex + 1}";
    }

    private void OnMinusClick(object? sender, RoutedEventArgs e) => MinusClicked?.Invoke(this, EventArgs.Empty);
    private void OnPlusClick(object? sender, RoutedEventArgs e) => PlusClicked?.Invoke(this, EventArgs.Empty);
    private void OnResetClick(object? sender, RoutedEventArgs e) => ResetClicked?.Invoke(this, EventArgs.Empty);
    private void OnModuleSelectionChanged(object? sender, SelectionChangedEventArgs e) => ModuleChanged?.Invoke(this, EventArgs.Empty);
}

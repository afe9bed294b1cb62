/*
 * Sets horizontal and vertical text alignment on the selected text, ticker and clock modules,
 * redraws them and shows the result on the toolbar buttons. The six button handlers all call
 * SetTextAlignment. It writes the alignment strings, calls RefreshModuleCanvas for each module,
 * then reorders the canvas, updates the buttons and saves one undo state. RefreshModuleCanvas
 * rebuilds a module's canvas element and selection border. During inline editing it also copies
 * the module's style onto the editing TextBox.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Media;

namespace SelreNia.Views;

public partial class TemplateEditorWindow
{
    private void OnAlignLeft(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetTextAlignment("Left", null);
    private void OnAlignCenter(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetTextAlignment("Center", null);
    private void OnAlignRight(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetTextAlignment("Right", null);
    private void OnAlignTop(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetTextAlignment(null, "Top");
    /// <summary>
    /// Vertical middle uses the same "Center" string as horizontal center; the axis is chosen by
    /// which parameter is non-null.
    /// </summary>
    private void OnAlignMiddle(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetTextAlignment(null, "Center");
    private void OnAlignBottom(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetTextAlignment(null, "Bottom");

    /// <summary>
    /// A null argument leaves that axis unchanged, so one call can set either axis or both.
    /// </summary>
    private void SetTextAlignment(string? hAlign, string? vAlign)
    {
        var changed = false;
        foreach (var module in _selectedModules)
        {
            // Only text, ticker and clock modules take alignment; other selected modules are
            // skipped and do not set changed.
            if (module.Type != ModuleType.Text && module.Type != ModuleType.Ticker && module.Type != ModuleType.Clock) continue;
            if (hAlign != null) { module.TextAlign = hAlign; changed = true; }
            if (vAlign != null) { module.VerticalAlign = vAlign; changed = true; }
            RefreshModuleCanvas(module);
        }
        // If no eligible module was touched, nothing is reordered and no undo state is saved, so
        // clicking with only shapes selected adds nothing to history.
        if (changed)
        {
            RefreshCanvasZOrder();
            UpdateAlignButtons();
            SaveState("SetTextAlignment");
        }
    }

    /// <summary>
    /// Reflects only the first selected module; with a mixed selection the other modules' alignment
    /// is not shown.
    /// </summary>
    private void UpdateAlignButtons()
    {
        if (_selectedModules.Count == 0) return;
        var module = _selectedModules[0];
        // When the first module is not a text type, the method returns and the buttons keep their
        // previous colors.
        if (module.Type != ModuleType.Text && module.Type != ModuleType.Ticker && module.Type != ModuleType.Clock) return;

        var activeBrush = new SolidColorBrush(Color.Parse("#FF6B6D7D"));
        var inactiveBrush = new SolidColorBrush(Color.Parse("#FF313244"));

        BtnAlignLeft.Background = module.TextAlign == "Left" ? activeBrush : inactiveBrush;
        BtnAlignCenter.Background = module.TextAlign == "Center" ? activeBrush : inactiveBrush;
        BtnAlignRight.Background = module.TextAlign == "Right" ? activeBrush : inactiveBrush;
        BtnAlignTop.Background = module.VerticalAlign == "Top" ? activeBrush : inactiveBrush;
        BtnAlignMiddle.Background = module.VerticalAlign == "Center" ? activeBrush : inactiveBrush;
        BtnAlignBottom.Background = module.VerticalAlign == "Bottom" ? activeBrush : inactiveBrush;
    }

    /// <summary>
    /// Replaces the module's canvas element with a freshly built one instead of patching it, so any
    /// property change becomes visible.
    /// </summary>
    private void RefreshModuleCanvas(ModuleItem module)
    {
        if (module.CanvasElement != null)
            EditorCanvas.Children.Remove(module.CanvasElement);

        module.CanvasElement = CreateCanvasElement(module);
        // The module is only treated as being edited when editing is active, this module is the
        // edited one, and the TextBox exists.
        var isEditingThis = _isEditingText && _editingModule == module && _editingTextBox != null;
        if (module.CanvasElement != null)
        {
            // The element stays hidden while its TextBox is open, so the text is not drawn twice.
            // It is also hidden when the module or its parent group is hidden; a module without a
            // group counts as visible.
            module.CanvasElement.IsVisible = !isEditingThis && (module.ParentGroup?.IsVisible ?? true) && module.IsVisible;
            EditorCanvas.Children.Add(module.CanvasElement);
        }

        // Sync the editing TextBox so geometry/style changes during edit are reflected
        if (isEditingThis) SyncEditingTextBox(module);

        // The old selection border is taken off the canvas before a new one is created for the
        // rebuilt element.
        if (module.IsSelected)
        {
            if (module.SelectionBorder != null)
                EditorCanvas.Children.Remove(module.SelectionBorder);
            CreateSelectionBorder(module);
        }
    }

    private void SyncEditingTextBox(ModuleItem module)
    {
        if (_editingTextBox == null) return;
        // A font size of zero or below falls back to 48. An empty font family uses the default
        // font.
        _editingTextBox.FontSize = module.FontSize > 0 ? module.FontSize : 48;
        _editingTextBox.FontFamily = !string.IsNullOrEmpty(module.FontFamily) ? new Avalonia.Media.FontFamily(module.FontFamily) : Avalonia.Media.FontFamily.Default;
        _editingTextBox.FontWeight = module.FontWeight == "Bold" ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal;
        _editingTextBox.FontStyle = module.FontStyle == "Italic" ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
        _editingTextBox.Foreground = CreateBrushFromData(module.Fill);
        _editingTextBox.TextWrapping = module.TextWordWrapping == "NoWrap" ? Avalonia.Media.TextWrapping.NoWrap : Avalonia.Media.TextWrapping.Wrap;
        // Any alignment string other than "Left"/"Right" (or "Top"/"Bottom" below) maps to Center,
        // including null.
        _editingTextBox.TextAlignment = module.TextAlign switch
        {
            "Left" => Avalonia.Media.TextAlignment.Left,
            "Right" => Avalonia.Media.TextAlignment.Right,
            _ => Avalonia.Media.TextAlignment.Center
        };
        _editingTextBox.HorizontalContentAlignment = module.TextAlign switch
        {
            "Left" => Avalonia.Layout.HorizontalAlignment.Left,
            "Right" => Avalonia.Layout.HorizontalAlignment.Right,
            _ => Avalonia.Layout.HorizontalAlignment.Center
        };
        _editingTextBox.VerticalContentAlignment = module.VerticalAlign switch
        {
            "Top" => Avalonia.Layout.VerticalAlignment.Top,
            "Bottom" => Avalonia.Layout.VerticalAlignment.Bottom,
            _ => Avalonia.Layout.VerticalAlignment.Center
        };
    }
}

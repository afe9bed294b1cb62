/*
 * Runs a four-group scoreboard window in which each group is mapped to a text module of the
 * template chosen in CmbTemplate. Minus, plus and reset read the module's text through the owner,
 * treat it as a non-negative integer and write the new number back. Template and module lists are
 * rebuilt from the owner's active templates, and two suppress flags stop those programmatic
 * selection changes from reaching the handlers. Loading restores the saved template, group names
 * and module mappings, then writes 0 to each mapped module. Public methods let other code resolve
 * a group's target, read group names and rename groups.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Collections.ObjectModel;
using System.Linq;
using SelreNia.Models;

namespace SelreNia.Views;

public partial class BasicScoreboardWindow : Window
{
    private readonly MainWindow _owner;
    private readonly List<BasicScoreboardGroup> _groups = new();
    private readonly ObservableCollection<string> _templateNames = new();

    public BasicScoreboardWindow(MainWindow owner)
    {
        _owner = owner;
        InitializeComponent();
        // The combo is bound to the observable collection, so clearing it and adding to it updates
        // the list in place without reassigning ItemsSource.
        CmbTemplate.ItemsSource = _templateNames;
        InitGroups();
        UpdateBrowserButton();
        // InitGroups must run first, because LoadSettings walks _groups to apply names and
        // mappings.
        LoadSettings();
    }

    private void InitGroups()
    {
        _groups.Clear();
        var groups = new[] { Group0, Group1, Group2, Group3 };
        for (int i = 0; i < groups.Length; i++)
        {
            var g = groups[i];
            g.Initialize(i);
            var captured = g;
            // Each handler works on the group it was wired to, so all four controls share the same
            // adjust, reset and module logic.
            g.MinusClicked += (_, _) => AdjustValue(captured, -1);
            g.PlusClicked += (_, _) => AdjustValue(captured, 1);
            g.ResetClicked += (_, _) => ResetValue(captured);
            g.ModuleChanged += (_, _) => OnModuleSelectionChanged(captured);
            _groups.Add(g);
        }
    }

    public void RefreshActiveTemplates()
    {
        if (!CheckAccess())
        {
            // Calls from other threads are re-posted to the UI thread, since the combo and its
            // bound collection are touched there.
            Dispatcher.UIThread.Post(RefreshActiveTemplates);
            return;
        }
        RefreshTemplateList();
    }

    private void RefreshTemplateList()
    {
        var templates = _owner.GetActiveTemplatesForScoreboard();
        var previousSelection = GetSelectedTemplateName();

        var names = templates.Select(t => t.Name).ToList();

        // Clearing and refilling the list changes the selection, and the flag keeps
        // OnTemplateSelectionChanged from refreshing modules midway; RefreshAllModuleLists runs
        // once at the end instead.
        _suppressTemplateChange = true;
        _templateNames.Clear();
        foreach (var name in names)
            _templateNames.Add(name);

        if (names.Count == 0)
        {
            CmbTemplate.SelectedIndex = -1;
            _suppressTemplateChange = false;
            RefreshAllModuleLists();
            return;
        }

        int newIndex = -1;
        for (int i = 0; i < names.Count; i++)
        {
            if (string.Equals(names[i], previousSelection, StringComparison.OrdinalIgnoreCase))
            {
                newIndex = i;
                break;
            }
        }

        // The previous template is kept if it is still listed (matched case-insensitively, so
        // "Main" matches "main"); otherwise the first template is selected.
        CmbTemplate.SelectedIndex = newIndex >= 0 ? newIndex : 0;
        _suppressTemplateChange = false;

        RefreshAllModuleLists();
    }

    private string? GetSelectedTemplateName()
    {
        return CmbTemplate.SelectedItem as string;
    }

    private void OnTemplateSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressTemplateChange) return;
        RefreshAllModuleLists();
    }

    private bool _suppressTemplateChange;
    private bool _suppressModuleChange;

    private void RefreshModuleList(BasicScoreboardGroup g, string? preserveSelection = null)
    {
        var templateName = GetSelectedTemplateName();
        var moduleNames = string.IsNullOrEmpty(templateName)
            ? new List<string>()
            : _owner.ScoreboardGetTextModuleNames(templateName);

        // Replacing ItemsSource and restoring the index change the selection; without the flag,
        // OnModuleSelectionChanged would write 0 to the module.
        _suppressModuleChange = true;

        // The old selection is read before ItemsSource is replaced, and an explicit
        // preserveSelection takes precedence over it.
        var selected = preserveSelection ?? g.ModuleBox.SelectedItem as string;
        g.ModuleBox.ItemsSource = moduleNames;

        if (!string.IsNullOrEmpty(selected))
        {
            int selIdx = -1;
            for (int i = 0; i < moduleNames.Count; i++)
            {
                if (string.Equals(moduleNames[i], selected, StringComparison.OrdinalIgnoreCase))
                {
                    selIdx = i;
                    break;
                }
            }
            // A module that does not exist in the new template leaves the group unmapped (index
            // -1).
            g.ModuleBox.SelectedIndex = selIdx >= 0 ? selIdx : -1;
        }
        else
        {
            g.ModuleBox.SelectedIndex = -1;
        }

        _suppressModuleChange = false;
    }

    private void RefreshAllModuleLists()
    {
        foreach (var g in _groups)
        {
            var current = g.ModuleBox.SelectedItem as string;
            RefreshModuleList(g, current);
        }
    }

    private void OnModuleSelectionChanged(BasicScoreboardGroup g)
    {
        if (_suppressModuleChange) return;
        var module = g.ModuleBox.SelectedItem as string;
        if (string.IsNullOrEmpty(module)) return;
        // Picking a module by hand writes 0 to it, so a newly mapped module starts from zero.
        WriteModuleValue(g, 0);
    }

    private void AdjustValue(BasicScoreboardGroup g, int delta)
    {
        var module = g.ModuleBox.SelectedItem as string;
        if (string.IsNullOrEmpty(module)) return;
        var templateName = GetSelectedTemplateName();
        if (string.IsNullOrEmpty(templateName)) return;
        var current = _owner.ScoreboardGetText(templateName, module);
        var currentInt = ParseIntValue(current);
        // The result is clamped at zero: with text "0" and delta -1, Max(0, -1) gives 0; with "7"
        // and +1 it gives 8.
        var newVal = Math.Max(0, currentInt + delta);
        WriteModuleValue(g, newVal);
    }

    private void ResetAllValues()
    {
        foreach (var g in _groups)
            ResetValue(g);
    }

    private void OnResetAll(object? sender, RoutedEventArgs e)
    {
        ResetAllValues();
    }

    private void ResetValue(BasicScoreboardGroup g)
    {
        WriteModuleValue(g, 0);
    }

    private void WriteModuleValue(BasicScoreboardGroup g, int value)
    {
        var template = GetSelectedTemplateName();
        var module = g.ModuleBox.SelectedItem as string;
        if (string.IsNullOrEmpty(template) || string.IsNullOrEmpty(module)) return;
        _owner.ScoreboardSetText(template, module, value.ToString());
    }

    private static int ParseIntValue(string? val)
    {
        if (string.IsNullOrWhiteSpace(val)) return 0;
        var trimmed = val.Trim();
        // " 12 " gives 12, "-3" clamps to 0, and "abc" or a number too large for int fails to
        // parse and gives 0.
        return int.TryParse(trimmed, out var result) ? Math.Max(0, result) : 0;
    }

    private void LoadSettings()
    {
        // The template list must be filled before the saved template name can be matched against
        // it.
        RefreshTemplateList();

        var settings = AppSettings.Load();
        var bs = settings.BasicScoreboard;
        if (bs == null)
        {
            foreach (var g in _groups)
                g.NameBox.Text = $"Group {g.GroupIndex + 1}";
            ResetAllValues();
            return;
        }

        if (!string.IsNullOrEmpty(bs.SelectedTemplate))
        {
            int tIdx = -1;
            for (int i = 0; i < _templateNames.Count; i++)
            {
                if (string.Equals(_templateNames[i], bs.SelectedTemplate, StringComparison.OrdinalIgnoreCase))
                {
                    tIdx = i;
                    break;
                }
            }
            if (tIdx >= 0)
            {
                // The flag prevents a module refresh here; a single refresh follows once the
                // template is set.
                _suppressTemplateChange = true;
                CmbTemplate.SelectedIndex = tIdx;
                _suppressTemplateChange = false;
            }
        }

        RefreshAllModuleLists();

        for (int i = 0; i < _groups.Count; i++)
        {
            var g = _groups[i];
            // If fewer groups were saved than exist, the remaining groups get default names and
            // keep their current module.
            var gs = i < bs.Groups.Count ? bs.Groups[i] : null;
            g.NameBox.Text = !string.IsNullOrEmpty(gs?.GroupName) ? gs.GroupName : $"Group {i + 1}";
            if (!string.IsNullOrEmpty(gs?.ModuleName))
            {
                _suppressModuleChange = true;
                RefreshModuleList(g, gs.ModuleName);
                _suppressModuleChange = false;
            }
        }

        // This runs after mappings are restored, so every mapped module shows 0 when the window
        // opens.
        ResetAllValues();
    }

    private void UpdateBrowserButton()
    {
        // The URL is checked only when the window is constructed, so the button state does not
        // follow later server changes.
        var enabled = _owner != null && _owner.TryGetBasicScoreboardWebUrl(out _);
        BtnBrowser.IsEnabled = enabled;
        ToolTip.SetTip(BtnBrowser, enabled ? "Open web control panel in browser" : "Web server is not running");
    }

    private void OnOpenWebPanel(object? sender, RoutedEventArgs e)
    {
        if (_owner == null || !_owner.TryGetBasicScoreboardWebUrl(out var url)) return;
        try
        {
            // UseShellExecute hands the URL to the system's default handler; any failure to launch
            // is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        var settings = new BasicScoreboardSettings
        {
            SelectedTemplate = GetSelectedTemplateName(),
            Groups = _groups.Select(g => new BasicScoreboardGroupSettings
            {
                GroupName = g.NameBox.Text ?? "",
                ModuleName = g.ModuleBox.SelectedItem as string
            }).ToList()
        };
        // The full settings file is loaded and only its BasicScoreboard section is replaced, which
        // keeps the other sections as they were.
        var all = AppSettings.Load();
        all.BasicScoreboard = settings;
        all.Save();
    }

    /// <summary>
    /// Problems come back in the Error field rather than as exceptions; index is zero-based, while
    /// the message shows a one-based group number.
    /// </summary>
    public (string? TemplateName, string? ModuleName, string? Error) GetGroupTarget(int index)
    {
        if (index < 0 || index >= _groups.Count)
            return (null, null, "invalid group");
        var template = GetSelectedTemplateName();
        var module = _groups[index].ModuleBox.SelectedItem as string;
        if (string.IsNullOrEmpty(template))
            return (null, null, "no template selected");
        if (string.IsNullOrEmpty(module))
            return (null, null, $"group {index + 1} has no module mapped");
        return (template, module, null);
    }

    public IReadOnlyList<string> GetGroupNames()
    {
        // Blank or whitespace-only names fall back to "Group N", so callers always get a usable
        // label.
        return _groups.Select(g => g.NameBox.Text?.Trim() is { Length: > 0 } t ? t : $"Group {g.GroupIndex + 1}").ToList();
    }

    public void SetGroupName(int index, string name)
    {
        // Out-of-range indexes are silently ignored.
        if (index >= 0 && index < _groups.Count)
            _groups[index].NameBox.Text = name;
    }
}

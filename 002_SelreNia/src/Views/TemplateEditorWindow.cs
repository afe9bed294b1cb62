/*
 * Edits chart modules, deletes, copies and pastes modules and groups, and duplicates the selection
 * during a drag on the template editor canvas. Chart settings go through one ChartSettingsWindow
 * whose apply callback writes into whichever module `_chartSettingsModule` holds at that moment.
 * `RefreshDueChartsAsync` reloads auto-refreshing charts whose due time has passed and prunes
 * per-chart bookkeeping for charts that no longer exist. Copy fills either the module clipboard or
 * the group clipboard and clears the other. Paste and drag-duplication clone again, give unique
 * names, create canvas elements, restore z-order and rebuild the group list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelreNia.Models;
using SelreNia.Views;
using SelreNia.Services;
namespace SelreNia.Views
{
    public partial class TemplateEditorWindow : Window
    {
        /// <summary>
        /// Only chart modules open a window. An already visible window is re-initialized for the
        /// new module and brought forward instead of opening a second one; otherwise a new window
        /// is created, owned by this editor.
        /// </summary>
        private void OpenChartSettings(ModuleItem module)
        {
            if (module.Type != ModuleType.Chart)
                return;

            // Set before Initialize because ApplyChartSettings reads this field rather than a
            // captured module, so re-pointing an open window also redirects where its later
            // applies land.
            _chartSettingsModule = module;
            if (_chartSettingsWindow != null && _chartSettingsWindow.IsVisible)
            {
                _chartSettingsWindow.Initialize(module, ApplyChartSettings, () => SaveState("ChartSettings OK"));
                _chartSettingsWindow.Activate();
            }
            else
            {
                _chartSettingsWindow = new ChartSettingsWindow();
                _chartSettingsWindow.Initialize(module, ApplyChartSettings, () => SaveState("ChartSettings OK"));
                // Clearing both fields on close makes the next OpenChartSettings build a fresh
                // window and turns any late ApplyChartSettings call into a no-op.
                _chartSettingsWindow.Closed += (s, args) => { _chartSettingsWindow = null; _chartSettingsModule = null; };
                _chartSettingsWindow.Show(this);
            }
        }

        /// <summary>
        /// Copies every value from the dialog onto the module, then redraws that module and
        /// reapplies canvas z-order so the chart shows the new settings at once.
        /// </summary>
        private void ApplyChartSettings(ChartSettingsData data)
        {
            var chartModule = _chartSettingsModule;
            if (chartModule == null)
                return;
            chartModule.ChartSourceKind = data.Source.Kind;
            chartModule.ChartSourceLocation = data.Source.Location;
            chartModule.ChartHeaderRow = data.Source.FirstRowIsHeader;
            chartModule.ChartAutoRefresh = data.Source.AutoRefresh;
            chartModule.ChartRefreshSeconds = data.Source.RefreshSeconds;
            chartModule.ChartRefreshOnlyOnChange = data.Source.RefreshOnlyOnChange;
            chartModule.ChartRefreshPaused = data.Source.RefreshPaused;
            // New lists are built so that later edits to the dialog's lists do not change the
            // module.
            chartModule.ChartSeriesNames = new List<string>(data.SeriesNames);
            chartModule.ChartSeriesColors = new List<string>(data.SeriesColors);
            // Series are stored on the module in text form via ChartSpec.ToTextList, not as the
            // dialog's objects.
            chartModule.ChartSeriesData = ChartSpec.ToTextList(data.Series);
            chartModule.ChartBackgroundColor = data.BackgroundColor;
            chartModule.ChartLegendFontSize = data.LegendFontSize;
            chartModule.ChartDataAnimType = data.DataAnimType;
            chartModule.ChartDataAnimDuration = data.DataAnimDuration;

            RefreshModuleCanvas(chartModule);
            RefreshCanvasZOrder();
        }

        /// <summary>
        /// Charts are reloaded one after another, not in parallel. The ToList snapshot keeps the
        /// loop valid if the selection changes while a reload is awaited. The arguments match
        /// onlyIfChanged false and saveUndo true, so a manual reload always loads and is undoable.
        /// </summary>
        private async void ReloadSelectedCharts()
        {
            foreach (var chart in _selectedModules.Where(m => m.Type == ModuleType.Chart).ToList())
                await ReloadChartDataAsync(chart, false, true);
        }

        private List<ModuleItem> AllChartModules() =>
            _groups.SelectMany(g => g.Modules).Where(m => m.Type == ModuleType.Chart).ToList();

        /// <summary>
        /// The stale-key prune runs only when a dictionary holds more keys than there are charts.
        /// For example, with 3 charts and 4 schedule entries, the entry of a deleted chart is
        /// removed. Entries whose counts do not exceed the chart count are left alone.
        /// </summary>
        private async Task RefreshDueChartsAsync()
        {
            var now = DateTime.UtcNow;
            var charts = AllChartModules();
            if (_chartNextRefresh.Count > charts.Count || _chartSourceStamps.Count > charts.Count)
            {
                var live = new HashSet<ModuleItem>(charts);
                foreach (var stale in _chartNextRefresh.Keys.Where(k => !live.Contains(k)).ToList())
                    _chartNextRefresh.Remove(stale);
                foreach (var stale in _chartSourceStamps.Keys.Where(k => !live.Contains(k)).ToList())
                    _chartSourceStamps.Remove(stale);
            }
            foreach (var chart in charts)
            {
                // Charts without auto-refresh, or with refresh paused, keep their old schedule
                // entry untouched.
                if (!chart.ChartAutoRefresh || chart.ChartRefreshPaused)
                    continue;
                // A chart with no entry yet is due at once, so its first auto-refresh happens on
                // the first pass after it is enabled.
                if (_chartNextRefresh.TryGetValue(chart, out var due) && now < due)
                    continue;
                // The next due time is written before the await, so a slow reload does not cause a
                // second reload of the same chart on the next pass. With an effective interval of
                // 30 seconds, the chart is next due 30 seconds after this pass began.
                _chartNextRefresh[chart] = now.AddSeconds(ChartSourceConfig(chart).EffectiveRefreshSeconds);
                await ReloadChartDataAsync(chart, onlyIfChanged: chart.ChartRefreshOnlyOnChange, saveUndo: false);
            }
        }

        /// <summary>
        /// Right-clicking an unselected chart first selects it. Reload is disabled when the chart's
        /// source configuration is not valid. The ContextMenu is created once and reused, with
        /// fresh items each time.
        /// </summary>
        private void ShowChartContextMenu(ModuleItem chart)
        {
            if (!chart.IsSelected)
                SelectModule(chart, false);
            var reload = new MenuItem { Header = "Reload Data", IsEnabled = ChartSourceConfig(chart).IsValid };
            reload.Click += async (s, e) => await ReloadChartDataAsync(chart, false, true);
            var settings = new MenuItem { Header = "Chart Settings..." };
            settings.Click += (s, e) => OpenChartSettings(chart);
            _chartContextMenu ??= new ContextMenu();
            _chartContextMenu.ItemsSource = new List<Control> { reload, settings };
            _chartContextMenu.Open(EditorCanvas);
        }

        /// <summary>
        /// Selected modules take priority over the selected group. A group is deleted only while
        /// more than one exists, so the editor never ends up with zero groups.
        /// </summary>
        private void DeleteSelectedItems()
        {
            if (_selectedModules.Count > 0)
            {
                DeleteSelectedModules();
            }
            else if (_selectedGroup != null && _groups.Count > 1)
            {
                DeleteSelectedGroup();
            }
        }

        /// <summary>
        /// Repeats the guard itself so direct callers cannot remove the last group. The group's
        /// canvas visuals are removed before the group leaves `_groups`.
        /// </summary>
        private void DeleteSelectedGroup()
        {
            if (_selectedGroup == null || _groups.Count <= 1)
                return;
            
            foreach (var module in _selectedGroup.Modules)
            {
                if (module.CanvasElement != null)
                    EditorCanvas.Children.Remove(module.CanvasElement);
                if (module.SelectionBorder != null)
                    EditorCanvas.Children.Remove(module.SelectionBorder);
                if (module.ResizeHandles != null)
                    foreach (var handle in module.ResizeHandles)
                        EditorCanvas.Children.Remove(handle);
            }
            
            var index = _groups.IndexOf(_selectedGroup);
            _groups.Remove(_selectedGroup);
            
            // Selects the group that took the deleted index, or the new last group. For example,
            // deleting index 2 of 3 groups leaves 2 groups, and Math.Min(2, 1) selects index 1.
            SetSelectedGroup(_groups[Math.Min(index, _groups.Count - 1)]);
            _selectedModules.Clear();
            
            SaveState("DeleteSelectedGroup");
            RefreshGroupList();
        }

        private void DeleteSelectedModules()
        {
            if (_selectedModules.Count == 0)
                return;
            
            // Iterates a snapshot because detaching modules from their groups happens inside the
            // loop.
            foreach (var module in _selectedModules.ToList())
            {
                if (module.CanvasElement != null)
                    EditorCanvas.Children.Remove(module.CanvasElement);
                if (module.SelectionBorder != null)
                    EditorCanvas.Children.Remove(module.SelectionBorder);
                if (module.ResizeHandles != null)
                {
                    foreach (var handle in module.ResizeHandles)
                        EditorCanvas.Children.Remove(handle);
                    // Dropping the handle list marks the module as having no live handles on the
                    // canvas.
                    module.ResizeHandles = null;
                }
                module.ParentGroup?.Modules.Remove(module);
            }
            
            _selectedModules.Clear();
            
            SaveState("DeleteSelectedModules");
            RefreshGroupList();
        }

        /// <summary>
        /// Copying modules clears the group clipboard, and copying a group clears the module
        /// clipboard, so paste acts on the latest copy only.
        /// </summary>
        private void OnCopy(object sender, RoutedEventArgs e)
        {
            if (_selectedModules.Count > 0)
            {
                _copiedModules = new List<ModuleItem>();
                _copiedGroup = null;
                _copiedTableChildren = new Dictionary<string, List<ModuleItem>>();

                var tableChildSet = new HashSet<ModuleItem>();
                // For each selected table, the modules in its group whose names IsTableChildName
                // ties to it are cloned into `_copiedTableChildren`, keyed by table name, for
                // PasteTableModule to use.
                foreach (var table in _selectedModules.Where(m => m.Type == ModuleType.Table && m.ParentGroup != null))
                {
                    var children = table.ParentGroup.Modules.Where(x => x != table && IsTableChildName(x.Name, table.Name)).ToList();
                    foreach (var c in children)
                        tableChildSet.Add(c);
                    _copiedTableChildren[table.Name] = children.Select(CloneModule).ToList();
                }

                // Table children are left out of the module list even when selected themselves, so
                // they are pasted only along with their table and not twice.
                foreach (var m in _selectedModules)
                    if (!tableChildSet.Contains(m))
                        _copiedModules.Add(CloneModule(m));
            }
            else if (_selectedGroup != null)
            {
                _copiedGroup = CloneGroup(_selectedGroup);
                _copiedModules = null;
                _copiedTableChildren = null;
            }

            UpdateCopyPasteButtons();
        }

        private void OnPaste(object sender, RoutedEventArgs e)
        {
            if (_copiedModules != null && _copiedModules.Count > 0)
            {
                var firstSelected = _selectedModules.Count > 0 ? _selectedModules[0] : null;
                var firstCopied = _copiedModules[0];

                // Without a selection, the copies land 20 px right and below their source. With
                // one, the first copied module lands 20 px past the first selected one. For
                // example, selected at (100,50) and copied at (40,40) give an offset of (80,30),
                // placing the copy at (120,70). Every pasted module shares this offset, so
                // relative layout is kept.
                double xOffset = 20;
                double yOffset = 20;
                if (firstSelected != null)
                {
                    xOffset = firstSelected.Bounds.X - firstCopied.Bounds.X + 20;
                    yOffset = firstSelected.Bounds.Y - firstCopied.Bounds.Y + 20;
                }

                // Cleared before the loop so that only the pasted modules end up selected.
                ClearSelection();

                foreach (var copied in _copiedModules)
                {
                    if (copied.Type == ModuleType.Table)
                    {
                        PasteTableModule(copied, xOffset, yOffset);
                    }
                    else
                    {
                        // Cloned again so the clipboard stays intact and can be pasted repeatedly.
                        var newModule = CloneModule(copied);
                        newModule.Name = GenerateUniqueModuleName(copied.Name);
                        newModule.Bounds = new Rect(
                            copied.Bounds.X + xOffset,
                            copied.Bounds.Y + yOffset,
                            newModule.Bounds.Width,
                            newModule.Bounds.Height);
                        
                        // Goes to the source's group if that group still exists, else to the
                        // selected group, else to the first group.
                        var targetGroup = copied.ParentGroup != null && _groups.Contains(copied.ParentGroup) 
                            ? copied.ParentGroup 
                            : (_selectedGroup ?? _groups.FirstOrDefault());
                        // With no group at all, the method returns at once, before the z-order
                        // refresh and SaveState below.
                        if (targetGroup == null)
                            return;
                        
                        newModule.ParentGroup = targetGroup;
                        
                        newModule.CanvasElement = CreateCanvasElement(newModule);
                        if (newModule.CanvasElement != null)
                            EditorCanvas.Children.Add(newModule.CanvasElement);
                        
                        // The new module is inserted before the first selected module when they
                        // share a group. Otherwise it goes before a module lying within 1 px of
                        // the copied module's original position, usually the source itself.
                        // Failing both, it goes at index 0.
                        int insertIdx = 0;
                        if (firstSelected != null && firstSelected.ParentGroup == targetGroup)
                        {
                            var idx = targetGroup.Modules.IndexOf(firstSelected);
                            if (idx >= 0)
                                insertIdx = idx;
                        }
                        else
                        {
                            for (int i = 0; i < targetGroup.Modules.Count; i++)
                            {
                                var m = targetGroup.Modules[i];
                                if (Math.Abs(m.Bounds.X - copied.Bounds.X) < 1 && Math.Abs(m.Bounds.Y - copied.Bounds.Y) < 1)
                                {
                                    insertIdx = i;
                                    break;
                                }
                            }
                        }
                        targetGroup.Modules.Insert(insertIdx, newModule);
                        
                        newModule.IsSelected = true;
                        _selectedModules.Add(newModule);
                        CreateSelectionBorder(newModule);
                    }
                }
                RefreshCanvasZOrder();
                SaveState("OnPaste");
                RefreshGroupList();
            }
            else if (_copiedGroup != null)
            {
                // The group clone is named uniquely and put at the top of the group list.
                var newGroup = CloneGroup(_copiedGroup);
                newGroup.Name = GenerateUniqueGroupName(_copiedGroup.Name);
                _groups.Insert(0, newGroup);

                // The clones' names are saved and then blanked, so the renaming loop does not
                // count them as taken. Each clone is then checked only against other groups and
                // against siblings already renamed.
                var childNames = newGroup.Modules.Select(m => m.Name).ToList();
                foreach (var m in newGroup.Modules)
                    m.Name = "";

                for (int cci = 0; cci < newGroup.Modules.Count; cci++)
                {
                    var module = newGroup.Modules[cci];
                    module.ParentGroup = newGroup;
                    module.Name = GenerateUniqueModuleName(childNames[cci]);
                    module.CanvasElement = CreateCanvasElement(module);
                    if (module.CanvasElement != null)
                    {
                        // A pasted element is shown only if both its new group and the module
                        // itself are visible.
                        module.CanvasElement.IsVisible = newGroup.IsVisible && module.IsVisible;
                        EditorCanvas.Children.Add(module.CanvasElement);
                    }
                }

                // Gets the pre-rename names alongside the renamed modules, which is the
                // information needed to relink table children to renamed tables.
                FixTableChildNames(newGroup.Modules, childNames);

                SetSelectedGroup(newGroup);
                ClearSelection();
                RefreshCanvasZOrder();
                SaveState("OnPaste");
                RefreshGroupList();
            }
        }

        /// <summary>
        /// A name not yet used by any module in any group is returned as is. Otherwise a numeric
        /// `_N` suffix is split off and the result is prefix_ plus one more than the highest number
        /// in use. For example, "Chart_2" with "Chart" and "Chart_5" in use yields "Chart_6", and
        /// "Chart" alone yields "Chart_1".
        /// </summary>
        private string GenerateUniqueModuleName(string baseName, GroupItem exclude = null)
        {
            var usedNames = new HashSet<string>();
            foreach (var group in _groups)
                foreach (var m in group.Modules)
                    usedNames.Add(m.Name);

            if (!usedNames.Contains(baseName))
                return baseName;

            string prefix = baseName;
            int counter = 0;

            int underscorePos = baseName.LastIndexOf('_');
            // The position checks skip a leading or trailing underscore, so the prefix and suffix
            // are never empty. A non-numeric suffix such as "Chart_a" keeps the whole name as
            // prefix.
            if (underscorePos > 0 && underscorePos < baseName.Length - 1)
            {
                if (int.TryParse(baseName.Substring(underscorePos + 1), out int num))
                {
                    prefix = baseName.Substring(0, underscorePos);
                    counter = num;
                }
            }

            int maxCounter = counter;
            foreach (var name in usedNames)
            {
                if (name == prefix)
                    maxCounter = Math.Max(maxCounter, 0);
                else if (name.StartsWith(prefix + "_"))
                {
                    // Names under the prefix with a non-numeric tail, such as "Chart_x_3", do not
                    // raise the counter.
                    if (int.TryParse(name.Substring(prefix.Length + 1), out int num))
                        maxCounter = Math.Max(maxCounter, num);
                }
            }

            return $"{prefix}_{maxCounter + 1}";
        }

        /// <summary>
        /// Uses the same `_N` numbering scheme as module names, checked against group names only.
        /// </summary>
        private string GenerateUniqueGroupName(string baseName)
        {
            var usedNames = new HashSet<string>();
            foreach (var group in _groups)
                usedNames.Add(group.Name);

            if (!usedNames.Contains(baseName))
                return baseName;

            string prefix = baseName;
            int counter = 0;

            int underscorePos = baseName.LastIndexOf('_');
            if (underscorePos > 0 && underscorePos < baseName.Length - 1)
            {
                if (int.TryParse(baseName.Substring(underscorePos + 1), out int num))
                {
                    prefix = baseName.Substring(0, underscorePos);
                    counter = num;
                }
            }

            int maxCounter = counter;
            foreach (var name in usedNames)
            {
                if (name == prefix)
                    maxCounter = Math.Max(maxCounter, 0);
                else if (name.StartsWith(prefix + "_"))
                {
                    if (int.TryParse(name.Substring(prefix.Length + 1), out int num))
                        maxCounter = Math.Max(maxCounter, num);
                }
            }

            return $"{prefix}_{maxCounter + 1}";
        }

        /// <summary>
        /// Puts each selected original back at its drag-start position, deselects it and clones it
        /// just before itself in its group. The clones become the selection and inherit the drag
        /// starts, so the ongoing drag moves the copies while the originals stay put.
        /// </summary>
        private void DuplicateSelectedModulesForDrag()
        {
            var duplicated = new List<ModuleItem>();
            var origToDup = new Dictionary<ModuleItem, ModuleItem>();

            var snapshotSelection = _selectedModules.ToList();
            var tableChildSet = new HashSet<ModuleItem>();
            foreach (var t in snapshotSelection.Where(m => m.Type == ModuleType.Table && m.ParentGroup != null))
                foreach (var c in t.ParentGroup.Modules.Where(x => x != t && IsTableChildName(x.Name, t.Name)))
                    tableChildSet.Add(c);

            foreach (var module in snapshotSelection)
            {
                if (_dragStartPositions.TryGetValue(module, out var startPos))
                {
                    module.Bounds = new Rect(startPos.X, startPos.Y, module.Bounds.Width, module.Bounds.Height);
                    if (module.CanvasElement != null)
                    {
                        Canvas.SetLeft(module.CanvasElement, startPos.X);
                        Canvas.SetTop(module.CanvasElement, startPos.Y);
                    }
                    // Tables are re-laid out after being moved back, so their dependent parts
                    // follow.
                    if (module.Type == ModuleType.Table)
                        UpdateTableLayout(module, false);
                }
                module.IsSelected = false;
                if (module.SelectionBorder != null)
                {
                    EditorCanvas.Children.Remove(module.SelectionBorder);
                    module.SelectionBorder = null;
                }
                if (module.ResizeHandles != null)
                {
                    foreach (var handle in module.ResizeHandles)
                        EditorCanvas.Children.Remove(handle);
                    module.ResizeHandles = null;
                }

                // Table children are reset and deselected but not cloned here; only their table
                // goes through DuplicateTableForDrag. Since they get no entry in origToDup, they
                // also drop out of the drag-start map.
                if (tableChildSet.Contains(module)) continue;

                ModuleItem newModule;
                if (module.Type == ModuleType.Table)
                {
                    newModule = DuplicateTableForDrag(module);
                }
                else
                {
                    newModule = CloneModule(module);
                    newModule.Name = GenerateUniqueModuleName(module.Name);
                    newModule.IsSelected = true;
                    newModule.ParentGroup = module.ParentGroup;
                    newModule.CanvasElement = CreateCanvasElement(newModule);
                    if (newModule.CanvasElement != null)
                        EditorCanvas.Children.Add(newModule.CanvasElement);
                    // Inserting at the original's index places the clone directly before it in the
                    // group's module order.
                    var idx = module.ParentGroup.Modules.IndexOf(module);
                    module.ParentGroup.Modules.Insert(idx, newModule);
                }

                duplicated.Add(newModule);
                origToDup[module] = newModule;
            }

            _selectedModules.Clear();
            _selectedModules.AddRange(duplicated);

            // Drag starts are rekeyed from originals to clones, so continuing the drag measures
            // the clones' movement from where the originals began.
            var newDragStarts = new Dictionary<ModuleItem, Point>();
            foreach (var kv in _dragStartPositions)
            {
                if (origToDup.TryGetValue(kv.Key, out var dup))
                    newDragStarts[dup] = kv.Value;
            }
            _dragStartPositions = newDragStarts;

            foreach (var dup in duplicated)
                CreateSelectionBorder(dup);

            RefreshCanvasZOrder();
            RefreshGroupList();
        }
    }
}

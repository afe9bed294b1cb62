/*
 * Helpers for the template editor window: they release cached session bitmaps when the window
 * closes, test group membership, build styled buttons and copy module animation settings.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using SelreNia.Models;
using SelreNia.Services;
using System.Linq;
using System.Text.Json;
using SelreNia.Controls;
using Avalonia.Input;

namespace SelreNia.Views;

public partial class TemplateEditorWindow : Window
{
    private int GroupIndex(GroupItem group) => _groups.IndexOf(group);
    
    private void Window_Closed(object? sender, EventArgs e)
    {
        // Clean up session images
        foreach (var bitmap in _sessionImages.Values)
        {
            // Disposal errors are swallowed so one failing bitmap does not stop the others from
            // being released.
            try { bitmap.Dispose(); } catch { }
        }
        // Clearing after disposal keeps the cache from holding bitmaps that have already been
        // disposed.
        _sessionImages.Clear();
        _imageBytes.Clear();
    }
    
    /// <summary>
    /// Uses the module's own group reference, unlike IsModuleInCurrentGroup, which searches the
    /// selected group's module list.
    /// </summary>
    private bool IsInCurrentGroup(ModuleItem module) => 
        module.ParentGroup == _selectedGroup;
    
    private bool IsModuleInCurrentGroup(ModuleItem module) =>
        _selectedGroup.Modules.Contains(module);
    
    internal static Button CreateStyledButton(string content, IBrush bg, double width = 80)
    {
        var btn = new Button { Content = content, Width = width, Height = 30, Background = bg, Foreground = Brushes.White, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        return btn;
    }
    
    internal static ModuleAnimation CloneAnimationSettings(ModuleAnimation anim)
    {
        // Returns a new instance, so assigning fields on the copy leaves the source animation's
        // fields unchanged.
        return new ModuleAnimation
        {
            Type = anim.Type,
            Direction = anim.Direction,
            Duration = anim.Duration,
            Delay = anim.Delay,
            Easing = anim.Easing,
            ClipToModule = anim.ClipToModule
        };
    }
}

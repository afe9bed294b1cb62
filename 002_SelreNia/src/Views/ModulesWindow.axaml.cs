/*
 * Builds a window that lists each visual element with a toggle to show or hide it. The constructor
 * stores the caller's element list and change callback, then fills the list. RefreshStates
 * rebuilds every row so the toggles match the current visibility. Flipping a toggle writes
 * IsVisible onto that element and then invokes the callback.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using SelreNia.Controls;
using SelreNia.Models;

namespace SelreNia.Views
{
    public partial class ModulesWindow : Window
    {
        /// <summary>
        /// This holds the caller's own list instance, so elements added later appear only after
        /// RefreshStates rebuilds the rows.
        /// </summary>
        private readonly List<VisualElement> _elements;
        private readonly Action _onChanged;

        public ModulesWindow(List<VisualElement> elements, Action onChanged)
        {
            InitializeComponent();
            _elements = elements;
            _onChanged = onChanged;
            BuildModuleList();
        }

        public void RefreshStates()
        {
            BuildModuleList();
        }

        private void BuildModuleList()
        {
            // Clearing first keeps repeated rebuilds from stacking duplicate rows.
            ModuleList.Children.Clear();
            foreach (var el in _elements)
            {
                var panel = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 12,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };

                // IsChecked is set before the handler is attached, so building rows never triggers
                // the callback.
                var toggle = new CustomToggle
                {
                    IsChecked = el.IsVisible,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };

                // Any element that matches none of these types is labelled "Element", giving a
                // label such as "Logo (Element)".
                var type = el is RectangleElement ? "Rectangle" :
                           el is TriangleElement ? "Triangle" :
                           el is EllipseElement ? "Ellipse" :
                           el is TextBlockElement ? "TextBlock" : "Element";

                var nameTb = new TextBlock
                {
                    Text = el.Name + " (" + type + ")",
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Foreground = Brushes.White,
                    FontSize = 14
                };

                var capturedEl = el;
                toggle.PropertyChanged += (s, e) =>
                {
                    // PropertyChanged fires for every Avalonia property on the toggle, so this
                    // check keeps layout or style changes from altering visibility.
                    if (e.Property == CustomToggle.IsCheckedProperty)
                    {
                        capturedEl.IsVisible = toggle.IsChecked;
                        _onChanged();
                    }
                };

                panel.Children.Add(toggle);
                panel.Children.Add(nameTb);
                ModuleList.Children.Add(panel);
            }
        }
    }
}

/*
 * Builds a shape-picking dialog whose controls all feed one path: a preset, the inset spinners,
 * typed text, pasted SVG code or an imported SVG file become a points or path string that goes
 * through SetPoints or OnPointsTextChanged to the _onApply callback, so the caller previews every
 * valid change. Initialize must run before the window is shown; it stores the starting shape and
 * the callbacks. The _isUpdating flag mutes the change handlers while code itself sets control
 * values. The _committed flag decides on close whether the starting shape is re-applied.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SelreNia.Services;
using SelreNia.Views;

namespace SelreNia.Views
{
    public partial class PolygonSettingsWindow : Window
    {
        /// <summary>
        /// Used for the revert on close; if Initialize is never called, closing re-applies this
        /// default shape.
        /// </summary>
        private string _originalPoints = "0,0 1,0 0.85,1 0.15,1";
        private bool _originalNonZero;
        private System.Action<string, bool>? _onApply;
        private System.Action<double>? _onAspect;
        private System.Action? _onCommit, _onCancel;
        /// <summary>
        /// While true, the change handlers return at once, so setting TxtPoints.Text or a combo
        /// index from code does not re-enter them or fire extra applies.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// Set only by OnOkClick just before Close, so the Closing handler skips the revert.
        /// </summary>
        private bool _committed;
        private readonly string _defaultError;

        public PolygonSettingsWindow()
        {
            InitializeComponent();
            // Keeps the XAML hint text so ShowError can restore it after an import or file error
            // has replaced it.
            _defaultError = TxtPointsError.Text ?? "";

            // Build icon content for each preset item (Path with computed Data)
            foreach (var item in CbPreset.Items)
            {
                if (item is not ComboBoxItem ci) continue;
                ci.Content = CreatePresetIcon(ci.Tag?.ToString());
            }

            // Revert on close (window close = cancel)
            Closing += (_, _) =>
            {
                // Any close other than OK, including Cancel and the title-bar close, re-applies
                // the starting shape and fill rule and then reports cancel.
                if (_committed) return;
                _onApply?.Invoke(_originalPoints, _originalNonZero);
                _onCancel?.Invoke();
            };

            // Drop a .svg file onto the window to import it
            AddHandler(DragDrop.DragOverEvent, (_, e) =>
                e.DragEffects = e.DataTransfer != null && e.DataTransfer.Contains(DataFormat.File)
                    ? DragDropEffects.Copy
                    : DragDropEffects.None);
            AddHandler(DragDrop.DropEvent, OnDropSvg);
        }

        /// <summary>
        /// An empty tag (the Custom item) gets a dashed outline; any other tag is drawn as a filled
        /// 36 by 24 shape, with path text normalized before drawing.
        /// </summary>
        private static Control CreatePresetIcon(string? d)
        {
            Control control;
            if (!string.IsNullOrEmpty(d))
            {
                control = new Path
                {
                    Width = 36, Height = 24,
                    Fill = new SolidColorBrush(Color.Parse("#FFCDD6F4")),
                    Data = PolygonGeometry.BuildGeometry(d,
                        PolygonGeometry.IsPathText(d) ? PolygonGeometry.NormalizePath(d) : null,
                        "0,0 1,0 0.85,1 0.15,1", 36, 24, 0, false)
                };
            }
            else
            {
                control = new Rectangle
                {
                    Width = 36, Height = 24,
                    Stroke = Brushes.Gray, StrokeThickness = 1.5,
                    StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 3, 2 }
                };
            }
            control.Margin = new Thickness(4);
            return control;
        }

        /// <summary>
        /// The whole body runs with _isUpdating set, so filling the text box and the fill-rule and
        /// preset combos does not call onApply.
        /// </summary>
        public void Initialize(string savedPoints, bool nonZero,
            System.Action<string, bool> onApply,
            System.Action<double> onAspect,
            System.Action onCommit, System.Action onCancel)
        {
            _isUpdating = true;
            _originalPoints = savedPoints;
            _originalNonZero = nonZero;
            _onApply = onApply;
            _onAspect = onAspect;
            _onCommit = onCommit;
            _onCancel = onCancel;
            TxtPoints.Text = savedPoints;
            CbFillRule.SelectedIndex = nonZero ? 1 : 0;
            SelectMatchingPreset(savedPoints);
            _isUpdating = false;
        }

        private bool NonZero => CbFillRule.SelectedIndex == 1;

        /// <summary>
        /// Index 0 (Custom) is the fallback and is never compared; the first preset whose
        /// normalized tag equals the normalized input wins.
        /// </summary>
        private void SelectMatchingPreset(string points)
        {
            string norm = Normalize(points);
            CbPreset.SelectedIndex = 0;  // custom
            for (int i = 1; i < CbPreset.Items.Count; i++)
            {
                if (CbPreset.Items[i] is ComboBoxItem item && Normalize(item.Tag?.ToString()) == norm)
                {
                    CbPreset.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Gives a canonical form so spacing or number formatting does not block a preset match;
        /// text that cannot be parsed becomes an empty string.
        /// </summary>
        private static string Normalize(string? p)
        {
            if (PolygonGeometry.IsPathText(p))
                return PolygonGeometry.NormalizePath(p) ?? "";
            var pts = PolygonGeometry.ParsePoints(p);
            return pts != null ? PolygonGeometry.FormatPoints(pts) : "";
        }

        private void OnPresetChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating) return;
            if (CbPreset.SelectedItem is ComboBoxItem item && !string.IsNullOrEmpty(item.Tag?.ToString()))
                SetPoints(item.Tag.ToString()!, true);
        }

        private void OnInsetChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            if (_isUpdating) return;
            // Spinner percents become fractions; top 10 and bottom 20 give t=0.1 and b=0.2, so the
            // points are "0.1,0 0.9,0 0.8,1 0.2,1". The spinner maximum of 49 keeps each left x
            // below its right x.
            double t = (double)(NudTopInset.Value ?? 0) / 100, b = (double)(NudBottomInset.Value ?? 0) / 100;
            // Invariant culture keeps the decimal point a period in every locale, and "0.####"
            // drops trailing zeros, so 0.5 prints as "0.5".
            static string F(double d) => d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
            SetPoints($"{F(t)},0 {F(1 - t)},0 {F(1 - b)},1 {F(b)},1", false);
        }

        private void OnPointsTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_isUpdating) return;
            string text = TxtPoints.Text ?? "";
            // Pasted or typed SVG code is converted automatically
            if (SvgImporter.LooksLikeSvg(text))
            {
                var r = SvgImporter.Import(text, out string? err);
                if (r != null) ApplyImport(r); else ShowError(err!);
                return;
            }
            // On invalid text only the error and the disabled OK change; onApply is not called, so
            // the preview keeps the last valid shape.
            if (!PolygonGeometry.IsValidShape(text))
            {
                ShowError(_defaultError);
                return;
            }
            TxtPointsError.IsVisible = false;
            BtnOk.IsEnabled = true;
            // Guarded so that re-selecting the matching preset does not fire OnPresetChanged and
            // overwrite what the user is typing.
            _isUpdating = true;
            SelectMatchingPreset(text);
            _isUpdating = false;
            _onApply?.Invoke(text.Trim(), NonZero);
        }

        private void ShowError(string message)
        {
            TxtPointsError.Text = message;
            TxtPointsError.IsVisible = true;
            TxtImportInfo.IsVisible = false;
            BtnOk.IsEnabled = false;
        }

        private void OnFillRuleChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Also returns while CbFillRule is still unassigned, since the handler is attached
            // from XAML. When the text is invalid, the rule is not applied.
            if (_isUpdating || CbFillRule == null) return;
            string points = (TxtPoints.Text ?? "").Trim();
            if (PolygonGeometry.IsValidShape(points))
                _onApply?.Invoke(points, NonZero);
        }

        /// <summary>
        /// exactPreset is true when the preset combo supplied the text, so its selection stays as
        /// is; other sources look up a matching preset again.
        /// </summary>
        private void SetPoints(string points, bool exactPreset)
        {
            _isUpdating = true;
            TxtPoints.Text = points;
            TxtPointsError.IsVisible = false;
            BtnOk.IsEnabled = true;
            if (!exactPreset) SelectMatchingPreset(points);
            _isUpdating = false;
            _onApply?.Invoke(points, NonZero);
        }

        /// <summary>
        /// The picker call and the import are wrapped so a failure shows up in the error line and
        /// does not escape this async void handler.
        /// </summary>
        private async void OnLoadSvgClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Select SVG File",
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new FilePickerFileType("SVG Files") { Patterns = new[] { "*.svg" } } }
                });
                if (files.Count > 0)
                    ImportFile(files[0].Path.LocalPath);
            }
            catch (System.Exception ex)
            {
                ShowError("Cannot open the file: " + ex.Message);
            }
        }

        private void ApplyImport(SvgImporter.Result r)
        {
            // The fill rule is set under the guard so OnFillRuleChanged does not apply the old
            // text; SetPoints then applies the new path with the new rule.
            _isUpdating = true;
            CbFillRule.SelectedIndex = r.NonZero ? 1 : 0;
            _isUpdating = false;
            SetPoints(r.Path, false);
            TxtImportInfo.Text = r.Info;
            TxtImportInfo.IsVisible = true;
            // The aspect callback runs only when the proportions checkbox is ticked.
            if (ChkKeepAspect.IsChecked == true)
                _onAspect?.Invoke(r.Aspect);
        }

        private void ImportFile(string path)
        {
            var result = SvgImporter.ImportFile(path, out string? error);
            if (result != null)
                ApplyImport(result);
            else
                ShowError(error!);
        }

        private void OnDropSvg(object? sender, DragEventArgs e)
        {
            // Only the first file ending in .svg is imported, and the rest of the drop is ignored.
            var files = e.DataTransfer?.TryGetFiles();
            if (files == null) return;
            foreach (var f in files)
            {
                string p;
                // An item whose local path cannot be read is skipped instead of ending the whole
                // drop.
                try { p = f.Path.LocalPath; } catch { continue; }
                if (p.EndsWith(".svg", System.StringComparison.OrdinalIgnoreCase))
                {
                    ImportFile(p);
                    return;
                }
            }
            // Reached when the drop held files but none of them was an .svg file.
            ShowError("Only .svg files can be dropped here.");
        }

        private void OnOkClick(object? sender, RoutedEventArgs e)
        {
            string points = (TxtPoints.Text ?? "").Trim();
            if (!PolygonGeometry.IsValidShape(points)) return;
            // The flag must be set before Close; otherwise the Closing handler would revert the
            // shape that was just applied and call cancel after commit.
            _committed = true;
            _onApply?.Invoke(points, NonZero);
            _onCommit?.Invoke();
            Close();
        }

        /// <summary>
        /// No revert here, because Close raises Closing, which restores the starting shape while
        /// _committed is still false.
        /// </summary>
        private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();
    }
}

/*
 * Imports the groups and modules of a template JSON document into the open editor, and turns the
 * template's brush entries into BrushData and then into Avalonia brushes. ImportFromTemplateJson
 * walks each group and hands every element to ParseModuleFromJson, which builds a ModuleItem,
 * reads its fill and stroke through ParseBrushFromJson and puts its canvas element on
 * EditorCanvas. Once the element has its unique name, ResolveImportedImage gives any embedded
 * image a path that doesn't clash, loads its bytes into _sessionImages and rebuilds the canvas
 * element. The code shares the window's _groups, _selectedModules, _sessionImages and
 * EditorCanvas. The finished groups go in front of the existing ones, and only then do the
 * selection, saved state, lists and canvas overlays refresh.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views
{
    public partial class TemplateEditorWindow : Window
    {
        private void ImportFromTemplateJson(string json, string templateFilePath)
        {
            // The using disposes the document at the end of the method. Nothing in _groups changes
            // until every group has been read, but ParseModuleFromJson adds canvas elements as it
            // goes.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Module names and group names are checked against all existing groups with the
            // default case-sensitive comparer. Image paths are compared ignoring case.
            var existingNames = new HashSet<string>(_groups.SelectMany(g => g.Modules).Select(m => m.Name));
            var existingGroupNames = new HashSet<string>(_groups.Select(g => g.Name));
            var existingImagePaths = new HashSet<string>(
                _groups.SelectMany(g => g.Modules)
                    .Where(m => m.Type == ModuleType.Image && !string.IsNullOrEmpty(m.ImagePath))
                    .Select(m => m.ImagePath!),
                StringComparer.OrdinalIgnoreCase);
            // Maps each embedded path found in this template to the path it gets in the session.
            // Several modules that use one image then share one resolved path, and its bytes are
            // read and decoded only once.
            var imagePathMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var importedGroups = new List<GroupItem>();

            // A document without "groups" imports nothing, but the selection reset, SaveState and
            // refreshes below still run.
            if (root.TryGetProperty("groups", out var groupsEl))
            {
                foreach (var groupEl in groupsEl.EnumerateArray())
                {
                    // A JSON null name becomes "Group". Each chosen name goes into the set, so
                    // later groups from the same file are checked against it as well.
                    var baseName = groupEl.GetProperty("name").GetString() ?? "Group";
                    var groupName = GenerateImportedName(baseName, existingGroupNames);
                    existingGroupNames.Add(groupName);

                    // A group is visible unless "visible" says otherwise. "locked" is applied only
                    // when present, so otherwise IsLocked keeps the GroupItem default.
                    var isVisible = true;
                    if (groupEl.TryGetProperty("visible", out var groupVisEl))
                        isVisible = groupVisEl.GetBoolean();
                    var group = new GroupItem { Name = groupName, IsVisible = isVisible, IsExpanded = true };
                    if (groupEl.TryGetProperty("locked", out var lockEl))
                        group.IsLocked = lockEl.GetBoolean();
                    // A group animation that DeserAnim can't produce is replaced by a fresh
                    // default ModuleAnimation, so the property is never set to null.
                    if (groupEl.TryGetProperty("AnimationIn", out var gAnimInEl))
                        group.AnimationIn = DeserAnim(gAnimInEl.GetRawText()) ?? new SelreNia.Models.ModuleAnimation();
                    if (groupEl.TryGetProperty("AnimationOut", out var gAnimOutEl))
                        group.AnimationOut = DeserAnim(gAnimOutEl.GetRawText()) ?? new SelreNia.Models.ModuleAnimation();

                    if (groupEl.TryGetProperty("elements", out var elementsEl))
                    {
                        foreach (var mel in elementsEl.EnumerateArray())
                        {
                            // Elements of an unknown type come back as null and are skipped. A
                            // parsed module already has its canvas element on the canvas at this
                            // point.
                            var module = ParseModuleFromJson(mel, group);
                            if (module != null)
                            {
                                // Renaming happens after parsing, and the new name joins
                                // existingNames so two elements in the import can't end up with
                                // the same name.
                                var moduleName = GenerateImportedName(module.Name, existingNames);
                                module.Name = moduleName;
                                existingNames.Add(moduleName);

                                // Runs after the rename and before the module joins the group. It
                                // may swap the module's canvas element for one built from the
                                // resolved image.
                                ResolveImportedImage(module, templateFilePath, existingImagePaths, imagePathMap);
                                group.Modules.Add(module);
                            }
                        }
                    }

                    importedGroups.Add(group);
                }
            }

            // Inserting at index 0 while walking backwards keeps the file's order and puts the
            // imported groups above the existing ones. For example, with imported [A, B] and
            // existing [X], B is inserted to give [B, X], then A to give [A, B, X].
            for (int i = importedGroups.Count - 1; i >= 0; i--)
                _groups.Insert(0, importedGroups[i]);

            // The z-order is refreshed after insertion because the group order has just changed.
            // The selection is cleared before SaveState so the saved state has no selection.
            RefreshCanvasZOrder();
            SetSelectedGroup(null);
            _selectedModules.Clear();
            SaveState($"ImportFromTemplateJson");
            RefreshGroupList();
            UpdateToolbarForSelection();
            DrawSafeArea();
        }

        /// <summary>
        /// Gives one image module a session path for its embedded image, loading the bitmap the
        /// first time that path is seen in this import. It expects existingImagePaths and
        /// imagePathMap to be the sets that ImportFromTemplateJson shares across the whole import.
        /// </summary>
        private void ResolveImportedImage(ModuleItem module, string sourcePath,
            HashSet<string> existingImagePaths, Dictionary<string, string> imagePathMap)
        {
            // Non-image modules, image modules without a path, and paths that
            // TemplatePackage.IsEmbedded rejects are left exactly as ParseModuleFromJson made
            // them.
            if (module.Type != ModuleType.Image || string.IsNullOrEmpty(module.ImagePath))
                return;

            if (!TemplatePackage.IsEmbedded(module.ImagePath))
                return;

            var originalPath = module.ImagePath;

            if (!imagePathMap.TryGetValue(originalPath, out var resolvedPath))
            {
                resolvedPath = originalPath;

                // On a clash the new path is always built under "images/" from the original base
                // name and extension plus "_i" and a counter, whatever folder the original path
                // named.
                if (existingImagePaths.Contains(resolvedPath))
                {
                    var basename = Path.GetFileNameWithoutExtension(originalPath);
                    var ext = Path.GetExtension(originalPath);
                    var counter = 1;
                    // Because of the post-increment, counter is one past the free suffix when the
                    // loop ends. For example, if images/logo.png and images/logo_i1.png exist, _i1
                    // is found taken, _i2 is free, counter ends at 3, and the path becomes
                    // images/logo_i2.png.
                    while (existingImagePaths.Contains($"images/{basename}_i{counter++}{ext}"))
                    { }
                    resolvedPath = $"images/{basename}_i{counter - 1}{ext}";
                }

                // Reserving the path here means a different embedded image with the same file
                // name, later in the same import, moves on to the next suffix.
                existingImagePaths.Add(resolvedPath);
                imagePathMap[originalPath] = resolvedPath;

                // The bytes are read from the template file under the original path, since the
                // resolved path exists only in the session. If decoding gives null, nothing is
                // cached.
                var sourceBytes = TemplatePackage.ReadImageBytes(sourcePath, originalPath);
                var bmp = DecodeImageBytes(sourceBytes);
                if (bmp != null)
                    _sessionImages[resolvedPath] = bmp;
            }

            // The resolved path is set even when no bitmap was cached. In that case the bitmap and
            // canvas element from parsing stay as they were.
            module.ImagePath = resolvedPath;
            if (_sessionImages.TryGetValue(resolvedPath, out var img))
            {
                module.ImageBitmap = img;

                // The element built during parsing came from the bitmap looked up under the
                // original path. It is removed and rebuilt so the canvas shows the session image.
                if (module.CanvasElement != null)
                    EditorCanvas.Children.Remove(module.CanvasElement);
                module.CanvasElement = CreateCanvasElement(module);
                if (module.CanvasElement != null)
                {
                    // The element shows only when both the module and its parent group are
                    // visible. A module with no group counts as being in a visible group.
                    module.CanvasElement.IsVisible = (module.ParentGroup?.IsVisible ?? true) && module.IsVisible;
                    EditorCanvas.Children.Add(module.CanvasElement);
                }
            }
        }

        /// <summary>
        /// The parameter is a fill or stroke value holding a "Brush" object, not a whole module
        /// element. Any key that is missing leaves the BrushData default in place, and a JSON null
        /// Type or Color falls back to "Solid" or opaque white.
        /// </summary>
        private BrushData ParseBrushFromJson(JsonElement moduleEl)
        {
            var data = new BrushData();

            if (moduleEl.TryGetProperty("Brush", out var brushEl))
            {
                if (brushEl.TryGetProperty("Type", out var typeEl))
                    data.Type = typeEl.GetString() ?? "Solid";
                if (brushEl.TryGetProperty("Color", out var colorEl))
                    data.Color = colorEl.GetString() ?? "#FFFFFFFF";
                if (brushEl.TryGetProperty("StartPoint", out var spEl))
                    data.StartPoint = spEl.GetString();
                if (brushEl.TryGetProperty("EndPoint", out var epEl))
                    data.EndPoint = epEl.GetString();
                // Stops sit two levels down, under "Brush.Stops" then "GradientStop". Only when
                // both keys exist is Stops replaced with a new list; otherwise it keeps its
                // default.
                if (brushEl.TryGetProperty("Brush.Stops", out var stopsEl)
                    && stopsEl.TryGetProperty("GradientStop", out var gsEl))
                {
                    data.Stops = new List<GradientStopData>();
                    foreach (var sEl in gsEl.EnumerateArray())
                    {
                        var stop = new GradientStopData();
                        if (sEl.TryGetProperty("Color", out var sc))
                            stop.Color = sc.GetString() ?? "#FFFFFFFF";
                        // Position is read as text with the invariant culture. A stop whose
                        // position is missing or won't parse is still added, with the
                        // GradientStopData default position.
                        if (sEl.TryGetProperty("Position", out var sp) && double.TryParse(sp.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pos))
                            stop.Position = pos;
                        data.Stops.Add(stop);
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Reads one template element back into a module, the inverse of CreateModuleJsonObject, and
        /// puts its canvas element on the canvas. An unknown type gives null. A key the writer left
        /// out because it held the default reads as that default; settings are text, but JSON
        /// numbers are read too.
        /// </summary>
        private ModuleItem ParseModuleFromJson(JsonElement el, GroupItem group)
        {
            // S returns strings as they are and JSON numbers as their raw text. Booleans, nulls
            // and missing keys give null, so every caller falls back to its default.
            string S(string key) => !el.TryGetProperty(key, out var v) ? null
                : v.ValueKind == JsonValueKind.String ? v.GetString()
                : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
            double Num(string t, double def) => double.TryParse(t, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : def;
            // D falls back to def when the key is missing or its text won't parse with the
            // invariant culture. For example, D("GapSize", 10) with "abc" gives 10.
            double D(string key, double def) => Num(S(key), def);
            // P reads a number nested one level down, such as position.x, and gives 0 when the
            // object or the key is missing.
            double P(string obj, string key) => el.TryGetProperty(obj, out var o) && o.TryGetProperty(key, out var v) ? v.GetDouble() : 0;
            // A missing key gives def, the model's current list itself. With '|' an empty string
            // gives an empty list, while with ';' it gives one empty entry. For example, "a|b"
            // gives [a, b].
            List<string> L(string key, char sep, List<string> def) => S(key) is { } t
                ? new List<string>(sep == '|' && t.Length == 0 ? Array.Empty<string>() : t.Split(sep)) : def;

            ModuleType type;
            // Any type outside these nine returns null before any module or canvas element exists.
            switch (S("type"))
            {
                case "textblock": type = ModuleType.Text; break;
                case "ticker": type = ModuleType.Ticker; break;
                case "clock": type = ModuleType.Clock; break;
                case "rectangle": type = ModuleType.Rectangle; break;
                case "ellipse": type = ModuleType.Ellipse; break;
                case "triangle": type = ModuleType.Triangle; break;
                case "image": type = ModuleType.Image; break;
                case "table": type = ModuleType.Table; break;
                case "chart": type = ModuleType.Chart; break;
                default: return null;
            }

            // Flags are compared with the exact texts "True" and "False". Visible is true unless
            // it is exactly "False", and Locked is set only by exactly "True".
            var m = new ModuleItem
            {
                Name = S("name") ?? "Module",
                Type = type,
                Bounds = new Rect(P("position", "x"), P("position", "y"), P("size", "width"), P("size", "height")),
                IsVisible = S("Visible") != "False",
                IsLocked = S("Locked") == "True",
                ParentGroup = group,
            };

            // Each type has its own fill and stroke keys ("Rectangle.Fill", "Image.Stroke", ...).
            foreach (var p in new[] { "TextBlock", "Rectangle", "Ellipse", "Triangle", "Image" })
            {
                // When several prefixes are present, the later one in the array wins, because each
                // match overwrites Fill or Stroke.
                if (el.TryGetProperty(p + ".Fill", out var f)) m.Fill = ParseBrushFromJson(f);
                if (el.TryGetProperty(p + ".Stroke", out var st)) m.Stroke = ParseBrushFromJson(st);
            }
            // The thickness is set after the loop, so it lands on whichever stroke the loop
            // picked, or on the default stroke.
            m.Stroke.StrokeThickness = D("StrokeThickness", 0);
            m.CornerRadiusTopLeft = D("CornerRadiusTopLeft", 0);
            m.CornerRadiusTopRight = D("CornerRadiusTopRight", 0);
            m.CornerRadiusBottomLeft = D("CornerRadiusBottomLeft", 0);
            m.CornerRadiusBottomRight = D("CornerRadiusBottomRight", 0);
            m.SkewX = D("SkewX", 0);
            m.SkewY = D("SkewY", 0);
            m.Rotation = D("Rotation", 0);
            m.ShadowBlurRadius = D("ShadowBlurRadius", 0);
            m.ShadowOffsetX = D("ShadowOffsetX", 0);
            m.ShadowOffsetY = D("ShadowOffsetY", 0);

            // Text, ticker and clock
            m.Text = S("Text");
            // The cast truncates toward zero, so "12.7" gives 12. A missing key passes the current
            // value through D and leaves it unchanged.
            m.FontSize = (int)D("FontSize", m.FontSize);
            m.FontFamily = S("FontFamily") ?? m.FontFamily;
            m.FontWeight = S("FontWeight") ?? m.FontWeight;
            m.FontStyle = S("FontStyle") ?? m.FontStyle;
            m.TextAlign = S("TextAlign") ?? m.TextAlign;
            m.VerticalAlign = S("VerticalAlign") ?? m.VerticalAlign;
            m.TextWordWrapping = S("TextWordWrapping") ?? m.TextWordWrapping;
            m.AutoSize = S("AutoSize") ?? m.AutoSize;
            m.TextTransform = S("TextTransform") ?? m.TextTransform;
            m.TextBoxAutoSize = S("TextBoxAutoSize") ?? m.TextBoxAutoSize;
            m.TextBoxAnchor = S("TextBoxAnchor") ?? m.TextBoxAnchor;
            m.TextBoxPaddingTop = D("TextBoxPaddingTop", m.TextBoxPaddingTop);
            m.TextBoxPaddingRight = D("TextBoxPaddingRight", m.TextBoxPaddingRight);
            m.TextBoxPaddingBottom = D("TextBoxPaddingBottom", m.TextBoxPaddingBottom);
            m.TextBoxPaddingLeft = D("TextBoxPaddingLeft", m.TextBoxPaddingLeft);
            if (el.TryGetProperty("TextBoxBackground", out var tbBg)) m.TextBoxBackground = ParseBrushFromJson(tbBg);
            m.TextBoxCornerRadius = D("TextBoxCornerRadius", 0);
            if (el.TryGetProperty("TextBoxStroke", out var tbSt)) m.TextBoxStroke = ParseBrushFromJson(tbSt);
            m.TextBoxStrokeThickness = D("TextBoxStrokeThickness", 0);
            m.ScrollSpeed = D("ScrollSpeed", m.ScrollSpeed);
            m.TextSource = S("TextSource") ?? m.TextSource;
            m.FilePath = S("FilePath");
            m.GapSize = D("GapSize", m.GapSize);
            m.ClockType = S("ClockType") ?? m.ClockType;
            m.CountdownHours = (int)D("CountdownHours", m.CountdownHours);
            m.CountdownMinutes = (int)D("CountdownMinutes", m.CountdownMinutes);
            m.CountdownSeconds = (int)D("CountdownSeconds", m.CountdownSeconds);
            // Unlike the neighbouring settings, a missing TargetDateTime becomes an empty string
            // rather than the model's value.
            m.TargetDateTime = S("TargetDateTime") ?? "";
            m.ClockFormat = S("ClockFormat") ?? m.ClockFormat;
            m.ShowHours = S("ShowHours") != "False";
            m.ZeroPadHours = S("ZeroPadHours") != "False";
            m.AutoStart = S("AutoStart") == "True";
            m.KeepRunningOffAir = S("KeepRunningOffAir") == "True";

            // Image
            m.ImagePath = S("ImagePath");
            m.ImageAlign = S("ImageAlign") ?? m.ImageAlign;
            // The bitmap is looked up under the path as written. ResolveImportedImage may later
            // change both the path and the bitmap.
            m.ImageBitmap = ResolveImage(m.ImagePath);

            // Table. Flags the writer keeps only when they differ from the model default read
            // back the other way round (TableAutoOrder, TableAutoRefresh, and the spacings as 0).
            m.TableSourceLocation = S("TableSourceLocation");
            m.TableSourceKind = S("TableSourceKind") ?? m.TableSourceKind;
            // Row and column counts default to 0 rather than to the model values when missing.
            m.TableRows = (int)D("TableRows", 0);
            m.TableColumns = (int)D("TableColumns", 0);
            m.TableColumnWidths = new List<double>();
            // Empty pieces are dropped, and a piece that won't parse becomes 0. For example,
            // "120;80;;x" gives [120, 80, 0].
            foreach (var w in (S("TableColumnWidths") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                m.TableColumnWidths.Add(Num(w, 0));
            m.TableColumnSpacing = D("TableColumnSpacing", 0);
            m.TableRowSpacing = D("TableRowSpacing", 0);
            m.TableGridColor = S("TableGridColor") ?? m.TableGridColor;
            m.TableBackgroundColor = S("TableBackgroundColor") ?? m.TableBackgroundColor;
            m.TableFontSize = (int)D("TableFontSize", m.TableFontSize);
            m.TableRowColors = L("TableRowColors", ';', m.TableRowColors);
            m.TableColumnColors = L("TableColumnColors", ';', m.TableColumnColors);
            m.TableAutoOrder = S("TableAutoOrder") == "True";
            m.TableHeaderRow = S("TableHeaderRow") != "False";
            m.TableReloadRows = S("TableReloadRows") != "False";
            m.TableAutoRefresh = S("TableAutoRefresh") == "True";
            m.TableRefreshSeconds = D("TableRefreshSeconds", m.TableRefreshSeconds);
            m.TableRefreshOnlyOnChange = S("TableRefreshOnlyOnChange") != "False";
            m.TableRefreshPaused = S("TableRefreshPaused") == "True";
            m.TableAutoAnimTarget = S("TableAutoAnimTarget") ?? m.TableAutoAnimTarget;
            m.TableAutoAnimType = S("TableAutoAnimType") ?? m.TableAutoAnimType;
            m.TableAutoAnimDuration = D("TableAutoAnimDuration", m.TableAutoAnimDuration);
            m.TableAutoAnimDelay = D("TableAutoAnimDelay", m.TableAutoAnimDelay);

            // Chart. Its lists are joined with '|'.
            m.ChartSourceLocation = S("ChartSourceLocation");
            m.ChartSourceKind = S("ChartSourceKind") ?? m.ChartSourceKind;
            m.ChartHeaderRow = S("ChartHeaderRow") != "False";
            m.ChartAutoRefresh = S("ChartAutoRefresh") == "True";
            m.ChartRefreshSeconds = D("ChartRefreshSeconds", m.ChartRefreshSeconds);
            m.ChartRefreshOnlyOnChange = S("ChartRefreshOnlyOnChange") != "False";
            m.ChartRefreshPaused = S("ChartRefreshPaused") == "True";
            m.ChartSeriesNames = L("ChartSeriesNames", '|', m.ChartSeriesNames);
            m.ChartSeriesColors = L("ChartSeriesColors", '|', m.ChartSeriesColors);
            m.ChartSeriesData = L("ChartSeriesData", '|', m.ChartSeriesData);
            m.ChartBackgroundColor = S("ChartBackgroundColor") ?? m.ChartBackgroundColor;
            m.ChartLegendFontSize = D("ChartLegendFontSize", m.ChartLegendFontSize);
            m.ChartDataAnimType = S("ChartDataAnimType") ?? m.ChartDataAnimType;
            m.ChartDataAnimDuration = D("ChartDataAnimDuration", m.ChartDataAnimDuration);

            // As with groups, an animation DeserAnim can't read becomes a new default
            // ModuleAnimation.
            if (el.TryGetProperty("AnimationIn", out var aIn)) m.AnimationIn = DeserAnim(aIn.GetRawText()) ?? new SelreNia.Models.ModuleAnimation();
            if (el.TryGetProperty("AnimationOut", out var aOut)) m.AnimationOut = DeserAnim(aOut.GetRawText()) ?? new SelreNia.Models.ModuleAnimation();

            // Text left out because it matched the type's default gets that default back.
            ApplyDefaultModuleText(m);

            // The canvas element is built only after every property, including the default text,
            // has been set, because it is made from the finished module.
            m.CanvasElement = CreateCanvasElement(m);
            if (m.CanvasElement != null)
            {
                m.CanvasElement.IsVisible = group.IsVisible && m.IsVisible;
                EditorCanvas.Children.Add(m.CanvasElement);
            }
            return m;
        }

        /// <summary>
        /// Builds the brush a module's BrushData describes. A gradient type without stops falls
        /// through to a solid brush made from Color.
        /// </summary>
        private IBrush CreateBrushFromData(BrushData data)
        {
            // The radial brush is always centred with a radius of half the element in each
            // direction. StartPoint and EndPoint aren't used here.
            if (data.Type == "RadialGradient" && data.Stops != null && data.Stops.Count > 0)
            {
                var gs = new GradientStops();
                foreach (var stop in data.Stops)
                    gs.Add(new GradientStop(Color.Parse(stop.Color), stop.Position));
                return new RadialGradientBrush
                {
                    Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative),
                    RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
                    GradientStops = gs
                };
            }

            if (data.Type == "LinearGradient" && data.Stops != null && data.Stops.Count > 0)
            {
                // Without usable points the gradient runs from top centre to bottom centre, in
                // relative units.
                RelativePoint start = new RelativePoint(0.5, 0.0, RelativeUnit.Relative);
                RelativePoint end = new RelativePoint(0.5, 1.0, RelativeUnit.Relative);
                if (!string.IsNullOrEmpty(data.StartPoint))
                {
                    // A point must be exactly "x,y" with both parts parsing. Otherwise that point
                    // keeps its default, so "0,0.5" gives (0, 0.5) and "abc,1" keeps (0.5, 0).
                    var parts = data.StartPoint.Split(',');
                    if (parts.Length == 2 &&
                        double.TryParse(parts[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double sx) &&
                        double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double sy))
                        start = new RelativePoint(sx, sy, RelativeUnit.Relative);
                }
                if (!string.IsNullOrEmpty(data.EndPoint))
                {
                    var parts = data.EndPoint.Split(',');
                    if (parts.Length == 2 &&
                        double.TryParse(parts[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double ex) &&
                        double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double ey))
                        end = new RelativePoint(ex, ey, RelativeUnit.Relative);
                }
                var gs = new GradientStops();
                foreach (var stop in data.Stops)
                    gs.Add(new GradientStop(Color.Parse(stop.Color), stop.Position));
                return new LinearGradientBrush
                {
                    StartPoint = start,
                    EndPoint = end,
                    GradientStops = gs
                };
            }

            return new SolidColorBrush(Color.Parse(data.Color));
        }

        /// <summary>
        /// Like CreateBrushFromData, but a linear gradient is laid out in absolute units across the
        /// given width. Every other type, radial included, becomes a solid brush.
        /// </summary>
        private IBrush CreateClippedGradientBrush(BrushData data, double width)
        {
            if (data.Type == "LinearGradient" && data.Stops != null && data.Stops.Count > 0)
            {
                // These defaults give a vertical gradient. They are replaced only when a point has
                // exactly two comma-separated parts.
                double sx = 0.5, sy = 0.0, ex = 0.5, ey = 1.0;
                if (!string.IsNullOrEmpty(data.StartPoint))
                {
                    var parts = data.StartPoint.Split(',');
                    if (parts.Length == 2)
                    {
                        // A part that fails to parse sets its value to 0 rather than keeping the
                        // default, so "abc,1" gives (0, 1).
                        double.TryParse(parts[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out sx);
                        double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out sy);
                    }
                }
                if (!string.IsNullOrEmpty(data.EndPoint))
                {
                    var parts = data.EndPoint.Split(',');
                    if (parts.Length == 2)
                    {
                        double.TryParse(parts[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out ex);
                        double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out ey);
                    }
                }
                var gs = new GradientStops();
                foreach (var stop in data.Stops)
                    gs.Add(new GradientStop(Color.Parse(stop.Color), stop.Position));
                // The relative x is scaled by width and y by a fixed 100. For example, with width
                // 400, points "0,0" and "1,0" run from (0,0) to (400,0). Pad extends the end
                // colours beyond those points.
                return new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(sx * width, sy * 100.0, RelativeUnit.Absolute),
                    EndPoint = new RelativePoint(ex * width, ey * 100.0, RelativeUnit.Absolute),
                    SpreadMethod = GradientSpreadMethod.Pad,
                    GradientStops = gs
                };
            }

            return new SolidColorBrush(Color.Parse(data.Color));
        }
    }
}

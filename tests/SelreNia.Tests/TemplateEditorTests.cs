/*
 * These tests drive a TemplateEditorWindow headlessly through raised button clicks, synthetic
 * pointer drags, key presses and drag-drop. They check results by reading the editor's private
 * fields (_groups, _selectedModules, _currentFilePath) through reflection. File pickers are
 * answered by the Picks proxy: a test enqueues a path task in Picks.Next before the click that
 * opens a picker, and Ed installs the factory before it creates each window. Until and Pump spin
 * the dispatcher so async saves, loads and dialogs can finish. Every editor opened is tracked so
 * Dispose can mark it saved, close it and then delete the temporary files.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SelreNia.Models;
using SelreNia.Services;
using SelreNia.Views;

namespace SelreNia.Tests;

/// <summary>The template editor's jobs, driven through its buttons, canvas pointer and keys as the main window opens it.</summary>
public sealed class TemplateEditorTests : IDisposable
{
    /// <summary>
    /// Holds every file the tests write; it is deleted only after the editors have closed.
    /// </summary>
    readonly TempDir _dir = new();
    /// <summary>
    /// Every editor opened through Ed, kept so Dispose can close the ones still showing.
    /// </summary>
    readonly List<TemplateEditorWindow> _eds = new();

    public void Dispose()
    {
        // Next is static, so a path that was queued but never picked would otherwise answer the
        // next test's first picker.
        Picks.Next.Clear();
        // Saved is called before Close so the fingerprint matches the current state; editors
        // already closed by a test are skipped.
        foreach (var ed in _eds.Where(e => e.IsVisible)) { Saved(ed); ed.Close(); } // no unsaved prompt left open
        // Lets the closes run on the dispatcher before the directory under them is removed.
        Pump(50);
        _dir.Dispose();
    }

    [AvaloniaFact]
    public void Tools_DrawEachModuleType_AndSaveAsIsReadBackByTheMainWindowsParser()
    {
        var ed = Ed();
        var path = _dir.File("show.selreniatemplate");
        // Each tool draws in its own band 110 pixels lower: y=2 (Rectangle) drags from (100,240)
        // to (400,330).
        foreach (var (tool, y) in new[] { ("BtnText", 0), ("BtnTicker", 1), ("BtnRectangle", 2), ("BtnEllipse", 3),
                     ("BtnTriangle", 4), ("BtnImage", 5), ("BtnClockTimer", 6), ("BtnTable", 7), ("BtnChart", 8) })
        {
            Click(ed, tool);
            Drag(ed, new(100, 20 + y * 110), new(400, 110 + y * 110));
        }
        // The names are sorted so the check does not depend on group or drawing order; the clock
        // tool's module type is Clock.
        Assert.Equal(["Chart", "Clock", "Ellipse", "Image", "Rectangle", "Table", "Text", "Ticker", "Triangle"], Modules(ed).Select(m => m.Type.ToString()).Order());
        // From the y=2 drag: X 100, Y 20+220=240, width 400-100=300, height 330-240=90.
        Assert.Equal(new Rect(100, 240, 300, 90), Modules(ed).Single(m => m.Type == ModuleType.Rectangle).Bounds);

        // The task must be queued before the click, because the picker dequeues when it opens.
        Picks.Next.Enqueue(Task.FromResult<string?>(path));
        Click(ed, "Save As");
        // Saving is asynchronous, so the test waits until the file has content rather than
        // asserting at once.
        Until(() => new FileInfo(path).Length > 0);
        var t = new TemplateInstance();
        t.LoadTemplate(path);
        // The template is read back with the main window's TemplateInstance: default 1920x1080
        // size, and the name taken from the file name without its extension.
        Assert.Equal((1920, 1080, "show"), (t.CompositionWidth, t.CompositionHeight, t.Name));
        Assert.Contains(t.Elements, e => e is RectangleElement { X: 100, Y: 240, Width: 300 });
        Assert.Equal("1920×1080 - show", ed.FindControl<TextBlock>("TxtTemplateName")!.Text);
    }

    [AvaloniaFact]
    public void File_NewOpenImportExportPng_AndTheUnsavedPrompt()
    {
        var ed = Ed();
        Click(ed, "New");
        var pick = Owned(ed);
        // Index 2 is the HD entry, which the next line expects as a 1280-wide canvas.
        pick.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedIndex = 2; // HD
        Click(pick, "OK");
        // The dialog's choice reaches the canvas asynchronously, so this waits for the new width.
        Until(() => Canvas(ed).Width == 1280);
        Rect(ed);
        string a = _dir.File("a.selreniatemplate"), png = _dir.File("a.png");
        Picks.Next.Enqueue(Task.FromResult<string?>(a));
        Click(ed, "Save"); // no path yet: Save As
        // The path is recorded only after the async save, so the test waits for it.
        Until(() => F<string?>(ed, "_currentFilePath") == a);
        Picks.Next.Enqueue(Task.FromResult<string?>(png));
        Click(ed, "Export PNG");
        Until(() => new FileInfo(png).Length > 0);
        // The exported image has the canvas size in pixels, 1280x720 here.
        using (var bmp = new Avalonia.Media.Imaging.Bitmap(png)) Assert.Equal(new PixelSize(1280, 720), bmp.PixelSize);

        // A second editor reads the saved file, so nothing carries over from ed's memory.
        var other = Ed();
        Picks.Next.Enqueue(Task.FromResult<string?>(a));
        Click(other, "Open");
        Until(() => Modules(other).Count == 1);
        Assert.Equal((1280.0, "1280×720 - a"), (Canvas(other).Width, other.FindControl<TextBlock>("TxtTemplateName")!.Text));
        Picks.Next.Enqueue(Task.FromResult<string?>(a));
        // Import adds a's module to those already open, so the count rises from 1 to 2 instead of
        // replacing them.
        Click(other, "Import");
        Until(() => Modules(other).Count == 2);
        var bad = _dir.File("bad.selreniatemplate");
        File.WriteAllText(bad, "not a template");
        Picks.Next.Enqueue(Task.FromResult<string?>(bad));
        Click(other, "Open"); // refused: it says so, and the template and its path stay
        Until(() => other.OwnedWindows.Any(w => w.Title == "Open Failed"));
        Assert.Equal((2, a), (Modules(other).Count, F<string?>(other, "_currentFilePath")));
        Owned(other).Close();
        Click(other, "New");
        Click(Owned(other), "OK"); // Full HD: the 1280x720 template is now refused
        Picks.Next.Enqueue(Task.FromResult<string?>(a));
        Click(other, "Import");
        // The single owned window is the refusal message; nothing is imported, as the next line
        // checks.
        Until(() => other.OwnedWindows.Count == 1);
        Assert.Empty(Modules(other));
        Owned(other).Close();

        Rect(ed, 400); // unsaved: closing asks, Cancel keeps it open, Discard closes
        ed.Close();
        Click(Owned(ed), "Cancel");
        Pump(50);
        Assert.True(ed.IsVisible);
        // The file is deleted first, as a directory cannot be created where a file of that name
        // exists.
        File.Delete(a);
        Directory.CreateDirectory(a); // Save there fails: it says so and stays open
        ed.Close();
        // ed's current path is still a from its earlier Save, so the prompt's Save writes there
        // and no picker is queued.
        Click(Owned(ed), "Save");
        Until(() => ed.OwnedWindows.Any(w => w.Title == "Save Failed"));
        Owned(ed).Close();
        Pump(50);
        Assert.True(ed.IsVisible);
        ed.Close();
        Click(Owned(ed), "Discard");
        Until(() => !ed.IsVisible);
    }

    [AvaloniaFact]
    public void SaveAs_FromTheUnsavedPrompt_WaitsForThePickerBeforeLoadingOrClosing()
    {
        var ed = Ed();
        string a = _dir.File("a.selreniatemplate"), b = _dir.File("b.selreniatemplate");
        Rect(ed);
        // The test holds the picker's answer so it can check what the editor does while the picker
        // is still open.
        var picked = new TaskCompletionSource<string?>();
        Picks.Next.Enqueue(picked.Task);
        Click(ed, "Save As");
        // Completed only after the click; Pick awaits this task, so the save waits for it.
        picked.SetResult(b);
        Until(() => File.Exists(b) && new FileInfo(b).Length > 0);
        Click(ed, "BtnRectangle");
        Drag(ed, new(500, 500), new(600, 600)); // the unsaved change: two rectangles

        // b has unsaved changes in front of it, so the load first opens the unsaved prompt and
        // returns a task that finishes later.
        var load = ed.RequestLoadTemplate(b); // b holds one rectangle
        picked = new();
        Picks.Next.Enqueue(picked.Task);
        Click(Owned(ed), "Save As");
        Pump(300);
        Assert.Equal(2, Modules(ed).Count); // not loaded while the picker is open
        picked.SetResult(a);
        Until(() => load.IsCompleted);
        // a holds the two-rectangle state saved from the prompt; only then is b, with one
        // rectangle, loaded.
        Assert.Equal(2, Parse(a).Elements.Count); // the edited template, not the one loaded after it
        Assert.Single(Modules(ed));

        // A third rectangle beside the loaded one makes the state unsaved again, giving two
        // modules to save.
        Rect(ed, 700);
        ed.Close();
        picked = new();
        Picks.Next.Enqueue(picked.Task);
        Click(Owned(ed), "Save As");
        Pump(400);
        Assert.True(ed.IsVisible); // still open while the picker is
        picked.SetResult(a);
        Until(() => !ed.IsVisible);
        Assert.Equal(2, Parse(a).Elements.Count);
    }

    [AvaloniaFact]
    public void Canvas_SelectRubberBandMoveSnapResizeNudge_ZoomPanAndSafeArea()
    {
        var ed = Ed();
        var r1 = Rect(ed);
        var r2 = Rect(ed, 400);
        // Starting on empty canvas draws a rubber band, which selects every module inside it.
        Drag(ed, new(50, 50), new(700, 700)); // rubber band round both
        Assert.Equal(2, Selected(ed).Count);
        // A click on empty canvas clears the selection.
        ed.MouseDown(At(ed, new(5, 5)), MouseButton.Left); ed.MouseUp(At(ed, new(5, 5)), MouseButton.Left);
        Assert.Empty(Selected(ed));

        Click(ed, "BtnSnapping"); // on: a move near the canvas centre snaps its centre there
        // r1 spans 100..200, so its centre 150,150 moves by (805,385) to 955,535, and snapping
        // pulls it onto the canvas centre 960,540.
        Drag(ed, new(150, 150), new(150 + 805, 150 + 385)); // centre 150,150 -> 955,535
        Assert.Equal(new Point(960, 540), r1.Bounds.Center);
        Click(ed, "BtnSnapping");
        // With snapping off the move is exact: r2's top-left 400,400 plus (11,23) gives 411,423.
        Drag(ed, new(450, 450), new(461, 473));
        Assert.Equal(new Point(411, 423), r2.Bounds.TopLeft);
        // Dragging the bottom-right handle by (40,20) turns the 100x100 frame into about 140x120.
        Drag(ed, r2.Bounds.BottomRight, r2.Bounds.BottomRight + new Point(40, 20)); // the corner handle
        Assert.Equal((140, 120), (Math.Round(r2.Bounds.Width / 10) * 10, r2.Bounds.Height)); // grabbed a pixel inside the corner
        // Right nudges one pixel (X 411 to 412); Shift+Down nudges fifty (Y 423 to 473), as the
        // assert below shows.
        Key(ed, Avalonia.Input.Key.Right);
        Key(ed, Avalonia.Input.Key.Down, RawInputModifiers.Shift);
        Assert.Equal(new Point(412, 473), r2.Bounds.TopLeft);

        var view = ed.FindControl<Viewbox>("CanvasViewbox")!;
        // The zoom toggle switches to 100%, sizing the viewbox at the full 1920 canvas width.
        Click(ed, "BtnCanvasZoom");
        Assert.Equal(("100%", 1920.0), (ed.FindControl<Button>("BtnCanvasZoom")!.Content, view.Width));
        // The canvas origin in window coordinates before panning, for comparison after it.
        var canvasAt = At(ed, new(0, 0));
        var outer = ed.FindControl<Border>("CanvasOuterBorder")!.TranslatePoint(new(20, 20), ed)!.Value;
        // A middle-button drag on the area around the canvas pans it.
        ed.MouseDown(outer, MouseButton.Middle); ed.MouseMove(outer + new Point(-30, -10), RawInputModifiers.MiddleMouseButton);
        ed.MouseUp(outer + new Point(-30, -10), MouseButton.Middle);
        Assert.True(At(ed, new(0, 0)).Y < canvasAt.Y); // panned up (kept inside its border)
        Click(ed, "BtnSafeArea");
        // Only dashed rectangles without a Tag are counted; turning the safe area on must add
        // exactly two.
        Assert.Equal(2, Canvas(ed).Children.OfType<Avalonia.Controls.Shapes.Rectangle>().Count(r => r.StrokeDashArray != null && r.Tag == null) );
    }

    [AvaloniaFact]
    public void Edit_CopyPasteCtrlDragDuplicateDelete_UndoRedo()
    {
        var ed = Ed();
        var r = Rect(ed);
        // A one-pixel drag on the rectangle selects it without moving it noticeably.
        Drag(ed, new(150, 150), new(151, 151)); // select it
        Click(ed, "Copy");
        Click(ed, "BtnPaste");
        Assert.Equal(2, Modules(ed).Count);
        Drag(ed, new(5, 5), new(6, 6)); // nothing selected: a Ctrl press would deselect
        // The modifier is held on every event of the drag, from press to release.
        Drag(ed, new(150, 150), new(450, 150), RawInputModifiers.Control); // Ctrl+drag leaves a copy behind
        Assert.Equal(3, Modules(ed).Count);
        // The moved module ends 300 pixels right of where it started, at X 400.
        Assert.Contains(Modules(ed), m => m.Bounds.X >= 350);
        // Delete removes the selection; undo and redo then step back and forth over that removal.
        Key(ed, Avalonia.Input.Key.Delete);
        Assert.Equal(2, Modules(ed).Count);
        Click(ed, "BtnUndo");
        Assert.Equal(3, Modules(ed).Count);
        Click(ed, "BtnRedo");
        Assert.Equal(2, Modules(ed).Count);
    }

    [AvaloniaFact]
    public void Groups_AddDuplicateRemoveCollapseHideLockAndRename()
    {
        var ed = Ed();
        var rect = Rect(ed);
        var list = ed.FindControl<StackPanel>("GroupList")!;
        // Two presses within the double-click time on the module's row start renaming it.
        Press(ed, list.Children.OfType<Border>().Single(b => b.Tag == rect));
        Press(ed, list.Children.OfType<Border>().Single(b => b.Tag == rect)); // double-click: rename the module
        var moduleBox = list.GetLogicalDescendants().OfType<TextBox>().Single();
        moduleBox.Text = "Bar";
        // Return commits the name and removes the TextBox, as the next line checks.
        moduleBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Return });
        Assert.Empty(list.GetLogicalDescendants().OfType<TextBox>());
        Assert.Contains(list.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Bar");
        Pump(600); // past the double-click time
        Click(ed, "+ Group");
        // New groups go at the top, so the newer Group2 comes before Group1.
        Assert.Equal(["Group2", "Group1"], Groups(ed).Select(g => g.Name));
        Press(ed, Row(ed, "Group1")); // select it
        // Duplicating Group1 copies its rectangle as well, giving three groups and two modules.
        Click(ed, "Duplicate");
        Assert.Equal(3, Groups(ed).Count);
        Assert.Equal(2, Modules(ed).Count);
        Click(ed, "Remove");
        Assert.Equal(2, Groups(ed).Count);
        Click(ed, "Collapse");
        Assert.All(Groups(ed), g => Assert.False(g.IsExpanded));

        var row = Row(ed, "Group1");
        var buttons = row.GetLogicalDescendants().OfType<Button>().ToList(); // expand, visible, lock
        // buttons[1] toggles visibility; the lock button is looked up again from a fresh Row query
        // before it is clicked.
        Click(buttons[1]); Click(Row(ed, "Group1").GetLogicalDescendants().OfType<Button>().ElementAt(2));
        var g1 = Groups(ed).Single(g => g.Name == "Group1");
        Assert.Equal((false, true), (g1.IsVisible, g1.IsLocked));
        // Hiding a group hides each of its modules' canvas elements too.
        Assert.False(g1.Modules[0].CanvasElement!.IsVisible);

        Press(ed, Row(ed, "Group1"));
        Press(ed, Row(ed, "Group1")); // double-click: rename
        var box = ed.FindControl<StackPanel>("GroupList")!.GetLogicalDescendants().OfType<TextBox>().Single();
        box.Text = "Lower third";
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Return });
        Assert.Equal("Lower third", g1.Name);

    }

    [AvaloniaFact]
    public void Style_GradientEditsAreUndone_AndCornerSkewRotationShadowApply()
    {
        var ed = Ed();
        var r = Rect(ed);
        Drag(ed, new(150, 150), new(151, 151));
        Click(ed, "BtnGradient");
        // The gradient dialog is the window ed owns; its controls are reached directly through its
        // fields.
        var grad = (GradientEditorWindow)Owned(ed);
        grad.RbRadial.IsChecked = true;
        Click(grad.RbRadial);
        Click(grad.BtnOk);
        // Waits for the dialog to close, after which the new fill is applied.
        Until(() => ed.OwnedWindows.Count == 0);
        Pump(50);
        Assert.Equal("RadialGradient", r.Fill.Type);
        Click(ed, "BtnUndo");
        Assert.Equal("Solid", Modules(ed)[0].Fill.Type);
        Click(ed, "BtnRedo"); // the snapshot after the edit (it was taken before the dialog closed)
        Assert.Equal("RadialGradient", Modules(ed)[0].Fill.Type);

        // After undo and redo the module is read again from the groups instead of reusing the
        // earlier r.
        r = Modules(ed)[0];
        Drag(ed, new(150, 150), new(151, 151));
        ed.FindControl<NumericUpDown>("NudCornerRadiusTL")!.Value = 12;
        ed.FindControl<NumericUpDown>("NudSkewX")!.Value = 10;
        ed.FindControl<NumericUpDown>("NudRotation")!.Value = 30;
        ed.FindControl<NumericUpDown>("NudShadowBlur")!.Value = 8;
        // The values reach the module asynchronously, so the test waits for the first before
        // checking the rest.
        Until(() => r.CornerRadiusTopLeft == 12);
        Assert.Equal((10, 30, 8), (r.SkewX, r.Rotation, r.ShadowBlurRadius));
    }

    [AvaloniaFact]
    public void Text_ToolbarInlineEditAndTextBox_AndStaggerIsRefusedUnlicensed()
    {
        var ed = Ed();
        Click(ed, "BtnText");
        Drag(ed, new(100, 100), new(500, 200));
        var t = Modules(ed).Single();
        // Two clicks at the same point open inline editing, which puts a TextBox on the canvas.
        ed.MouseDown(At(ed, new(120, 120)), MouseButton.Left); ed.MouseUp(At(ed, new(120, 120)), MouseButton.Left);
        ed.MouseDown(At(ed, new(120, 120)), MouseButton.Left); ed.MouseUp(At(ed, new(120, 120)), MouseButton.Left);
        var box = Canvas(ed).Children.OfType<TextBox>().Single();
        box.Text = "Breaking news";
        // Clicking elsewhere on the canvas ends the edit and commits the typed text to the module.
        ed.MouseDown(At(ed, new(900, 900)), MouseButton.Left); ed.MouseUp(At(ed, new(900, 900)), MouseButton.Left);
        Assert.Equal("Breaking news", t.Text);

        // A tiny drag selects the text module so the toolbar acts on it.
        Drag(ed, new(120, 120), new(121, 121));
        Click(ed, "BtnBold");
        ed.FindControl<NumericUpDown>("NudFontSize")!.Value = 80;
        Until(() => t.FontSize == 80);
        Assert.Equal("Bold", t.FontWeight);
        Click(ed, "BtnTextBoxSettings");
        Assert.IsType<TextBoxSettingsWindow>(Owned(ed));

        Click(ed, "BtnText");
        Drag(ed, new(100, 400), new(500, 500));
        // The rubber band selects both text modules, so the animation dialog sees a multiple
        // selection.
        Drag(ed, new(50, 50), new(700, 700)); // both
        Click(ed, "BtnAnimation");
        var anim = (AnimationSettingsDialog)Owned(ed);
        Assert.False(anim.NudDelayDiffIn.IsEnabled); // the stagger is for activated copies only
    }

    [AvaloniaFact]
    public void Groups_ReorderByDrag_DropsBeforeTheRowUnderThePointer()
    {
        var ed = Ed();
        for (var i = 0; i < 7; i++) Click(ed, "+ Group"); // Group8 at the top … Group1 last
        Pump(20);
        // Point (150,8) lies inside Group8's row, which is at the top.
        var from = Row(ed, "Group8").TranslatePoint(new(150, 8), ed)!.Value;
        var to = Row(ed, "Group1").TranslatePoint(new(150, 22), ed)!.Value; // low in the last row: rows have margins
        ed.MouseDown(from, MouseButton.Left);
        // Moving in four steps takes the pointer gradually to the target, so the row drag
        // registers along the way.
        for (var i = 1; i <= 4; i++) ed.MouseMove(from + (to - from) * (i / 4.0), RawInputModifiers.LeftMouseButton);
        ed.MouseUp(to, MouseButton.Left);
        // Group8 is dropped before Group1, the row under the pointer, and the others move up one
        // place.
        Assert.Equal(["Group7", "Group6", "Group5", "Group4", "Group3", "Group2", "Group8", "Group1"], Groups(ed).Select(g => g.Name));
    }

    [AvaloniaFact]
    public void Image_LoadByDoubleClickPicker_AlignCenter_AndAFileDroppedOnIt()
    {
        var ed = Ed();
        string a = _dir.File("a.png"), b = _dir.File("b.PNG");
        File.WriteAllBytes(a, TempDir.Png);
        File.WriteAllBytes(b, TempDir.Png);
        Click(ed, "BtnImage");
        Drag(ed, new(100, 100), new(500, 400));
        var img = Modules(ed).Single();
        Picks.Next.Enqueue(Task.FromResult<string?>(a));
        // A double-click on the image frame opens the open picker, which the queued a answers.
        for (var i = 0; i < 2; i++) { ed.MouseDown(At(ed, new(200, 200)), MouseButton.Left); ed.MouseUp(At(ed, new(200, 200)), MouseButton.Left); }
        Until(() => img.ImagePath == a && img.ImageBitmap != null);
        Assert.Equal(new Size(1, 1), img.Bounds.Size); // Fit: the frame shrinks to the image, never past its own size

        Click(ed, "BtnImageAlignCenter");
        var shown = img.CanvasElement!.GetVisualDescendants().OfType<Image>().Single();
        Assert.Equal(("Center", Avalonia.Layout.HorizontalAlignment.Center), (img.ImageAlign, shown.HorizontalAlignment));

        // The file is resolved through the editor's storage provider, which forwards this call to
        // the inner provider.
        var file = ed.StorageProvider.TryGetFileFromPathAsync(new Uri(b)).GetAwaiter().GetResult()!;
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(file));
        // The same data goes through enter, over and drop at the frame's centre, as a real drag
        // would.
        foreach (var type in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            ed.DragDrop(At(ed, img.Bounds.Center), type, data, DragDropEffects.Copy);
        Until(() => img.ImagePath == b);
    }

    /// <summary>
    /// Install runs before the window is made, so the storage provider the window creates comes
    /// from the Picks factory.
    /// </summary>
    static TemplateEditorWindow Ed(List<TemplateEditorWindow> list)
    {
        Picks.Install();
        var ed = new TemplateEditorWindow();
        list.Add(ed);
        ed.Show();
        // Gives the window time to lay out before tests translate points through it.
        Pump(20);
        return ed;
    }
    TemplateEditorWindow Ed() => Ed(_eds);

    /// <summary>
    /// Waits for a dialog to appear and returns the most recently opened one.
    /// </summary>
    static Window Owned(Window w) { Until(() => w.OwnedWindows.Count > 0); return w.OwnedWindows[^1]; }
    static Canvas Canvas(TemplateEditorWindow ed) => ed.FindControl<Canvas>("EditorCanvas")!;
    /// <summary>
    /// Reads a file with the same TemplateInstance parser the main window uses.
    /// </summary>
    static TemplateInstance Parse(string path) { var t = new TemplateInstance(); t.LoadTemplate(path); return t; }
    /// <summary>A 100x100 rectangle drawn with its tool at (x, x); the editor selects it.</summary>
    static ModuleItem Rect(TemplateEditorWindow ed, double x = 100)
    {
        Click(ed, "BtnRectangle");
        Drag(ed, new(x, x), new(x + 100, x + 100));
        // Drawing returns nothing, so the module whose top-left lies nearest (x,x) is taken as the
        // one just drawn.
        return Modules(ed).MinBy(m => Math.Abs(m.Bounds.X - x) + Math.Abs(m.Bounds.Y - x))!;
    }
    /// <summary>
    /// Group rows are the list's Borders whose Tag is a GroupItem; a module row's Tag is its
    /// ModuleItem.
    /// </summary>
    static Border Row(TemplateEditorWindow ed, string name) =>
        ed.FindControl<StackPanel>("GroupList")!.Children.OfType<Border>().Single(b => b.Tag is GroupItem g && g.Name == name);
    static void Press(Window w, Control c)
    {
        Pump(20); // laid out
        // Point (150,8) is near the top of the row, on its text rather than its margin.
        var at = c.TranslatePoint(new(150, 8), w)!.Value;
        w.MouseDown(at, MouseButton.Left); w.MouseUp(at, MouseButton.Left);
    }
    static List<GroupItem> Groups(TemplateEditorWindow ed) => F<System.Collections.ObjectModel.ObservableCollection<GroupItem>>(ed, "_groups").ToList();
    static List<ModuleItem> Modules(TemplateEditorWindow ed) => Groups(ed).SelectMany(g => g.Modules).ToList();
    static List<ModuleItem> Selected(TemplateEditorWindow ed) => F<List<ModuleItem>>(ed, "_selectedModules");
    /// <summary>
    /// Reads a private instance field by name; a wrong name fails with a null reference at once.
    /// </summary>
    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    /// <summary>
    /// Invokes an instance method by name, public or not, with the given arguments.
    /// </summary>
    static object? Call(object o, string name, params object?[] args) =>
        o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.Invoke(o, args);
    /// <summary>Marks the current state saved (the editor's fingerprint), so closing it asks nothing.</summary>
    static void Saved(TemplateEditorWindow ed) =>
        ed.GetType().GetField("_lastSavedFingerprint", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(ed, Call(ed, "StateFingerprint"));

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>A named button, or else the one with this caption.</summary>
    static void Click(Window w, string nameOrCaption) => Click((w is TemplateEditorWindow ? w.FindControl<Button>(nameOrCaption) : null)
        ?? w.GetLogicalDescendants().OfType<Button>().First(b => nameOrCaption.Equals(b.Content)));
    /// <summary>
    /// Canvas coordinates are translated through the current zoom and pan, so the helpers keep
    /// working after the view changes.
    /// </summary>
    static Point At(TemplateEditorWindow ed, Point canvas) => ed.FindControl<Canvas>("EditorCanvas")!.TranslatePoint(canvas, ed)!.Value;
    /// <summary>
    /// One move halfway and one at the end give the editor movement between press and release; the
    /// modifiers are sent on every event.
    /// </summary>
    static void Drag(TemplateEditorWindow ed, Point from, Point to, RawInputModifiers mods = RawInputModifiers.None)
    {
        ed.MouseDown(At(ed, from), MouseButton.Left, mods);
        ed.MouseMove(At(ed, new((from.X + to.X) / 2, (from.Y + to.Y) / 2)), mods | RawInputModifiers.LeftMouseButton);
        ed.MouseMove(At(ed, to), mods | RawInputModifiers.LeftMouseButton);
        ed.MouseUp(At(ed, to), MouseButton.Left, mods);
        Pump(10);
    }
    static void Key(Window w, Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        // Both press and release are sent, so handlers of either event run.
        w.KeyPress(key, mods, PhysicalKey.None, null);
        w.KeyRelease(key, mods, PhysicalKey.None, null);
    }

    /// <summary>
    /// Polls the condition, and between polls runs the dispatcher for about 10 ms, failing after ms
    /// milliseconds.
    /// </summary>
    static void Until(Func<bool> done, int ms = 3000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            // The frame ends when the one-shot timer clears Continue, so queued work and timers
            // run in the meantime.
            var frame = new DispatcherFrame(); // a frame runs the timers too
            DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(10));
            Dispatcher.UIThread.PushFrame(frame);
        }
    }
    /// <summary>
    /// Waits a fixed time; the extra second in the timeout means Until's own check can never fail
    /// here.
    /// </summary>
    static void Pump(int ms) { var end = DateTime.UtcNow.AddMilliseconds(ms); Until(() => DateTime.UtcNow >= end, ms + 1000); }

    /// <summary>Answers the editor's file pickers with queued paths (the headless platform has none); the rest goes to the
    /// platform's provider, which other windows keep. A proxy, as IStorageProvider is not implementable by hand.</summary>
    public class Picks : DispatchProxy, IStorageProviderFactory
    {
        /// <summary>
        /// First in, first out: each picker call dequeues one task, and an empty queue answers
        /// null, as a cancelled picker does.
        /// </summary>
        public static readonly Queue<Task<string?>> Next = new();
        /// <summary>Registered per test (the locator may be scoped), as Avalonia 12 keeps it (CurrentMutable is not in its reference API).</summary>
        public static void Install()
        {
            const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            // The locator's mutable instance and its private registry are reached through
            // reflection to replace the factory.
            var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable", Any)!.GetValue(null)!;
            var registry = (Dictionary<Type, Func<object?>>)typeof(AvaloniaLocator).GetField("_registry", Any)!.GetValue(locator)!;
            var factory = new Picks();
            // Every lookup of the factory returns this same instance.
            registry[typeof(IStorageProviderFactory)] = () => factory;
        }
        /// <summary>
        /// Set for each proxy that CreateProvider makes; every call other than the two pickers is
        /// forwarded to it.
        /// </summary>
        IStorageProvider _inner = null!;

        public IStorageProvider CreateProvider(TopLevel topLevel)
        {
            // The headless platform may offer no provider, so this can be null.
            var platform = topLevel.PlatformImpl!.TryGetFeature<IStorageProvider>();
            if (topLevel is not TemplateEditorWindow) return platform!; // none: the window takes its fallback
            // DispatchProxy.Create builds an object implementing the interface whose calls all go
            // through Invoke.
            var p = Create<IStorageProvider, Picks>();
            ((Picks)(object)p)._inner = platform ?? new Window().StorageProvider;
            return p;
        }

        /// <summary>
        /// Picker calls are routed by method name; every other call is invoked on the inner
        /// provider with the same arguments.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
        {
            nameof(IStorageProvider.SaveFilePickerAsync) => Pick(),
            nameof(IStorageProvider.OpenFilePickerAsync) => Open(),
            _ => m.Invoke(_inner, args),
        };
        /// <summary>
        /// The open picker returns a one-item list, or an empty list when Pick gives null.
        /// </summary>
        async Task<IReadOnlyList<IStorageFile>> Open() => await Pick() is { } f ? [f] : [];
        async Task<IStorageFile?> Pick()
        {
            // The queued task is awaited, so a test's TaskCompletionSource keeps the picker
            // pending until it is completed.
            var path = Next.Count > 0 ? await Next.Dequeue() : null;
            if (path == null) return null;
            // An empty file is created first so the path resolves to an existing storage file.
            if (!File.Exists(path)) File.WriteAllBytes(path, []);
            return await _inner.TryGetFileFromPathAsync(new Uri(path));
        }
    }
}

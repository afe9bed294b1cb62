/*
 * Builds the whole animation settings window in code rather than markup: a title label, two
 * side-by-side sections for the In and Out transitions, and a footer with an auto-save checkbox
 * and OK, Cancel and Apply buttons. BuildLayout drives the work and hands one shared NameScope to
 * every helper. Each interactive control is named through Named, with the name built from a
 * prefix, the phase and an option so the two sections never clash. Rows are Grids whose column
 * strings put spacer columns between cells, so the helpers place children at even column indices.
 * The scope is attached to the window and completed only after every control is registered.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace SelreNia.Views;

public partial class AnimationSettingsDialog : Window
{
    /// <summary>
    /// ARGB colour values fed to ImmutableSolidColorBrush, shared by the styles and by controls
    /// that set their colours directly.
    /// </summary>
    private const uint White = 0xFFFFFFFFu;
    private const uint DialogBackground = 0xFF0F131Eu;
    private const uint ButtonBackground = 0xFF313244u;
    private const uint AccentColor = 0xFF89B4FAu;

    /// <summary>
    /// Tooltip texts for the two delay inputs and the two order buttons in each section's Delay
    /// row.
    /// </summary>
    private const string DelayTip = "Delay before the animation starts (in milliseconds).";
    private const string DelayDiffTip = "Additional delay added to each subsequent selected module (in milliseconds).";
    private const string TopDownTip = "Top-down: the topmost selected module starts first; each next one is delayed.";
    private const string BottomUpTip = "Bottom-up: the bottommost selected module starts first; each next one is delayed.";

    private void BuildLayout()
    {
        // One scope collects every named control from both sections and the footer; it is attached
        // to the window only at the end, after all registrations.
        var nameScope = new NameScope();

        Title = "Animation Settings";
        Width = 760;
        // Width stays fixed at 760 while the height follows the content, and with CanResize off
        // the user cannot change either.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new ImmutableSolidColorBrush(DialogBackground);
        CanResize = false;

        // Class-based styles: buttons tagged anim, labels tagged label and units tagged unit pick
        // these up. A value set directly on a control, such as the 16-point arrows, outranks these
        // setters.
        Styles.Add(new Style(x => x.OfType<Button>().Class("anim"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(2, 0, 2, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(White)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(ButtonBackground)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });

        // The 60-pixel width matches the first column of every row, so all labels line up down
        // both sections.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(White)),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.WidthProperty, 60d),
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("unit"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(White)),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        var root = new StackPanel
        {
            Margin = new Thickness(12),
            Spacing = 10
        };
        Content = root;

        // No Text is set here; the label is registered as LblTargetName so it can be found by
        // name, and CharacterEllipsis trims a long name to fit the fixed width.
        root.Children.Add(Named(nameScope, new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(AccentColor),
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        }, "LblTargetName"));

        // Two equal star columns with a 16-pixel gap column between them; In goes to column 0 and
        // Out to column 2, leaving column 1 empty.
        var sections = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        root.Children.Add(sections);

        var sectionIn = BuildTransitionSection(nameScope, "In", "Transition IN");
        Grid.SetColumn(sectionIn, 0);
        sections.Children.Add(sectionIn);

        var sectionOut = BuildTransitionSection(nameScope, "Out", "Transition OUT");
        Grid.SetColumn(sectionOut, 2);
        sections.Children.Add(sectionOut);

        // The top margin of 18 adds to the root's 10-pixel spacing. The star column gives the
        // checkbox the remaining width, and the Auto column sizes to the buttons.
        var footer = new Grid
        {
            Margin = new Thickness(0, 18, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        root.Children.Add(footer);

        // Starts checked each time the layout is built.
        var autoSave = Named(nameScope, new CheckBox
        {
            IsChecked = true,
            Content = "Auto-save on module change",
            Foreground = new ImmutableSolidColorBrush(White),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        }, "ChkAutoSaveOnSwitch");
        Grid.SetColumn(autoSave, 0);
        footer.Children.Add(autoSave);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(buttons, 1);
        footer.Children.Add(buttons);

        // Added left to right in this order; dialog buttons take no Grid column because they sit
        // in a horizontal StackPanel.
        buttons.Children.Add(CreateDialogButton(nameScope, "BtnOk", "OK"));
        buttons.Children.Add(CreateDialogButton(nameScope, "BtnCancel", "Cancel"));
        buttons.Children.Add(CreateDialogButton(nameScope, "BtnApply", "Apply"));

        // Attaching and completing must come last: a completed NameScope refuses further
        // registrations, so every Named call above has to run first.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds one column of rows for a phase. The phase is spliced into each name, e.g. phase In
    /// with option Fade gives BtnTypeInFade, and the duration input becomes NudDurationIn. Calling
    /// this twice with the same phase on one scope would register the same names again.
    /// </summary>
    private static StackPanel BuildTransitionSection(NameScope scope, string phase, string header)
    {
        var section = new StackPanel { Spacing = 10 };

        section.Children.Add(new TextBlock
        {
            Text = header,
            Foreground = new ImmutableSolidColorBrush(White),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        // Column strings alternate content and 4-pixel spacers: index 0 is the 60-pixel label,
        // then star columns sit at 2, 4 ... 12, which is why buttons get even columns. Six types
        // need thirteen columns.
        section.Children.Add(CreateRow("60,4,*,4,*,4,*,4,*,4,*,4,*",
            CreateLabel("Type"),
            CreateAnimButton(scope, "BtnType" + phase + "None", 2, "None"),
            CreateAnimButton(scope, "BtnType" + phase + "Fade", 4, "Fade"),
            CreateAnimButton(scope, "BtnType" + phase + "Slide", 6, "Slide"),
            CreateAnimButton(scope, "BtnType" + phase + "Zoom", 8, "Zoom"),
            CreateAnimButton(scope, "BtnType" + phase + "Rotate", 10, "Rotate"),
            CreateAnimButton(scope, "BtnType" + phase + "Wipe", 12, "Wipe")));

        section.Children.Add(CreateRow("60,4,*,4,*,4,*,4,*",
            CreateLabel("Direction"),
            CreateAnimButton(scope, "BtnDir" + phase + "Left", 2, "←", 16),
            CreateAnimButton(scope, "BtnDir" + phase + "Right", 4, "→", 16),
            CreateAnimButton(scope, "BtnDir" + phase + "Top", 6, "↑", 16),
            CreateAnimButton(scope, "BtnDir" + phase + "Bottom", 8, "↓", 16)));

        section.Children.Add(CreateRow("60,4,*,4,*,4,*,4,*",
            CreateLabel("Easing"),
            CreateAnimButton(scope, "BtnEase" + phase + "Linear", 2, "Linear"),
            CreateAnimButton(scope, "BtnEase" + phase + "In", 4, "In"),
            CreateAnimButton(scope, "BtnEase" + phase + "Out", 6, "Out"),
            CreateAnimButton(scope, "BtnEase" + phase + "InOut", 8, "In-Out")));

        section.Children.Add(CreateRow("60,4,*,4,*",
            CreateLabel("Bounds"),
            CreateAnimButton(scope, "BtnClipModule" + phase, 2, "Module Area"),
            CreateAnimButton(scope, "BtnClipFull" + phase, 4, "Full Canvas")));

        // Duration starts at 500 and cannot go below 100; it has no tooltip, so null is passed.
        section.Children.Add(CreateRow("60,4,60,4,Auto",
            CreateLabel("Duration"),
            CreateMillisecondInput(scope, "NudDuration" + phase, 2, 100, 500, null),
            CreateUnit(4, "millisecond")));

        // Thirteen columns: label at 0, delay input at 2, ms at 4, Next item at 6 and the per-item
        // delay input at 8. The two 30-pixel order buttons sit at 10 and 12 with a 5-pixel spacer
        // between them. The 60 and 30 widths match the controls' own widths.
        section.Children.Add(CreateRow("60,4,60,4,Auto,20,Auto,5,60,10,30,5,30",
            CreateLabel("Delay"),
            CreateMillisecondInput(scope, "NudDelay" + phase, 2, 0, 0, DelayTip),
            CreateUnit(4, "ms"),
            CreateUnit(6, "Next item"),
            CreateMillisecondInput(scope, "NudDelayDiff" + phase, 8, 0, 0, DelayDiffTip),
            CreateOrderButton(scope, "BtnOrderDec" + phase, 10, "↓", TopDownTip),
            CreateOrderButton(scope, "BtnOrderInc" + phase, 12, "↑", BottomUpTip)));

        return section;
    }

    /// <summary>
    /// Sets Name and registers the element under that name in the shared scope, then returns the
    /// same element so creation, naming and placement fit in one expression. The StyledElement
    /// constraint is what provides Name.
    /// </summary>
    private static T Named<T>(NameScope scope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Children carry their columns from the helpers that made them; a child that never had
    /// Grid.SetColumn called lands in column 0.
    /// </summary>
    private static Grid CreateRow(string columns, params Control[] children)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        grid.Children.AddRange(children);
        return grid;
    }

    private static TextBlock CreateLabel(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("label");
        Grid.SetColumn(label, 0);
        return label;
    }

    private static TextBlock CreateUnit(int column, string text)
    {
        var unit = new TextBlock { Text = text };
        unit.Classes.Add("unit");
        Grid.SetColumn(unit, column);
        return unit;
    }

    /// <summary>
    /// fontSize is applied only when given. As a local value it overrides the 12-point size from
    /// the anim style, which is how the arrow buttons reach 16.
    /// </summary>
    private static Button CreateAnimButton(NameScope scope, string name, int column, string content, double? fontSize = null)
    {
        var button = Named(scope, new Button { Content = content }, name);
        button.Classes.Add("anim");
        Grid.SetColumn(button, column);
        if (fontSize.HasValue)
        {
            button.FontSize = fontSize.Value;
        }
        return button;
    }

    private static Button CreateDialogButton(NameScope scope, string name, string content)
    {
        // Width 100 gives all three dialog buttons the same size; they share the anim style with
        // the option buttons.
        var button = Named(scope, new Button { Content = content, Width = 100 }, name);
        button.Classes.Add("anim");
        return button;
    }

    /// <summary>
    /// All millisecond inputs share the 10000 ceiling, a step of 10 and the format 0, which shows
    /// whole numbers without decimals. Only the name, column, minimum, start value and tooltip
    /// differ per call. The spinner buttons are hidden.
    /// </summary>
    private static NumericUpDown CreateMillisecondInput(NameScope scope, string name, int column, decimal minimum, decimal value, string? tip)
    {
        var input = Named(scope, new NumericUpDown
        {
            Minimum = minimum,
            Maximum = 10000,
            Value = value,
            Increment = 10,
            Width = 60,
            Height = 28,
            FontSize = 11,
            ShowButtonSpinner = false,
            FormatString = "0"
        }, name);
        Grid.SetColumn(input, column);
        // The tooltip is skipped for null, which is what the Duration input passes.
        if (tip != null)
        {
            ToolTip.SetTip(input, tip);
        }
        return input;
    }

    private static Button CreateOrderButton(NameScope scope, string name, int column, string content, string tip)
    {
        // Not tagged anim, so every look is set locally. Background is left unset and comes from
        // the theme, and Height 28 matches the millisecond inputs beside it.
        var button = Named(scope, new Button
        {
            Content = content,
            Width = 30,
            Height = 28,
            FontSize = 13,
            Padding = new Thickness(0),
            Foreground = new ImmutableSolidColorBrush(White),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        }, name);
        Grid.SetColumn(button, column);
        ToolTip.SetTip(button, tip);
        return button;
    }
}

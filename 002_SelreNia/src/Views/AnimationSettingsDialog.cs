/*
 * Lets the user edit two working animation objects, WorkIn and WorkOut, through buttons and
 * numeric inputs. Each discrete choice writes a string or flag into one of them and then calls
 * UpdateUI, which repaints highlights and enables or disables controls from that state. The
 * numeric inputs write straight back unless _suppressNudApply is set, which UpdateUI does while it
 * pushes model values into them. The stagger order has no field of its own: it lives only in the
 * colour of the order buttons and is read back by DirInDec and DirOutDec. SaveAndApply syncs the
 * inputs, raises OnApply and, only for a positive delay difference, OnApplyDelayDifference.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Input;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class AnimationSettingsDialog : Window
{
    /// <summary>
    /// Attaches every handler with +=, so it must run once after the controls exist; a second call
    /// would attach each handler again and fire every action twice.
    /// </summary>
    private void WireUpEvents()
    {
        // These strings are later compared with TypeLabels[i] in UpdateUI, and the button arrays
        // there must follow the same order. A spelling mismatch leaves no type button highlighted.
        BtnTypeInNone.Click   += (_, _) => { WorkIn.Type  = "None";  UpdateUI(); };
        BtnTypeInFade.Click   += (_, _) => { WorkIn.Type  = "Fade";  UpdateUI(); };
        BtnTypeInSlide.Click  += (_, _) => { WorkIn.Type  = "Slide"; UpdateUI(); };
        BtnTypeInZoom.Click   += (_, _) => { WorkIn.Type  = "Zoom";  UpdateUI(); };
        BtnTypeInRotate.Click += (_, _) => { WorkIn.Type  = "Rotate";UpdateUI(); };
        BtnTypeInWipe.Click   += (_, _) => { WorkIn.Type  = "Wipe";  UpdateUI(); };

        BtnTypeOutNone.Click   += (_, _) => { WorkOut.Type  = "None";  UpdateUI(); };
        BtnTypeOutFade.Click   += (_, _) => { WorkOut.Type  = "Fade";  UpdateUI(); };
        BtnTypeOutSlide.Click  += (_, _) => { WorkOut.Type  = "Slide"; UpdateUI(); };
        BtnTypeOutZoom.Click   += (_, _) => { WorkOut.Type  = "Zoom";  UpdateUI(); };
        BtnTypeOutRotate.Click += (_, _) => { WorkOut.Type  = "Rotate";UpdateUI(); };
        BtnTypeOutWipe.Click   += (_, _) => { WorkOut.Type  = "Wipe";  UpdateUI(); };

        // The direction is stored even when the current type ignores it. UpdateUI only disables
        // and unhighlights these buttons, so the stored value returns if the user switches back to
        // Slide, Rotate or Wipe.
        BtnDirInLeft.Click   += (_, _) => { WorkIn.Direction  = "Left";   UpdateUI(); };
        BtnDirInRight.Click  += (_, _) => { WorkIn.Direction  = "Right";  UpdateUI(); };
        BtnDirInTop.Click    += (_, _) => { WorkIn.Direction  = "Top";    UpdateUI(); };
        BtnDirInBottom.Click += (_, _) => { WorkIn.Direction  = "Bottom"; UpdateUI(); };

        BtnDirOutLeft.Click   += (_, _) => { WorkOut.Direction  = "Left";   UpdateUI(); };
        BtnDirOutRight.Click  += (_, _) => { WorkOut.Direction  = "Right";  UpdateUI(); };
        BtnDirOutTop.Click    += (_, _) => { WorkOut.Direction  = "Top";    UpdateUI(); };
        BtnDirOutBottom.Click += (_, _) => { WorkOut.Direction  = "Bottom"; UpdateUI(); };

        BtnEaseInLinear.Click  += (_, _) => { WorkIn.Easing  = "Linear";  UpdateUI(); };
        BtnEaseInIn.Click      += (_, _) => { WorkIn.Easing  = "In";      UpdateUI(); };
        BtnEaseInOut.Click     += (_, _) => { WorkIn.Easing  = "Out";     UpdateUI(); };
        BtnEaseInInOut.Click   += (_, _) => { WorkIn.Easing  = "In-Out";  UpdateUI(); };

        BtnEaseOutLinear.Click  += (_, _) => { WorkOut.Easing  = "Linear"; UpdateUI(); };
        BtnEaseOutIn.Click      += (_, _) => { WorkOut.Easing  = "In";     UpdateUI(); };
        BtnEaseOutOut.Click     += (_, _) => { WorkOut.Easing  = "Out";    UpdateUI(); };
        BtnEaseOutInOut.Click   += (_, _) => { WorkOut.Easing  = "In-Out"; UpdateUI(); };

        // The flag set here is not final: UpdateUI resets it to false in group mode or when the
        // target reports a shadow, so the choice can be undone right after the click.
        BtnClipModuleIn.Click += (_, _) => { WorkIn.ClipToModule = true;  UpdateUI(); };
        BtnClipFullIn.Click   += (_, _) => { WorkIn.ClipToModule = false; UpdateUI(); };
        BtnClipModuleOut.Click += (_, _) => { WorkOut.ClipToModule = true;  UpdateUI(); };
        BtnClipFullOut.Click   += (_, _) => { WorkOut.ClipToModule = false; UpdateUI(); };

        // Starts both sides with "decrease" selected. Because DirInDec and DirOutDec read these
        // brushes, this initial colouring is the default order.
        BtnOrderDecIn.Background  = new SolidColorBrush(SelBg);
        BtnOrderIncIn.Background  = new SolidColorBrush(NormBg);
        BtnOrderDecOut.Background = new SolidColorBrush(SelBg);
        BtnOrderIncOut.Background = new SolidColorBrush(NormBg);

        BtnOrderDecIn.Click  += (_, _) => SetInDirection(decrease: true);
        BtnOrderIncIn.Click  += (_, _) => SetInDirection(decrease: false);
        BtnOrderDecOut.Click += (_, _) => SetOutDirection(decrease: true);
        BtnOrderIncOut.Click += (_, _) => SetOutDirection(decrease: false);

        // A null Value falls back to 500 for durations and 0 for delays. The flag keeps UpdateUI's
        // own pushes of model values into these controls from being written back into the model.
        NudDurationIn.ValueChanged += (_, _) => { if (!_suppressNudApply) WorkIn.Duration = (double)(NudDurationIn.Value ?? 500); };
        NudDelayIn.ValueChanged    += (_, _) => { if (!_suppressNudApply) WorkIn.Delay    = (double)(NudDelayIn.Value    ?? 0);   };
        NudDurationOut.ValueChanged += (_, _) => { if (!_suppressNudApply) WorkOut.Duration = (double)(NudDurationOut.Value ?? 500); };
        NudDelayOut.ValueChanged    += (_, _) => { if (!_suppressNudApply) WorkOut.Delay    = (double)(NudDelayOut.Value    ?? 0);   };

        // Registered as a tunnelling handler so the window sees the wheel event on its way down,
        // before the numeric control under the pointer does.
        AddHandler(PointerWheelChangedEvent, OnDialogWheel, RoutingStrategies.Tunnel);

        // OK applies and then closes. Cancel only closes, so OnApply is not raised for the edits
        // made since the last Apply.
        BtnOk.Click     += (_, _) => { SaveAndApply(); Close(); };
        BtnCancel.Click += (_, _) => Close();
        BtnApply.Click  += (_, _) => SaveAndApply();
    }

    private void OnDialogWheel(object? sender, PointerWheelEventArgs e)
    {
        // Holding Shift makes the step 100 instead of 10, and the sign follows the wheel: Shift
        // plus wheel up gives +100, a plain wheel down gives -10.
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 100 : 10;
        var delta = e.Delta.Y > 0 ? step : -step;

        // The first matching control wins, and either focus or hover counts. If one input has
        // focus while the pointer is over another, whichever is checked first here is the one
        // changed. Durations are bounded to 100..10000, delays to 0..10000.
        if (NudDurationIn.IsFocused || NudDurationIn.IsPointerOver)
            ScrollNud(NudDurationIn, delta, 100, 10000);
        else if (NudDelayIn.IsFocused || NudDelayIn.IsPointerOver)
            ScrollNud(NudDelayIn, delta, 0, 10000);
        else if (NudDurationOut.IsFocused || NudDurationOut.IsPointerOver)
            ScrollNud(NudDurationOut, delta, 100, 10000);
        else if (NudDelayOut.IsFocused || NudDelayOut.IsPointerOver)
            ScrollNud(NudDelayOut, delta, 0, 10000);
        else return;
        // Handled, so a focused input does not add its own wheel step on top.
        e.Handled = true;
    }

    /// <summary>
    /// Steps the input by delta and keeps it within min..max; an empty input counts as min.
    /// </summary>
    private static void ScrollNud(NumericUpDown nud, int delta, int min, int max)
    {
        nud.Value = Math.Clamp((nud.Value ?? min) + delta, min, max);
    }

    /// <summary>
    /// A type button is allowed when IsTypeAllowed passes it for the target; a target with a
    /// transform allows only None, Fade and Wipe.
    /// </summary>
    private bool IsAllowed(string type) => IsTypeAllowed(type, AnimTargetHasTransform?.Invoke() ?? false);

    /// <summary>
    /// Only repaints the two buttons; no other state records the choice.
    /// </summary>
    private void SetInDirection(bool decrease)
    {
        BtnOrderDecIn.Background  = new SolidColorBrush(decrease ? SelBg : NormBg);
        BtnOrderIncIn.Background  = new SolidColorBrush(decrease ? NormBg : SelBg);
    }

    private void SetOutDirection(bool decrease)
    {
        BtnOrderDecOut.Background = new SolidColorBrush(decrease ? SelBg : NormBg);
        BtnOrderIncOut.Background = new SolidColorBrush(decrease ? NormBg : SelBg);
    }

    /// <summary>
    /// True only when the decrease button's brush is a SolidColorBrush whose colour equals SelBg,
    /// so any other brush assigned to that button reads as "increase".
    /// </summary>
    public bool DirInDec => BtnOrderDecIn.Background is SolidColorBrush s && s.Color == SelBg;
    public bool DirOutDec => BtnOrderDecOut.Background is SolidColorBrush s && s.Color == SelBg;
    /// <summary>
    /// Returns 0 when the input is empty.
    /// </summary>
    public double DelayDiffIn => (double)(NudDelayDiffIn.Value ?? 0);
    public double DelayDiffOut => (double)(NudDelayDiffOut.Value ?? 0);
    public bool AutoSaveOnModuleChange => ChkAutoSaveOnSwitch.IsChecked == true;

    /// <summary>
    /// Copies all four inputs into the model, ignoring the suppression flag, so callers get the
    /// current values even if a ValueChanged was skipped.
    /// </summary>
    public void SyncWorkFromInputs()
    {
        WorkIn.Duration = (double)(NudDurationIn.Value ?? 500);
        WorkIn.Delay = (double)(NudDelayIn.Value ?? 0);
        WorkOut.Duration = (double)(NudDurationOut.Value ?? 500);
        WorkOut.Delay = (double)(NudDelayOut.Value ?? 0);
    }

    /// <summary>
    /// Syncing first makes OnApply receive the numbers currently shown. The stagger event fires
    /// only when at least one difference is positive: with 0 for in and 50 for out it is raised as
    /// (0, 50, DirInDec, DirOutDec), while 0 for both raises nothing.
    /// </summary>
    private void SaveAndApply()
    {
        SyncWorkFromInputs();
        OnApply?.Invoke(WorkIn, WorkOut);
        var delayIn = (double)(NudDelayDiffIn.Value ?? 0);
        var delayOut = (double)(NudDelayDiffOut.Value ?? 0);
        if (delayIn > 0 || delayOut > 0)
            OnApplyDelayDifference?.Invoke(delayIn, delayOut, DirInDec, DirOutDec);
    }

    private void UpdateUI()
    {
        // With no delegate attached, the label becomes empty.
        LblTargetName.Text = GetTargetName?.Invoke() ?? "";
        var typeRestricted = AnimTargetHasTransform?.Invoke() ?? false;
        var inb = WorkIn;
        var outb = WorkOut;

        // Type selections - highlight and dim based on type restrictions
        var typeInBtns = new[] { BtnTypeInNone, BtnTypeInFade, BtnTypeInSlide, BtnTypeInZoom, BtnTypeInRotate, BtnTypeInWipe };
        // The six-button array is indexed in step with TypeLabels. It must have at least as many
        // entries as TypeLabels, or the loop throws.
        for (int i = 0; i < TypeLabels.Length; i++)
        {
            typeInBtns[i].Background = new SolidColorBrush(inb.Type == TypeLabels[i] ? SelBg : NormBg);
            var enabled = IsAllowed(TypeLabels[i]);
            typeInBtns[i].IsEnabled = enabled;
            typeInBtns[i].Opacity = enabled ? 1.0 : 0.4;
        }

        var typeOutBtns = new[] { BtnTypeOutNone, BtnTypeOutFade, BtnTypeOutSlide, BtnTypeOutZoom, BtnTypeOutRotate, BtnTypeOutWipe };
        for (int i = 0; i < TypeLabels.Length; i++)
        {
            typeOutBtns[i].Background = new SolidColorBrush(outb.Type == TypeLabels[i] ? SelBg : NormBg);
            var enabled = IsAllowed(TypeLabels[i]);
            typeOutBtns[i].IsEnabled = enabled;
            typeOutBtns[i].Opacity = enabled ? 1.0 : 0.4;
        }

        // Direction highlight - enabled for Slide, Rotate and Wipe
        bool inDirEnabled = inb.Type == "Slide" || inb.Type == "Rotate" || inb.Type == "Wipe";
        bool outDirEnabled = outb.Type == "Slide" || outb.Type == "Rotate" || outb.Type == "Wipe";

        var dirInBtns = new[] { BtnDirInLeft, BtnDirInRight, BtnDirInTop, BtnDirInBottom };
        var dirOutBtns = new[] { BtnDirOutLeft, BtnDirOutRight, BtnDirOutTop, BtnDirOutBottom };
        for (int i = 0; i < DirLabels.Length; i++)
        {
            // A direction shows as selected only while directions apply. For a Fade with Direction
            // "Left", no direction button is highlighted.
            dirInBtns[i].Background = new SolidColorBrush(inDirEnabled && inb.Direction == DirLabels[i] ? SelBg : NormBg);
            dirInBtns[i].IsEnabled = inDirEnabled;
            dirInBtns[i].Opacity = inDirEnabled ? 1.0 : 0.5;
            dirOutBtns[i].Background = new SolidColorBrush(outDirEnabled && outb.Direction == DirLabels[i] ? SelBg : NormBg);
            dirOutBtns[i].IsEnabled = outDirEnabled;
            dirOutBtns[i].Opacity = outDirEnabled ? 1.0 : 0.5;
        }

        // Easing - disabled by wipe
        bool inEaseEnabled = inb.Type != "Wipe";
        bool outEaseEnabled = outb.Type != "Wipe";

        var easeInBtns = new[] { BtnEaseInLinear, BtnEaseInIn, BtnEaseInOut, BtnEaseInInOut };
        var easeOutBtns = new[] { BtnEaseOutLinear, BtnEaseOutIn, BtnEaseOutOut, BtnEaseOutInOut };
        for (int i = 0; i < EaseLabels.Length; i++)
        {
            // A Wipe shows no easing as selected, but the stored Easing is left as it is.
            easeInBtns[i].Background = new SolidColorBrush(inEaseEnabled && inb.Easing == EaseLabels[i] ? SelBg : NormBg);
            easeInBtns[i].IsEnabled = inEaseEnabled;
            easeInBtns[i].Opacity = inEaseEnabled ? 1.0 : 0.5;
            easeOutBtns[i].Background = new SolidColorBrush(outEaseEnabled && outb.Easing == EaseLabels[i] ? SelBg : NormBg);
            easeOutBtns[i].IsEnabled = outEaseEnabled;
            easeOutBtns[i].Opacity = outEaseEnabled ? 1.0 : 0.5;
        }

        // Clip-to-module only for Slide type individual module
        bool inClipEnabled = !IsGroupMode && inb.Type == "Slide";
        bool outClipEnabled = !IsGroupMode && outb.Type == "Slide";

        // This branch changes the model as well as the display: both ClipToModule flags are forced
        // to false, so a later save sends full-screen clipping for every block in the group.
        if (IsGroupMode)
        {
            // Group/multi-select: lock to full screen, clear any per-module clip
            BtnClipModuleIn.IsEnabled = false;
            BtnClipModuleIn.Opacity = 0.5;
            BtnClipModuleIn.Background = new SolidColorBrush(NormBg);
            BtnClipFullIn.IsEnabled = false;
            BtnClipFullIn.Opacity = 0.5;
            BtnClipFullIn.Background = new SolidColorBrush(SelBg);
            inb.ClipToModule = false;
            BtnClipModuleOut.IsEnabled = false;
            BtnClipModuleOut.Opacity = 0.5;
            BtnClipModuleOut.Background = new SolidColorBrush(NormBg);
            BtnClipFullOut.IsEnabled = false;
            BtnClipFullOut.Opacity = 0.5;
            BtnClipFullOut.Background = new SolidColorBrush(SelBg);
            outb.ClipToModule = false;
        }
        else
        {
            // Single module: respect per-module shadow state
            var hasShadow = AnimTargetHasShadow?.Invoke() == true;
            // A target that reports a shadow also clears both clip flags, so a refresh can undo a
            // module-clip choice.
            if (hasShadow)
            {
                if (inb.ClipToModule) inb.ClipToModule = false;
                if (outb.ClipToModule) outb.ClipToModule = false;
            }
            // Only the Module button is blocked by the shadow; Full stays usable. Example: a
            // single Slide with a shadow gives a disabled Module button and an enabled,
            // highlighted Full button.
            bool inClipEnabled2 = inClipEnabled && !hasShadow;
            bool outClipEnabled2 = outClipEnabled && !hasShadow;

            BtnClipModuleIn.IsEnabled = inClipEnabled2; BtnClipModuleIn.Opacity = inClipEnabled2 ? 1.0 : 0.5;
            BtnClipFullIn.IsEnabled = inClipEnabled; BtnClipFullIn.Opacity = inClipEnabled ? 1.0 : 0.5;
            BtnClipModuleIn.Background = new SolidColorBrush(inClipEnabled2 && inb.ClipToModule ? SelBg : NormBg);
            BtnClipFullIn.Background = new SolidColorBrush(inClipEnabled && !inb.ClipToModule ? SelBg : NormBg);
            BtnClipModuleOut.IsEnabled = outClipEnabled2; BtnClipModuleOut.Opacity = outClipEnabled2 ? 1.0 : 0.5;
            BtnClipFullOut.IsEnabled = outClipEnabled; BtnClipFullOut.Opacity = outClipEnabled ? 1.0 : 0.5;
            BtnClipModuleOut.Background = new SolidColorBrush(outClipEnabled2 && outb.ClipToModule ? SelBg : NormBg);
            BtnClipFullOut.Background = new SolidColorBrush(outClipEnabled && !outb.ClipToModule ? SelBg : NormBg);
        }

        // Duration and delay - suppress ValueChanged firing back to the work animations
        _suppressNudApply = true;
        // The flag is set before these four assignments and cleared after them, so the handlers
        // they trigger skip writing back into the model.
        NudDurationIn.Value  = (decimal)inb.Duration;
        NudDelayIn.Value     = (decimal)inb.Delay;
        NudDurationOut.Value = (decimal)outb.Duration;
        NudDelayOut.Value    = (decimal)outb.Delay;
        _suppressNudApply = false;

        // Delay difference - only enabled with multi-selection + license
        bool hasMulti = IsMultiSelect?.Invoke() == true;
        // The delay-difference inputs need both a multi-selection and an activated licence. The
        // order buttons need only the multi-selection, so with several blocks selected and no
        // licence the order buttons stay enabled while the inputs are disabled.
        var licensed = hasMulti && NorneTra.IsActivated;

        NudDelayDiffIn.IsEnabled = licensed;
        NudDelayDiffIn.Opacity = licensed ? 1.0 : 0.5;
        BtnOrderIncIn.IsEnabled = hasMulti;
        BtnOrderIncIn.Opacity = hasMulti ? 1.0 : 0.5;
        BtnOrderDecIn.IsEnabled = hasMulti;
        BtnOrderDecIn.Opacity = hasMulti ? 1.0 : 0.5;

        NudDelayDiffOut.IsEnabled = licensed;
        NudDelayDiffOut.Opacity = licensed ? 1.0 : 0.5;
        BtnOrderIncOut.IsEnabled = hasMulti;
        BtnOrderIncOut.Opacity = hasMulti ? 1.0 : 0.5;
        BtnOrderDecOut.IsEnabled = hasMulti;
        BtnOrderDecOut.Opacity = hasMulti ? 1.0 : 0.5;
    }

    /// <summary>
    /// Builds a new instance from the six listed properties, so later changes to the result do not
    /// alter src. Any property not listed keeps its default.
    /// </summary>
    private static ModuleAnimation CloneAnimation(ModuleAnimation src) => new()
    {
        Type = src.Type,
        Direction = src.Direction,
        Duration = src.Duration,
        Delay = src.Delay,
        Easing = src.Easing,
        ClipToModule = src.ClipToModule
    };
}

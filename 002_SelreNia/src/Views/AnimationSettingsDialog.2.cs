/*
 * Keeps the animation settings dialog's controls in step with two working objects, WorkIn and
 * WorkOut, one for the entry animation and one for the exit animation. Each button handler writes
 * one property on one of them and then calls UpdateUI. UpdateUI rebuilds highlight, enabled state
 * and opacity for every button group from those objects and from the host callbacks, and in some
 * cases it also writes ClipToModule back. Numeric boxes feed values the other way through
 * ValueChanged handlers, which _suppressNudApply mutes while UpdateUI fills the boxes. OK and
 * Apply call SaveAndApply; OK and Cancel close the window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SelreNia.Models;

namespace SelreNia.Views;

public partial class AnimationSettingsDialog : Window
{
    /// <summary>
    /// SelBg paints the chosen option in a group, and NormBg paints every other option, including
    /// options that are disabled.
    /// </summary>
    private static readonly Color SelBg  = Color.Parse("#FF585B70");
    private static readonly Color NormBg = Color.Parse("#FF313244");

    /// <summary>
    /// These strings are compared for exact equality with the model's Type, Direction and Easing
    /// values, so each one must match the text the handlers below assign, such as "In-Out". Their
    /// order must also match the order of the button arrays built in UpdateUI.
    /// </summary>
    private static readonly string[] TypeLabels = { "None", "Fade", "Slide", "Zoom", "Rotate", "Wipe" };
    private static readonly string[] DirLabels  = { "Left", "Right", "Top", "Bottom" };
    private static readonly string[] EaseLabels = { "Linear", "In", "Out", "In-Out" };

    /// <summary>
    /// Recomputes the whole panel from WorkIn, WorkOut and the host callbacks, so handlers only
    /// change the model and then call this method. A null callback counts as empty text or false.
    /// </summary>
    private void UpdateUI()
    {
        LblTargetName.Text = GetTargetName?.Invoke() ?? "";

        // Type=None/Fade/Wipeのみ有効
        var typeRestricted = AnimTargetHasTransform?.Invoke() ?? false;

        // Type In buttons
        var inBtns = new[] { BtnTypeInNone, BtnTypeInFade, BtnTypeInSlide, BtnTypeInZoom, BtnTypeInRotate, BtnTypeInWipe };
        // Index i pairs a button with a label, so inBtns must list its buttons in TypeLabels
        // order. If a restricted target already has a Type such as Slide, that button is still
        // highlighted even though it is disabled, because this loop only greys it out and does not
        // change WorkIn.Type.
        for (int i = 0; i < TypeLabels.Length; i++)
        {
            inBtns[i].Background = new SolidColorBrush(WorkIn.Type == TypeLabels[i] ? SelBg : NormBg);
            var enabled = !typeRestricted || TypeLabels[i] == "None" || TypeLabels[i] == "Fade" || TypeLabels[i] == "Wipe";
            inBtns[i].IsEnabled = enabled;
            inBtns[i].Opacity = enabled ? 1.0 : 0.4;
        }

        // Type Out buttons
        var outBtns = new[] { BtnTypeOutNone, BtnTypeOutFade, BtnTypeOutSlide, BtnTypeOutZoom, BtnTypeOutRotate, BtnTypeOutWipe };
        // Applies the same rule to the exit row, so when typeRestricted is true both rows allow
        // only None, Fade and Wipe.
        for (int i = 0; i < TypeLabels.Length; i++)
        {
            outBtns[i].Background = new SolidColorBrush(WorkOut.Type == TypeLabels[i] ? SelBg : NormBg);
            var enabled = !typeRestricted || TypeLabels[i] == "None" || TypeLabels[i] == "Fade" || TypeLabels[i] == "Wipe";
            outBtns[i].IsEnabled = enabled;
            outBtns[i].Opacity = enabled ? 1.0 : 0.4;
        }

        // Only Slide, Rotate and Wipe use a direction. For any other type the stored Direction is
        // kept, but no direction button is highlighted, so a leftover value is not shown as
        // active.
        bool inDirNeeded  = WorkIn.Type  == "Slide" || WorkIn.Type  == "Rotate" || WorkIn.Type  == "Wipe";
        bool outDirNeeded = WorkOut.Type == "Slide" || WorkOut.Type == "Rotate" || WorkOut.Type == "Wipe";

        // Direction buttons
        var inDirBtns  = new[] { BtnDirInLeft,  BtnDirInRight,  BtnDirInTop,  BtnDirInBottom };
        var outDirBtns = new[] { BtnDirOutLeft, BtnDirOutRight, BtnDirOutTop, BtnDirOutBottom };
        for (int i = 0; i < DirLabels.Length; i++)
        {
            // Both rows share one loop because DirLabels drives both arrays, so each array must
            // list its buttons in Left, Right, Top, Bottom order.
            inDirBtns[i].Background  = new SolidColorBrush((inDirNeeded  && WorkIn.Direction  == DirLabels[i]) ? SelBg : NormBg);
            inDirBtns[i].IsEnabled   = inDirNeeded;
            inDirBtns[i].Opacity     = inDirNeeded  ? 1.0 : 0.5;
            outDirBtns[i].Background = new SolidColorBrush((outDirNeeded && WorkOut.Direction == DirLabels[i]) ? SelBg : NormBg);
            outDirBtns[i].IsEnabled  = outDirNeeded;
            outDirBtns[i].Opacity    = outDirNeeded ? 1.0 : 0.5;
        }

        // Easing is switched off only for Wipe. As with direction, the stored Easing value
        // survives and reappears when the type changes away from Wipe.
        bool inEaseNeeded  = WorkIn.Type  != "Wipe";
        bool outEaseNeeded = WorkOut.Type != "Wipe";
        var inEaseBtns  = new[] { BtnEaseInLinear,  BtnEaseInIn,  BtnEaseInOut,  BtnEaseInInOut };
        var outEaseBtns = new[] { BtnEaseOutLinear, BtnEaseOutIn, BtnEaseOutOut, BtnEaseOutInOut };
        for (int i = 0; i < EaseLabels.Length; i++)
        {
            // A button is highlighted only when its group is active and its label equals the
            // model's Easing. If the model holds a string that matches no label, no button is
            // highlighted.
            inEaseBtns[i].Background  = new SolidColorBrush((inEaseNeeded  && WorkIn.Easing  == EaseLabels[i]) ? SelBg : NormBg);
            inEaseBtns[i].IsEnabled   = inEaseNeeded;
            inEaseBtns[i].Opacity     = inEaseNeeded  ? 1.0 : 0.5;
            outEaseBtns[i].Background = new SolidColorBrush((outEaseNeeded && WorkOut.Easing == EaseLabels[i]) ? SelBg : NormBg);
            outEaseBtns[i].IsEnabled  = outEaseNeeded;
            outEaseBtns[i].Opacity    = outEaseNeeded ? 1.0 : 0.5;
        }

        // The clip choice applies only to Slide and is never offered in group mode.
        bool inClipValid = !IsGroupMode && WorkIn.Type == "Slide";
        bool outClipValid = !IsGroupMode && WorkOut.Type == "Slide";

        // In group mode, UpdateUI forces ClipToModule to false on both objects each time it runs.
        // It also shows Full as selected, even though both Full buttons are disabled.
        if (IsGroupMode)
        {
            // グループ一括モードではクリップ指定を無効化
            BtnClipModuleIn.IsEnabled = false; BtnClipModuleIn.Opacity = 0.5;
            BtnClipModuleIn.Background = new SolidColorBrush(NormBg);
            BtnClipFullIn.IsEnabled = false; BtnClipFullIn.Opacity = 0.5;
            BtnClipFullIn.Background = new SolidColorBrush(SelBg);
            WorkIn.ClipToModule = false;
            BtnClipModuleOut.IsEnabled = false; BtnClipModuleOut.Opacity = 0.5;
            BtnClipModuleOut.Background = new SolidColorBrush(NormBg);
            BtnClipFullOut.IsEnabled = false; BtnClipFullOut.Opacity = 0.5;
            BtnClipFullOut.Background = new SolidColorBrush(SelBg);
            WorkOut.ClipToModule = false;
        }
        else
        {
            // Shadow付きモジュールではクリップ指定を無効化
            var hasShadow = AnimTargetHasShadow?.Invoke() ?? false;
            // Clearing the flag here means a shadowed target can never keep module clipping, even
            // if it was set before the dialog opened.
            if (hasShadow)
            {
                if (WorkIn.ClipToModule) { WorkIn.ClipToModule = false; }
                if (WorkOut.ClipToModule) { WorkOut.ClipToModule = false; }
            }

            // For a shadowed target, the Module button is disabled while Full stays usable for
            // Slide. For example, with Type Slide, no shadow and ClipToModule true, Module is
            // enabled and highlighted. With Type Zoom, both buttons are disabled and neither is
            // highlighted, while ClipToModule keeps its value.
            bool inClipModuleValid = inClipValid && !hasShadow;
            bool outClipModuleValid = outClipValid && !hasShadow;
            BtnClipModuleIn.IsEnabled = inClipModuleValid; BtnClipModuleIn.Opacity = inClipModuleValid ? 1.0 : 0.5;
            BtnClipFullIn.IsEnabled = inClipValid; BtnClipFullIn.Opacity = inClipValid ? 1.0 : 0.5;
            BtnClipModuleIn.Background = new SolidColorBrush((inClipModuleValid && WorkIn.ClipToModule) ? SelBg : NormBg);
            BtnClipFullIn.Background   = new SolidColorBrush((inClipValid && !WorkIn.ClipToModule)       ? SelBg : NormBg);
            BtnClipModuleOut.IsEnabled = outClipModuleValid; BtnClipModuleOut.Opacity = outClipModuleValid ? 1.0 : 0.5;
            BtnClipFullOut.IsEnabled = outClipValid; BtnClipFullOut.Opacity = outClipValid ? 1.0 : 0.5;
            BtnClipModuleOut.Background = new SolidColorBrush((outClipModuleValid && WorkOut.ClipToModule) ? SelBg : NormBg);
            BtnClipFullOut.Background   = new SolidColorBrush((outClipValid && !WorkOut.ClipToModule)       ? SelBg : NormBg);
        }

        // NUDs — guard against triggering OnChanged during programmatic updates
        _suppressNudApply = true;
        // Setting Value raises ValueChanged, so without the flag each assignment would run the
        // matching handler and write the value back into WorkIn or WorkOut. The double-to-decimal
        // cast can throw if a stored value is outside decimal range.
        NudDurationIn.Value  = (decimal)WorkIn.Duration;
        NudDelayIn.Value     = (decimal)WorkIn.Delay;
        NudDurationOut.Value = (decimal)WorkOut.Duration;
        NudDelayOut.Value    = (decimal)WorkOut.Delay;
        _suppressNudApply = false;

        bool isMulti = IsMultiSelect?.Invoke() ?? false;
        // The delay-difference boxes need a multi-selection and NorneTra.IsActivated. The order
        // buttons need only a multi-selection.
        bool canDiff = isMulti && NorneTra.IsActivated;
        NudDelayDiffIn.IsEnabled  = canDiff; NudDelayDiffIn.Opacity  = canDiff ? 1.0 : 0.5;
        BtnOrderIncIn.IsEnabled   = isMulti; BtnOrderIncIn.Opacity   = isMulti ? 1.0 : 0.5;
        BtnOrderDecIn.IsEnabled   = isMulti; BtnOrderDecIn.Opacity   = isMulti ? 1.0 : 0.5;
        NudDelayDiffOut.IsEnabled = canDiff; NudDelayDiffOut.Opacity = canDiff ? 1.0 : 0.5;
        BtnOrderIncOut.IsEnabled  = isMulti; BtnOrderIncOut.Opacity  = isMulti ? 1.0 : 0.5;
        BtnOrderDecOut.IsEnabled  = isMulti; BtnOrderDecOut.Opacity  = isMulti ? 1.0 : 0.5;
    }

    /// <summary>
    /// Copies six properties by hand, so any property added to ModuleAnimation must also be added
    /// here or it will be lost from the copy.
    /// </summary>
    private static ModuleAnimation CloneAnimation(ModuleAnimation a)
    {
        return new ModuleAnimation
        {
            Type = a.Type, Direction = a.Direction,
            Duration = a.Duration, Delay = a.Delay, Easing = a.Easing,
            ClipToModule = a.ClipToModule,
        };
    }

    #region Type buttons

    /// <summary>
    /// Each type handler stores a fixed label and then calls UpdateUI, which re-evaluates which
    /// direction, easing and clip buttons apply to the new type.
    /// </summary>
    private void BtnTypeIn_None(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkIn.Type = "None";  UpdateUI(); }
    private void BtnTypeIn_Fade(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkIn.Type = "Fade";  UpdateUI(); }
    private void BtnTypeIn_Slide(object s, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Type = "Slide"; UpdateUI(); }
    private void BtnTypeIn_Zoom(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkIn.Type = "Zoom";  UpdateUI(); }
    private void BtnTypeIn_Rotate(object s, Avalonia.Interactivity.RoutedEventArgs e){ WorkIn.Type = "Rotate";UpdateUI(); }
    private void BtnTypeIn_Wipe(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkIn.Type = "Wipe";  UpdateUI(); }

    private void BtnTypeOut_None(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkOut.Type = "None";  UpdateUI(); }
    private void BtnTypeOut_Fade(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkOut.Type = "Fade";  UpdateUI(); }
    private void BtnTypeOut_Slide(object s, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Type = "Slide"; UpdateUI(); }
    private void BtnTypeOut_Zoom(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkOut.Type = "Zoom";  UpdateUI(); }
    private void BtnTypeOut_Rotate(object s, Avalonia.Interactivity.RoutedEventArgs e){ WorkOut.Type = "Rotate";UpdateUI(); }
    private void BtnTypeOut_Wipe(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkOut.Type = "Wipe";  UpdateUI(); }

    /// <summary>
    /// Direction handlers do not check the type. A direction click while the buttons are disabled
    /// cannot happen, because UpdateUI turns them off.
    /// </summary>
    private void BtnDirIn_Left(object s, Avalonia.Interactivity.RoutedEventArgs e)   { WorkIn.Direction = "Left";   UpdateUI(); }
    private void BtnDirIn_Right(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkIn.Direction = "Right";  UpdateUI(); }
    private void BtnDirIn_Top(object s, Avalonia.Interactivity.RoutedEventArgs e)    { WorkIn.Direction = "Top";    UpdateUI(); }
    private void BtnDirIn_Bottom(object s, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Direction = "Bottom"; UpdateUI(); }

    private void BtnDirOut_Left(object s, Avalonia.Interactivity.RoutedEventArgs e)   { WorkOut.Direction = "Left";   UpdateUI(); }
    private void BtnDirOut_Right(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkOut.Direction = "Right";  UpdateUI(); }
    private void BtnDirOut_Top(object s, Avalonia.Interactivity.RoutedEventArgs e)    { WorkOut.Direction = "Top";    UpdateUI(); }
    private void BtnDirOut_Bottom(object s, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Direction = "Bottom"; UpdateUI(); }

    /// <summary>
    /// The easing strings must stay identical to EaseLabels, or UpdateUI will highlight nothing
    /// after a click.
    /// </summary>
    private void BtnEaseIn_Linear(object s, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Easing = "Linear"; UpdateUI(); }
    private void BtnEaseIn_In(object s, Avalonia.Interactivity.RoutedEventArgs e)     { WorkIn.Easing = "In";     UpdateUI(); }
    private void BtnEaseIn_Out(object s, Avalonia.Interactivity.RoutedEventArgs e)    { WorkIn.Easing = "Out";    UpdateUI(); }
    private void BtnEaseIn_InOut(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkIn.Easing = "In-Out"; UpdateUI(); }

    private void BtnEaseOut_Linear(object s, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Easing = "Linear"; UpdateUI(); }
    private void BtnEaseOut_In(object s, Avalonia.Interactivity.RoutedEventArgs e)     { WorkOut.Easing = "In";     UpdateUI(); }
    private void BtnEaseOut_Out(object s, Avalonia.Interactivity.RoutedEventArgs e)    { WorkOut.Easing = "Out";    UpdateUI(); }
    private void BtnEaseOut_InOut(object s, Avalonia.Interactivity.RoutedEventArgs e)  { WorkOut.Easing = "In-Out"; UpdateUI(); }

    /// <summary>
    /// UpdateUI may immediately undo this in group mode or for a shadowed target, because it clears
    /// ClipToModule in those cases.
    /// </summary>
    private void BtnClipModuleIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        WorkIn.ClipToModule = true;
        UpdateUI();
    }

    private void BtnClipFullIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        WorkIn.ClipToModule = false;
        UpdateUI();
    }

    private void BtnClipModuleOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        WorkOut.ClipToModule = true;
        UpdateUI();
    }

    private void BtnClipFullOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        WorkOut.ClipToModule = false;
        UpdateUI();
    }


    #endregion

    #region Order change buttons

    /// <summary>
    /// These buttons are only enabled for a multi-selection. Inc passes true and Dec passes false
    /// to SetInDirection or SetOutDirection.
    /// </summary>
    private void BtnOrderIncIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)  { SetInDirection(true); }
    private void BtnOrderDecIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)  { SetInDirection(false); }
    private void BtnOrderIncOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { SetOutDirection(true); }
    private void BtnOrderDecOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { SetOutDirection(false); }

    #endregion

    #region NumericUpDown wheel handlers

    /// <summary>
    /// The wheel step is 10, Ctrl makes it 100 and Shift makes it 500. Shift is checked last, so it
    /// wins when both keys are held. A Y delta of zero counts as downward. For example, a value of
    /// 950 with Shift and an upward wheel gives 1450, which clamps to a max of 1000. Math.Clamp
    /// requires min to be no greater than max.
    /// </summary>
    private static void ApplyNumericWheel(NumericUpDown nud, decimal min, decimal max, ref PointerWheelEventArgs e)
    {
        decimal step = e.Delta.Y > 0 ? 10m : -10m;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) step = e.Delta.Y > 0 ? 100m : -100m;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))   step = e.Delta.Y > 0 ? 500m : -500m;
        // A null Value is treated as 0 before stepping. Setting Value raises ValueChanged, which
        // then reaches the handlers below.
        nud.Value = Math.Clamp((nud.Value ?? 0m) + step, min, max);
        // Marking the event handled stops the routed wheel event from travelling further, so the
        // box's own wheel handling does not step again.
        e.Handled = true;
    }

    // NUD ValueChanged → update WorkIn/WorkOut
    private void OnNudDurationInChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // Ignores the echo from UpdateUI's programmatic writes. These handlers do not call
        // UpdateUI because no button state depends on duration or delay.
        if (_suppressNudApply) return;
        // An empty box falls back to 500 for duration, while the delay handlers fall back to 0.
        WorkIn.Duration = (double)(NudDurationIn.Value ?? 500);
    }

    private void OnNudDelayInChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_suppressNudApply) return;
        WorkIn.Delay = (double)(NudDelayIn.Value ?? 0);
    }

    private void OnNudDurationOutChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_suppressNudApply) return;
        WorkOut.Duration = (double)(NudDurationOut.Value ?? 500);
    }

    private void OnNudDelayOutChanged(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        if (_suppressNudApply) return;
        WorkOut.Delay = (double)(NudDelayOut.Value ?? 0);
    }

    #endregion

    /// <summary>
    /// Saves and applies first, so the changes are committed before the window closes.
    /// </summary>
    private void BtnOk_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SaveAndApply();
        Close();
    }

    /// <summary>
    /// Closes without calling SaveAndApply, so edits held in WorkIn and WorkOut are not passed on
    /// by this path.
    /// </summary>
    private void BtnCancel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Same as OK but leaves the dialog open, so the user can keep editing after applying.
    /// </summary>
    private void BtnApply_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SaveAndApply();
    }
}

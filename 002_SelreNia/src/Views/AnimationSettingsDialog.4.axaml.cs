/*
 * A dialog for editing a pair of in and out module animations, both held in WorkIn and WorkOut.
 * Type, direction, easing and clip buttons write their field right away and refresh the view
 * through UpdateUI, while the numeric boxes write duration and delay unless _suppressNudApply is
 * set. Apply and OK first read all four boxes again, then send both animations to OnApply and, if
 * either delay difference is above zero, call OnApplyDelayDifference with the order chosen by the
 * order buttons. That order is kept only in the buttons' background colours.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using SelreNia.Models;

namespace SelreNia.Views;

public partial class AnimationSettingsDialog : Window
{
    /// <summary>
    /// When true, the four ValueChanged handlers leave WorkIn and WorkOut alone. It is passed by
    /// ref to HandleNumericWheel, and SyncWorkFromInputs reads the boxes whatever its value.
    /// </summary>
    private bool _suppressNudApply;

    public bool IsGroupMode { get; private set; }
    public ModuleAnimation WorkIn { get; private set; } = new();
    public ModuleAnimation WorkOut { get; private set; } = new();
    /// <summary>
    /// Optional hooks that stay null until the host assigns them.
    /// </summary>
    public Func<string>? GetTargetName { get; set; }
    public Func<bool>? AnimTargetHasTransform { get; set; }
    public Func<bool>? AnimTargetHasShadow { get; set; }
    public Func<bool>? IsMultiSelect { get; set; }
    public Action<ModuleAnimation, ModuleAnimation>? OnApply { get; set; }
    /// <summary>
    /// Takes the in difference, the out difference, and whether each order is decreasing.
    /// </summary>
    public Action<double, double, bool, bool>? OnApplyDelayDifference { get; set; }

    public AnimationSettingsDialog()
    {
        InitializeComponent();
        // The box is set before its handler is attached, so this first value does not trigger a
        // save.
        ChkAutoSaveOnSwitch.IsChecked = AppSettings.Load().AnimAutoSaveOnModuleChange;
        ChkAutoSaveOnSwitch.IsCheckedChanged += (_, _) =>
        {
            // The settings are loaded again on each toggle, and only this flag is changed before
            // saving.
            var s = AppSettings.Load();
            s.AnimAutoSaveOnModuleChange = ChkAutoSaveOnSwitch.IsChecked == true;
            s.Save();
        };
        WireUpEvents();
    }

    /// <summary>
    /// Replaces WorkIn and WorkOut with what CloneAnimation returns. Every button handler edits
    /// these objects, and OnApply receives them.
    /// </summary>
    public void LoadValues(ModuleAnimation animIn, ModuleAnimation animOut, bool groupMode)
    {
        IsGroupMode = groupMode;
        WorkIn = CloneAnimation(animIn);
        WorkOut = CloneAnimation(animOut);
        UpdateUI();
    }

    public void Refresh()
    {
        UpdateUI();
    }

    private void WireUpEvents()
    {
        // Each handler sets a single field and then calls UpdateUI so the view shows the new
        // choice.
        BtnTypeInNone.Click += (_, _) => { WorkIn.Type = "None"; UpdateUI(); };
        BtnTypeInFade.Click += (_, _) => { WorkIn.Type = "Fade"; UpdateUI(); };
        BtnTypeInSlide.Click += (_, _) => { WorkIn.Type = "Slide"; UpdateUI(); };
        BtnTypeInZoom.Click += (_, _) => { WorkIn.Type = "Zoom"; UpdateUI(); };
        BtnTypeInRotate.Click += (_, _) => { WorkIn.Type = "Rotate"; UpdateUI(); };
        BtnTypeInWipe.Click += (_, _) => { WorkIn.Type = "Wipe"; UpdateUI(); };
        BtnTypeOutNone.Click += (_, _) => { WorkOut.Type = "None"; UpdateUI(); };
        BtnTypeOutFade.Click += (_, _) => { WorkOut.Type = "Fade"; UpdateUI(); };
        BtnTypeOutSlide.Click += (_, _) => { WorkOut.Type = "Slide"; UpdateUI(); };
        BtnTypeOutZoom.Click += (_, _) => { WorkOut.Type = "Zoom"; UpdateUI(); };
        BtnTypeOutRotate.Click += (_, _) => { WorkOut.Type = "Rotate"; UpdateUI(); };
        BtnTypeOutWipe.Click += (_, _) => { WorkOut.Type = "Wipe"; UpdateUI(); };
        BtnDirInLeft.Click += (_, _) => { WorkIn.Direction = "Left"; UpdateUI(); };
        BtnDirInRight.Click += (_, _) => { WorkIn.Direction = "Right"; UpdateUI(); };
        BtnDirInTop.Click += (_, _) => { WorkIn.Direction = "Top"; UpdateUI(); };
        BtnDirInBottom.Click += (_, _) => { WorkIn.Direction = "Bottom"; UpdateUI(); };
        BtnDirOutLeft.Click += (_, _) => { WorkOut.Direction = "Left"; UpdateUI(); };
        BtnDirOutRight.Click += (_, _) => { WorkOut.Direction = "Right"; UpdateUI(); };
        BtnDirOutTop.Click += (_, _) => { WorkOut.Direction = "Top"; UpdateUI(); };
        BtnDirOutBottom.Click += (_, _) => { WorkOut.Direction = "Bottom"; UpdateUI(); };
        BtnEaseInLinear.Click += (_, _) => { WorkIn.Easing = "Linear"; UpdateUI(); };
        BtnEaseInIn.Click += (_, _) => { WorkIn.Easing = "In"; UpdateUI(); };
        BtnEaseInOut.Click += (_, _) => { WorkIn.Easing = "Out"; UpdateUI(); };
        BtnEaseInInOut.Click += (_, _) => { WorkIn.Easing = "In-Out"; UpdateUI(); };
        BtnEaseOutLinear.Click += (_, _) => { WorkOut.Easing = "Linear"; UpdateUI(); };
        BtnEaseOutIn.Click += (_, _) => { WorkOut.Easing = "In"; UpdateUI(); };
        BtnEaseOutOut.Click += (_, _) => { WorkOut.Easing = "Out"; UpdateUI(); };
        BtnEaseOutInOut.Click += (_, _) => { WorkOut.Easing = "In-Out"; UpdateUI(); };
        BtnClipModuleIn.Click += (_, _) => { WorkIn.ClipToModule = true; UpdateUI(); };
        BtnClipFullIn.Click += (_, _) => { WorkIn.ClipToModule = false; UpdateUI(); };
        BtnClipModuleOut.Click += (_, _) => { WorkOut.ClipToModule = true; UpdateUI(); };
        BtnClipFullOut.Click += (_, _) => { WorkOut.ClipToModule = false; UpdateUI(); };
        // The decreasing order starts selected for both sides, so DirInDec and DirOutDec are true
        // until the user changes them.
        BtnOrderDecIn.Background = new SolidColorBrush(SelBg);
        BtnOrderIncIn.Background = new SolidColorBrush(NormBg);
        BtnOrderDecOut.Background = new SolidColorBrush(SelBg);
        BtnOrderIncOut.Background = new SolidColorBrush(NormBg);
        BtnOrderDecIn.Click += (_, _) => SetInDirection(true);
        BtnOrderIncIn.Click += (_, _) => SetInDirection(false);
        BtnOrderDecOut.Click += (_, _) => SetOutDirection(true);
        BtnOrderIncOut.Click += (_, _) => SetOutDirection(false);
        // If Value is null, duration falls back to 500 and delay to 0. SyncWorkFromInputs uses the
        // same fallbacks.
        NudDurationIn.ValueChanged += (_, _) => { if (!_suppressNudApply) WorkIn.Duration = (double)(NudDurationIn.Value ?? 500); };
        NudDelayIn.ValueChanged += (_, _) => { if (!_suppressNudApply) WorkIn.Delay = (double)(NudDelayIn.Value ?? 0); };
        NudDurationOut.ValueChanged += (_, _) => { if (!_suppressNudApply) WorkOut.Duration = (double)(NudDurationOut.Value ?? 500); };
        NudDelayOut.ValueChanged += (_, _) => { if (!_suppressNudApply) WorkOut.Delay = (double)(NudDelayOut.Value ?? 0); };
        // The handler is added on the tunnel route, so the dialog sees the wheel event before the
        // numeric box under the pointer does.
        AddHandler(InputElement.PointerWheelChangedEvent, OnDialogWheel, RoutingStrategies.Tunnel);
        // OK applies and then closes. Cancel only closes, so changes already sent with Apply stay
        // in effect.
        BtnOk.Click += (_, _) => { SaveAndApply(); Close(); };
        BtnCancel.Click += (_, _) => Close();
        BtnApply.Click += (_, _) => SaveAndApply();
    }

    private void OnDialogWheel(object? sender, PointerWheelEventArgs e)
    {
        // Only the first box in this order that has focus or the pointer gets the wheel. Durations
        // are given a range of 100 to 10000 and delays a range of 0 to 10000.
        if (NudDurationIn.IsFocused || NudDurationIn.IsPointerOver)
            HandleNumericWheel(NudDurationIn, 100m, 10000m, ref _suppressNudApply, ref e);
        else if (NudDelayIn.IsFocused || NudDelayIn.IsPointerOver)
            HandleNumericWheel(NudDelayIn, 0m, 10000m, ref _suppressNudApply, ref e);
        else if (NudDurationOut.IsFocused || NudDurationOut.IsPointerOver)
            HandleNumericWheel(NudDurationOut, 100m, 10000m, ref _suppressNudApply, ref e);
        else if (NudDelayOut.IsFocused || NudDelayOut.IsPointerOver)
            HandleNumericWheel(NudDelayOut, 0m, 10000m, ref _suppressNudApply, ref e);
    }

    private void SetInDirection(bool dec)
    {
        // Exactly one of the two buttons gets SelBg, and this is the state that DirInDec reads
        // back.
        BtnOrderDecIn.Background = new SolidColorBrush(dec ? SelBg : NormBg);
        BtnOrderIncIn.Background = new SolidColorBrush(!dec ? SelBg : NormBg);
    }

    private void SetOutDirection(bool dec)
    {
        BtnOrderDecOut.Background = new SolidColorBrush(dec ? SelBg : NormBg);
        BtnOrderIncOut.Background = new SolidColorBrush(!dec ? SelBg : NormBg);
    }

    /// <summary>
    /// True only while the background is a SolidColorBrush whose colour equals SelBg, so changing
    /// this button's background anywhere else changes the result.
    /// </summary>
    public bool DirInDec => BtnOrderDecIn.Background is SolidColorBrush sb && sb.Color == SelBg;
    public bool DirOutDec => BtnOrderDecOut.Background is SolidColorBrush sb && sb.Color == SelBg;
    public bool AutoSaveOnModuleChange => ChkAutoSaveOnSwitch.IsChecked == true;

    /// <summary>
    /// Reads the boxes directly, which picks up values whose ValueChanged writes were skipped while
    /// suppression was on.
    /// </summary>
    public void SyncWorkFromInputs()
    {
        WorkIn.Duration = (double)(NudDurationIn.Value ?? 500);
        WorkIn.Delay = (double)(NudDelayIn.Value ?? 0);
        WorkOut.Duration = (double)(NudDurationOut.Value ?? 500);
        WorkOut.Delay = (double)(NudDelayOut.Value ?? 0);
    }

    private void SaveAndApply()
    {
        // This runs first so OnApply gets the current box values.
        SyncWorkFromInputs();
        OnApply?.Invoke(WorkIn, WorkOut);
        var diff = (double)(NudDelayDiffIn.Value ?? 0);
        var diffOut = (double)(NudDelayDiffOut.Value ?? 0);
        // The callback runs if either side is above zero. For example, 0 for in and 50 for out
        // gives the call (0, 50, DirInDec, DirOutDec). It is skipped when both are zero or less.
        if (diff > 0 || diffOut > 0)
            OnApplyDelayDifference?.Invoke(diff, diffOut, DirInDec, DirOutDec);
    }
}

/*
 * Event handlers for the dialog that edit two sets of settings, WorkIn for the entry animation and
 * WorkOut for the exit. Each choice button writes a fixed string or flag into one set and then
 * calls UpdateUI so the view shows the new state. The number fields write duration and delay only
 * while _suppressNudApply is false. OK and Apply both go through SaveAndApply, and Cancel only
 * closes. Helpers step a number field by scroll wheel and check whether an effect type is allowed
 * under a restriction.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;

namespace SelreNia.Views
{
    public partial class AnimationSettingsDialog : Window
    {
        static readonly global::Avalonia.Media.Color SelBg = global::Avalonia.Media.Color.Parse("#FF585B70");
        static readonly global::Avalonia.Media.Color NormBg = global::Avalonia.Media.Color.Parse("#FF313244");

        /// <summary>
        /// These labels hold the exact strings that the click handlers below assign, in the same
        /// order. A handler literal that differs from its label, even in case or hyphenation, would
        /// store a value that matches no label.
        /// </summary>
        static readonly string[] TypeLabels = { "None", "Fade", "Slide", "Zoom", "Rotate", "Wipe" };
        static readonly string[] DirLabels = { "Left", "Right", "Top", "Bottom" };
        static readonly string[] EaseLabels = { "Linear", "In", "Out", "In-Out" };

        /// <summary>
        /// Entry-type buttons. Each stores its literal in WorkIn.Type and then refreshes through
        /// UpdateUI. IsTypeAllowed compares against these same literals.
        /// </summary>
        private void BtnTypeInNone_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Type = "None"; UpdateUI(); }
        private void BtnTypeInFade_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Type = "Fade"; UpdateUI(); }
        private void BtnTypeInSlide_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Type = "Slide"; UpdateUI(); }
        private void BtnTypeInZoom_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Type = "Zoom"; UpdateUI(); }
        private void BtnTypeInRotate_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Type = "Rotate"; UpdateUI(); }
        private void BtnTypeInWipe_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Type = "Wipe"; UpdateUI(); }

        /// <summary>
        /// Exit-type buttons do the same for WorkOut.Type. The entry and exit sets are independent,
        /// so choosing one never changes the other.
        /// </summary>
        private void BtnTypeOutNone_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Type = "None"; UpdateUI(); }
        private void BtnTypeOutFade_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Type = "Fade"; UpdateUI(); }
        private void BtnTypeOutSlide_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Type = "Slide"; UpdateUI(); }
        private void BtnTypeOutZoom_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Type = "Zoom"; UpdateUI(); }
        private void BtnTypeOutRotate_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Type = "Rotate"; UpdateUI(); }
        private void BtnTypeOutWipe_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Type = "Wipe"; UpdateUI(); }

        /// <summary>
        /// Direction buttons set WorkIn.Direction or WorkOut.Direction to one of the four DirLabels
        /// strings and then refresh.
        /// </summary>
        private void BtnDirInLeft_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Direction = "Left"; UpdateUI(); }
        private void BtnDirInRight_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Direction = "Right"; UpdateUI(); }
        private void BtnDirInTop_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Direction = "Top"; UpdateUI(); }
        private void BtnDirInBottom_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Direction = "Bottom"; UpdateUI(); }

        private void BtnDirOutLeft_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Direction = "Left"; UpdateUI(); }
        private void BtnDirOutRight_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Direction = "Right"; UpdateUI(); }
        private void BtnDirOutTop_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Direction = "Top"; UpdateUI(); }
        private void BtnDirOutBottom_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Direction = "Bottom"; UpdateUI(); }

        /// <summary>
        /// Easing buttons use the EaseLabels strings, including the hyphenated "In-Out". The same
        /// pattern follows for WorkOut below.
        /// </summary>
        private void BtnEaseInLinear_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Easing = "Linear"; UpdateUI(); }
        private void BtnEaseInIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Easing = "In"; UpdateUI(); }
        private void BtnEaseInOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Easing = "Out"; UpdateUI(); }
        private void BtnEaseInInOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.Easing = "In-Out"; UpdateUI(); }

        private void BtnEaseOutLinear_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Easing = "Linear"; UpdateUI(); }
        private void BtnEaseOutIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Easing = "In"; UpdateUI(); }
        private void BtnEaseOutOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Easing = "Out"; UpdateUI(); }
        private void BtnEaseOutInOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.Easing = "In-Out"; UpdateUI(); }

        /// <summary>
        /// The Module button sets ClipToModule to true and the Full button sets it to false, so
        /// this single flag carries both choices.
        /// </summary>
        private void BtnClipModuleIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.ClipToModule = true; UpdateUI(); }
        private void BtnClipFullIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkIn.ClipToModule = false; UpdateUI(); }

        private void BtnClipModuleOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.ClipToModule = true; UpdateUI(); }
        private void BtnClipFullOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { WorkOut.ClipToModule = false; UpdateUI(); }

        /// <summary>
        /// The Dec buttons pass true and the Inc buttons pass false to SetInDirection or
        /// SetOutDirection.
        /// </summary>
        private void BtnOrderDecIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetInDirection(true);
        private void BtnOrderIncIn_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetInDirection(false);
        private void BtnOrderDecOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetOutDirection(true);
        private void BtnOrderIncOut_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetOutDirection(false);

        /// <summary>
        /// NumericUpDown.Value is a nullable decimal. A cleared field falls back to 500 for a
        /// duration or 0 for a delay before the cast to double. While _suppressNudApply is set,
        /// value changes never reach WorkIn or WorkOut.
        /// </summary>
        private void NudDurationIn_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) { if (!_suppressNudApply) WorkIn.Duration = (double)(NudDurationIn.Value ?? 500m); }
        private void NudDelayIn_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) { if (!_suppressNudApply) WorkIn.Delay = (double)(NudDelayIn.Value ?? 0m); }
        private void NudDurationOut_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) { if (!_suppressNudApply) WorkOut.Duration = (double)(NudDurationOut.Value ?? 500m); }
        private void NudDelayOut_ValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) { if (!_suppressNudApply) WorkOut.Delay = (double)(NudDelayOut.Value ?? 0m); }

        /// <summary>
        /// OK runs SaveAndApply before Close. Apply saves and leaves the dialog open. Cancel closes
        /// without calling SaveAndApply.
        /// </summary>
        private void BtnOk_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { SaveAndApply(); Close(); }
        private void BtnCancel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
        private void BtnApply_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SaveAndApply();

        /// Scroll wheel adjusts NumericUpDown value. +/-10 default, Ctrl=+/-100, Shift=+/-500
        private static void HandleNudScroll(NumericUpDown nud, decimal min, decimal max, ref PointerWheelEventArgs e)
        {
            // Any Delta.Y that is not positive, including 0, gives a negative step.
            decimal step = e.Delta.Y > 0 ? 10m : -10m;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) step = e.Delta.Y > 0 ? 100m : -100m;
            // Shift is checked last, so it overrides Ctrl. Ctrl+Shift with an upward wheel gives
            // +500.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) step = e.Delta.Y > 0 ? 500m : -500m;
            // A null value counts as 0. For example, with value 95, max 100 and step +10, the sum
            // 105 is clamped to 100. Math.Clamp throws if min is greater than max.
            nud.Value = Math.Clamp((nud.Value ?? 0m) + step, min, max);
            // Marking the event handled stops the wheel event from routing on to other handlers.
            e.Handled = true;
        }

        /// <summary>
        /// Returns true for any type when typeRestricted is false. Otherwise only "None", "Fade"
        /// and "Wipe" pass, by exact case-sensitive match, so IsTypeAllowed("Slide", true) is false
        /// and IsTypeAllowed("fade", true) is also false.
        /// </summary>
        static bool IsTypeAllowed(string type, bool typeRestricted)
        {
            return !typeRestricted || type == "None" || type == "Fade" || type == "Wipe";
        }
    }
}

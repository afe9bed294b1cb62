/*
 * Hosts a dialog that edits a pair of in and out animations and previews them on a canvas.
 * LoadValues or Refresh fill the controls, and the caller supplies delegates such as GetPreview
 * and OnApply. PlayPreview runs the preview loop, guarded by the _previewRun counter. StopPreview
 * and every new playback bump that counter, so only the latest loop keeps drawing. Resize, open
 * and layout handlers post deferred work to the UI dispatcher to keep the window sized to its
 * content and inside the working area. Width, expander state and the auto-save checkbox are saved
 * through AppSettings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SelreNia.Models;
using SelreNia.Services;

namespace SelreNia.Views;

public partial class AnimationSettingsDialog : Window
{
	/// <summary>
	/// Run token: each playback captures the value after incrementing it and stops as soon as the
	/// field no longer matches.
	/// </summary>
	private int _previewRun;
	private bool _suppressNudApply;

	public ModuleAnimation WorkIn { get; private set; } = new();
	public ModuleAnimation WorkOut { get; private set; } = new();
	public bool IsGroupMode { get; private set; }
	public Func<string>? GetTargetName { get; set; }
	public Func<bool>? AnimTargetHasTransform { get; set; }
	public Func<bool>? AnimTargetHasShadow { get; set; }
	public Func<bool>? IsMultiSelect { get; set; }
	public Action<ModuleAnimation, ModuleAnimation>? OnApply { get; set; }
	public Action<double, double, bool, bool>? OnApplyDelayDifference { get; set; }

	/// <summary>
	/// If the delegate is unset or returns null, the preview shows an empty black canvas instead of
	/// playing.
	/// </summary>
	public Func<(List<VisualElement> Elements, int X, int Y)>? GetPreview { get; set; }

	public AnimationSettingsDialog()
	{
		InitializeComponent();
		ChkAutoSaveOnSwitch.IsChecked = AppSettings.Load().AnimAutoSaveOnModuleChange;
		// The handler is attached after the initial IsChecked assignment, so loading the stored
		// value does not write the settings back.
		ChkAutoSaveOnSwitch.IsCheckedChanged += (_, _) =>
		{
			var cfg = AppSettings.Load();
			cfg.AnimAutoSaveOnModuleChange = ChkAutoSaveOnSwitch.IsChecked == true;
			cfg.Save();
		};
		WireUpEvents();
		InitPreview();
	}

	private void InitPreview()
	{
		PreviewBackground.Background = MainWindow.CreateCheckerBrush();

		var cfg = AppSettings.Load();
		ExpPreview.IsExpanded = cfg.AnimPreviewExpanded;
		// A stored width below MinWidth, including an unset zero, is ignored and the default width
		// is kept.
		if (cfg.AnimDialogWidth >= MinWidth)
			Width = cfg.AnimDialogWidth;

		BtnPreviewIn.Click += (_, _) => PlayPreview(true, false);
		BtnPreviewOut.Click += (_, _) => PlayPreview(false, true);
		BtnPreviewInOut.Click += (_, _) => PlayPreview(true, true);
		BtnPreviewStop.Click += (_, _) => StopPreview();

		ExpPreview.PropertyChanged += (_, e) =>
		{
			if (e.Property != Expander.IsExpandedProperty) return;
			// Collapsing the expander also stops any running preview, so the hidden canvas is not
			// redrawn.
			if (!ExpPreview.IsExpanded) StopPreview();
			var c = AppSettings.Load();
			c.AnimPreviewExpanded = ExpPreview.IsExpanded;
			c.Save();
		};

		// Skalieren des Dialogs beim Aus-/Einklappen.
		Resized += (_, _) =>
		{
			// The handler resets SizeToContent to Height whenever something has changed it, such
			// as a manual resize. The reset is posted so it does not change sizing while the
			// resize is still being handled.
			if (SizeToContent != SizeToContent.Height &&
				WindowState == WindowState.Normal)
			{
				Avalonia.Threading.Dispatcher.UIThread.Post(
					() => SizeToContent = SizeToContent.Height);
			}
			Avalonia.Threading.Dispatcher.UIThread.Post(
				UpdatePreviewMaxHeight, Avalonia.Threading.DispatcherPriority.Background);
			// SizeToContent wächst nach unten: am unteren Arbeitsbereichsrand festhalten.
			if (WindowState == WindowState.Normal)
			{
				Avalonia.Threading.Dispatcher.UIThread.Post(
					() => KeepOnScreen(false),
					Avalonia.Threading.DispatcherPriority.Background);
			}
		};

		// Vorschau begrenzen: max. 50 % der Displayhöhe.
		var screen = Screens.Primary;
		if (screen != null)
			PreviewBackground.MaxHeight = screen.WorkingArea.Height / screen.Scaling * 0.5;
		Opened += (_, _) =>
		{
			// KeepOnScreen is posted inside a second Background post so it runs only after the
			// first layout has settled and FrameSize is known.
			Avalonia.Threading.Dispatcher.UIThread.Post(
				UpdatePreviewMaxHeight, Avalonia.Threading.DispatcherPriority.Background);
			// Nach dem ersten Layout: Dialog wieder in den Arbeitsbereich ziehen
			// und auf den Hauptfenster-Mittelpunkt zentrieren.
			Avalonia.Threading.Dispatcher.UIThread.Post(
				() => Avalonia.Threading.Dispatcher.UIThread.Post(
					() => KeepOnScreen(true),
					Avalonia.Threading.DispatcherPriority.Background),
				Avalonia.Threading.DispatcherPriority.Background);
		};
		// This runs on every layout pass. UpdatePreviewMaxHeight only writes when the value moves
		// by more than 1, which keeps it from triggering layout again and again.
		RootPanel.LayoutUpdated += (_, _) => UpdatePreviewMaxHeight();

		Closing += (_, _) =>
		{
			StopPreview();
			var c = AppSettings.Load();
			c.AnimDialogWidth = ClientSize.Width;
			c.Save();
		};
	}

	/// <summary>Passt PreviewBackground.MaxHeight an, sodass der Dialog nicht über den
	/// Arbeitsbereich hinauswächst (z. B. beim Aufklappen der Vorschau).</summary>
	private void UpdatePreviewMaxHeight()
	{
		var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
		if (screen == null) return;
		// Example: a 1040 px working area at scaling 1.25 gives 832 DIP. With 32 chrome and 400 of
		// other content, max = 400. The result never goes below 120.
		var workH = screen.WorkingArea.Height / screen.Scaling;
		// Rahmenhöhe außerhalb des Client-Bereichs (Titelleiste usw.)
		var chrome = FrameSize is { } f ? Math.Max(0, f.Height - ClientSize.Height) : 40;
		// Höhe aller Inhalte außer der Vorschau (inkl. Rand/Padding)
		var available = RootPanel.DesiredSize.Height - PreviewBackground.DesiredSize.Height;
		var max = Math.Max(120, Math.Floor(workH - chrome - available));
		if (Math.Abs(PreviewBackground.MaxHeight - max) > 1) PreviewBackground.MaxHeight = max;
	}

	/// <summary>Hält das Fenster im Arbeitsbereich (bei Größenänderungen wächst SizeToContent
	/// nach unten hinaus). <paramref name="center"/>: beim Öffnen vertikal auf dem Hauptfenster zentrieren.</summary>
	private void KeepOnScreen(bool center)
	{
		if (WindowState != WindowState.Normal) return;
		var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
		if (screen == null) return;
		var work = screen.WorkingArea;
		var heightDip = (FrameSize ?? ClientSize).Height;
		var heightPx = (int)Math.Ceiling(heightDip * screen.Scaling);
		var top = Position.Y;

		if (center && Owner is Window owner)
		{
			// vertikal auf den Owner-Mittelpunkt zentrieren
			var ownerSize = owner.FrameSize ?? owner.ClientSize;
			top = owner.Position.Y + ((int)(ownerSize.Height * owner.RenderScaling) - heightPx) / 2;
		}

		// The bottom clamp runs before the top clamp, so a window taller than the working area
		// ends up aligned to its top. Example: Bottom 1040, height 600, top 500 gives top 440.
		if (top + heightPx > work.Bottom) top = work.Bottom - heightPx;
		if (top < work.Y) top = work.Y;
		if (top != Position.Y) Position = new PixelPoint(Position.X, top);
	}

	/// <summary>Spielt die Ein- und/oder Ausblendanimation in der Vorschau ab.</summary>
	private async void PlayPreview(bool playIn, bool playOut)
	{
		// Incrementing the counter also cancels any older loop still running.
		var run = ++_previewRun;
		var data = GetPreview?.Invoke();
		if (data == null)
		{
			PreviewCanvas.Children.Clear();
			PreviewCanvas.Background = Brushes.Black;
			return;
		}
		var (elements, posX, posY) = data.Value;
		// The elements are placed once; PlayAnimations then runs the in or out animations on the
		// renderer's own timer. Example: in 500 ms and out 300 ms, both played, give 500 ms in, a
		// 500 ms hold and 300 ms out.
		int inMs = PreviewAnimDurationMs(elements, true);
		int outMs = PreviewAnimDurationMs(elements, false);
		CompositionRenderer.Render(PreviewCanvas, elements, true);
		if (playIn)
		{
			CompositionRenderer.PlayAnimations(PreviewCanvas, elements, true);
			await Task.Delay(inMs + (playOut ? 500 : 0)); // Pause zwischen den Animationen
			if (run != _previewRun) return; // abgebrochen / neu gestartet
		}
		if (playOut)
		{
			CompositionRenderer.PlayAnimations(PreviewCanvas, elements, false);
			await Task.Delay(outMs);
			if (run != _previewRun) return;
		}
		await Task.Delay(200);
		// The token is checked again after the 200 ms pause, so a playback started in the meantime
		// is not wiped.
		if (run != _previewRun) return;
		// Ende: leerer Canvas ohne Hintergrund.
		CompositionRenderer.Render(PreviewCanvas, new(), false, false, true);
	}

	private void StopPreview()
	{
		_previewRun++;
		CompositionRenderer.Render(PreviewCanvas, new(), false, false, true);
	}

	private static int PreviewAnimDurationMs(List<VisualElement> elements, bool forIn)
	{
		double max = 0;
		foreach (var el in elements)
		{
			// Hidden elements do not lengthen the preview. Each visible element adds Duration plus
			// Delay, for example 400 + 100 = 500, and the largest value wins.
			if (!el.IsVisible) continue;
			var anim = forIn ? el.AnimationIn : el.AnimationOut;
			if (anim != null && anim.Type != "None")
				max = Math.Max(max, anim.Duration + anim.Delay);
			var group = forIn ? el.GroupAnimationIn : el.GroupAnimationOut;
			if (el.UseGroupAnimation && group != null && group.Type != "None")
				max = Math.Max(max, group.Duration + group.Delay);
		}
		return (int)max;
	}

	public void LoadValues(ModuleAnimation animIn, ModuleAnimation animOut, bool isGroup)
	{
		IsGroupMode = isGroup;
		// WorkIn and WorkOut are replaced with the CloneAnimation results before UpdateUI
		// refreshes the controls from them.
		WorkIn = CloneAnimation(animIn);
		WorkOut = CloneAnimation(animOut);
		UpdateUI();
	}

	/// <summary>
	/// Redraws the controls from the current WorkIn and WorkOut without replacing them.
	/// </summary>
	public void Refresh() => UpdateUI();
}

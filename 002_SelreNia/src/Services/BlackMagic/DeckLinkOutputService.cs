using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SelreNia.Services.BlackMagic;

/// <summary>
/// Fill+key output on a DeckLink board. BGRA frames are scheduled back to back at the mode's rate;
/// the board hands each one back through the completion handler once it has gone out.
/// </summary>
public sealed class DeckLinkOutputService
{
    public sealed record Device(string Name, bool SupportsExternalKeying);

    public readonly record struct VideoMode(string Label, uint Mode);

    /// <summary>Display modes are the driver's four-character codes, e.g. "Hi50" for 1080i50.</summary>
    private static uint FourCC(string s) => (uint)(s[0] << 24 | s[1] << 16 | s[2] << 8 | s[3]);

    public static IReadOnlyList<VideoMode> CommonModes { get; } =
    [
        new("1080i 50", FourCC("Hi50")),
        new("1080p 25", FourCC("Hp25")),
        new("1080p 50", FourCC("Hp50")),
        new("1080i 59.94", FourCC("Hi59")),
        new("720p 50", FourCC("hp50")),
        new("720p 59.94", FourCC("hp59")),
        new("2160p 25", FourCC("4k25")),
        new("2160p 50", FourCC("4k50")),
        new("PAL 576i 50", FourCC("pal ")),
    ];

    /// <summary>Fired when the output starts or stops.</summary>
    public event Action<string>? Status;

    public (int W, int H) FrameSize { get; private set; }

    private IDlDevice? _device;
    private IDlOutput? _output;
    private IDlKeyer? _keyer;
    private bool _enabled, _playing;
    // Frame times are counted in the mode's time scale: each frame lasts _duration out of _rate.
    private long _rate, _duration, _frameNo;

    /// <summary>
    /// Only boards with an output are listed, in driver order; Start takes an index into this list.
    /// </summary>
    public static List<Device> GetDevices()
    {
        var list = new List<Device>();
        // The driver hands out the iterator (here the stand-in in stubs/DeckLink).
        using var it = DeckLinkDriver.CreateIterator();
        for (var d = it.Next(); d != null; d = it.Next())
            using (d)
                if (d.HasOutput) list.Add(new Device(d.GetDisplayName(), d.SupportsExternalKeying()));
        return list;
    }

    public bool Start(int deviceIndex, uint mode, bool useKeyer, out double detectedFps, out string error)
    {
        error = Open(deviceIndex, mode, useKeyer, out detectedFps) ?? "";
        if (error.Length == 0) return true;
        // Whatever was opened before the failure is released again.
        Stop();
        return false;
    }

    private string? Open(int deviceIndex, uint mode, bool useKeyer, out double fps)
    {
        fps = 0;
        using (var it = DeckLinkDriver.CreateIterator())
        {
            int n = 0;
            for (var d = it.Next(); d != null; d = it.Next())
            {
                if (d.HasOutput && n++ == deviceIndex) { _device = d; break; }
                d.Dispose();
            }
        }
        if (_device is null) return $"No DeckLink output device #{deviceIndex}.";
        string name = _device.GetDisplayName();

        _output = _device.OpenOutput();
        if (_output is null) return $"The output of {name} cannot be opened (in use by another program?).";
        if (useKeyer)
        {
            if (!_device.SupportsExternalKeying() || (_keyer = _device.OpenKeyer()) is null) return $"{name} has no external keyer.";
            if (!_keyer.EnableExternal()) return "External keying cannot be enabled on " + name + ".";
            _keyer.SetLevel(255);
        }

        if (!_output.GetModeInfo(mode, out int w, out int h, out _rate, out _duration))
            return $"{name} does not know video mode 0x{mode:X8}.";
        if (!_output.IsModeSupported(mode, useKeyer))
            return $"{name} does not support this video mode{(useKeyer ? " with keying" : "")}.";
        int hr = _output.EnableVideoOutput(mode);
        if (hr != 0) return $"EnableVideoOutput failed (0x{hr:X8}).";
        _enabled = true;
        FrameSize = (w, h);
        fps = (double)_rate / _duration;

        // The handler runs on the driver's thread, so it holds its own reference to the output.
        var output = _output;
        output.SetCompletionHandler(output.ReleaseFrame);
        _frameNo = 0;
        hr = _output.StartPlayback(0);
        if (hr != 0) return $"StartPlayback failed (0x{hr:X8}).";
        _playing = true;
        Status?.Invoke($"{name}: {w}x{h} @ {fps:0.##} fps{(useKeyer ? ", fill+key" : "")}");
        return null;
    }

    public void PushFrame(byte[] bgra)
    {
        var output = _output;
        if (output is null || !_playing) return;
        var (w, h) = FrameSize;
        if (output.CreateFrame(w, h, out var frame) != 0 || frame is null) return;
        if (!frame.GetBytes(out IntPtr data)) { output.ReleaseFrame(frame); return; }
        Marshal.Copy(bgra, 0, data, w * h * 4);
        // A frame the board refuses never reaches the completion handler, so it goes back here.
        if (output.ScheduleFrame(frame, _frameNo * _duration, _duration, _rate) != 0) { output.ReleaseFrame(frame); return; }
        _frameNo++;
    }

    public void Stop()
    {
        bool wasPlaying = _playing;
        // Stopping hands the frames still queued back through the completion handler.
        if (_playing) _output!.StopPlayback(0);
        if (_enabled) _output!.DisableVideoOutput();
        _keyer?.Disable();
        _keyer?.Release();
        _output?.Dispose();
        _device?.Dispose();
        _keyer = null; _output = null; _device = null;
        _playing = _enabled = false;
        if (wasPlaying) Status?.Invoke("Stopped.");
    }
}

/*
 * Defines a small set of interfaces for enumerating devices and driving video output and keying.
 * An iterator hands out devices, and a device opens an output and a keyer. The output creates,
 * schedules and releases frames, and reports finished frames through the handler set by
 * SetCompletionHandler. Next, OpenOutput and OpenKeyer return nullable types, so callers must
 * allow for a null result.
 */
using System;

namespace SelreNia.Services.BlackMagic;

internal interface IDlIterator : IDisposable
{
    IDlDevice? Next();
}

internal interface IDlDevice : IDisposable
{
    bool HasOutput { get; }
    string GetDisplayName();
    bool SupportsExternalKeying();
    IDlOutput? OpenOutput();
    IDlKeyer? OpenKeyer();
}

internal interface IDlOutput : IDisposable
{
    bool GetModeInfo(uint mode, out int width, out int height, out long fpsNum, out long fpsDen);

    bool IsModeSupported(uint mode, bool twoDecoders);

    int EnableVideoOutput(uint mode);

    void DisableVideoOutput();

    int CreateFrame(int width, int height, out IDlFrame? frame);

    void ReleaseFrame(IDlFrame frame);

    int ScheduleFrame(IDlFrame frame, long time, long duration, long rate);

    void SetCompletionHandler(Action<IDlFrame> handler);

    int StartPlayback(long startFrame);

    void StopPlayback(long startFrame);
}

/// <summary>
/// A frame has no Dispose; it is handed back through IDlOutput.ReleaseFrame on the output that
/// created it.
/// </summary>
internal interface IDlFrame
{
    bool GetBytes(out IntPtr data);
}

/// <summary>
/// The keyer is not IDisposable and is ended with Release instead.
/// </summary>
internal interface IDlKeyer
{
    bool EnableExternal();
    void SetLevel(byte level);
    void Disable();
    void Release();
}

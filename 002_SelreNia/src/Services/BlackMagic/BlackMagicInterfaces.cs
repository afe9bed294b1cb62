/*
 * Declares managed views of native DeckLink COM interfaces so the runtime can call them through
 * their vtables. Each interface is matched to its native one by its Guid attribute and derives
 * only from IUnknown. Methods therefore map to vtable slots strictly in declaration order after
 * the three IUnknown slots, and inserting, removing or reordering a method would send every later
 * call to the wrong native function. PreserveSig on every method makes each call return the native
 * int or uint result directly instead of turning failure codes into exceptions, so callers have to
 * check those values themselves.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SelreNia.Services.BlackMagic;

[ComImport]
[Guid("C418FBDD-0587-48ED-8FE5-640F0A14AF91")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDeckLink
{
    /// <summary>
    /// BStr marshaling turns the returned native string into a managed string and frees the native
    /// copy.
    /// </summary>
    [PreserveSig] int GetModelName([MarshalAs(UnmanagedType.BStr)] out string p0);
    [PreserveSig] int GetDisplayName([MarshalAs(UnmanagedType.BStr)] out string p0);
}

[ComImport]
[Guid("3EB2C1AB-0A3D-4523-A3AD-F40D7FB14E78")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDeckLinkDisplayMode
{
    [PreserveSig] int GetName([MarshalAs(UnmanagedType.BStr)] out string p0);
    [PreserveSig] uint GetDisplayMode();
    [PreserveSig] int GetWidth();
    [PreserveSig] int GetHeight();
    [PreserveSig] int GetFrameRate(out long p0, out long p1);
    [PreserveSig] int GetFieldDominance();
    [PreserveSig] uint GetFlags();
}

[ComImport]
[Guid("9C88499F-F601-4021-B80B-032E4EB41C35")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDeckLinkDisplayModeIterator
{
    /// <summary>
    /// Interface marshaling wraps the returned pointer in a runtime callable wrapper, which holds a
    /// native reference until it is released or collected.
    /// </summary>
    [PreserveSig] int Next([MarshalAs(UnmanagedType.Interface)] out IDeckLinkDisplayMode p0);
}

[ComImport]
[Guid("50FB36CD-3063-4B73-BDBB-958087F2D8BA")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDeckLinkIterator
{
    [PreserveSig] int Next([MarshalAs(UnmanagedType.Interface)] out IDeckLink p0);
}

[ComImport]
[Guid("89AFCAF5-65F8-421E-98F7-96FE5F5BFBA3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDeckLinkKeyer
{
    /// <summary>
    /// The keyer methods take plain integer arguments, so nothing is marshaled beyond the values
    /// themselves.
    /// </summary>
    [PreserveSig] int Enable(int p0);
    [PreserveSig] int SetLevel(byte p0);
    [PreserveSig] int RampUp(uint p0);
    [PreserveSig] int RampDown(uint p0);
    [PreserveSig] int Disable();
}

[ComImport]
[Guid("69E2639F-40DA-4E19-B6F2-20ACE815C390")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDeckLinkMutableVideoFrame
{
    /// <summary>
    /// These first eight methods repeat IDeckLinkVideoFrame in the same order. A ComImport
    /// interface does not inherit vtable slots from another interface, so the base methods must be
    /// redeclared here for the setters below to land on the right native functions.
    /// </summary>
    [PreserveSig] int GetWidth();
    [PreserveSig] int GetHeight();
    [PreserveSig] int GetRowBytes();
    [PreserveSig] uint GetPixelFormat();
    [PreserveSig] uint GetFlags();
    [PreserveSig] int GetBytes(out IntPtr p0);
    [PreserveSig] int GetTimecode(uint p0, out IntPtr p1);
    [PreserveSig] int GetAncillaryData(out IntPtr p0);
    [PreserveSig] int SetFlags(uint p0);
    [PreserveSig] int SetTimecode(uint p0, IntPtr p1);
    [PreserveSig] int SetTimecodeFromComponents(uint p0, byte p1, byte p2, byte p3, byte p4, uint p5);
    [PreserveSig] int SetAncillaryData(IntPtr p0);
    [PreserveSig] int SetTimecodeUserBits(uint p0, uint p1);
}

[ComImport]
[Guid("BE2D9020-461E-442F-84B7-E949CB953B9D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDeckLinkOutput
{
    /// <summary>
    /// Only the int status is returned by the call itself; the other results come back through p5
    /// and p6.
    /// </summary>
    [PreserveSig] int DoesSupportVideoMode(
        uint p0, uint p1, uint p2, uint p3, uint p4,
        out uint p5,
        out int p6);
    [PreserveSig] int GetDisplayMode(uint p0, [MarshalAs(UnmanagedType.Interface)] out IDeckLinkDisplayMode p1);
    [PreserveSig] int GetDisplayModeIterator([MarshalAs(UnmanagedType.Interface)] out IDeckLinkDisplayModeIterator p0);
    /// <summary>
    /// This slot and the other callback or allocator slots take raw IntPtr values, so no managed
    /// object is marshaled and the pointer reaches native code exactly as passed.
    /// </summary>
    [PreserveSig] int SetScreenPreviewCallback(IntPtr p0);
    [PreserveSig] int EnableVideoOutput(uint p0, uint p1);
    [PreserveSig] int DisableVideoOutput();
    [PreserveSig] int SetVideoOutputFrameMemoryAllocator(IntPtr p0);
    /// <summary>
    /// The new frame comes back typed as the mutable interface. Casting its wrapper to
    /// IDeckLinkVideoFrame, before DisplayVideoFrameSync or ScheduleVideoFrame, makes the runtime
    /// query for that interface's Guid.
    /// </summary>
    [PreserveSig] int CreateVideoFrame(int p0, int p1, int p2, uint p3, uint p4, [MarshalAs(UnmanagedType.Interface)] out IDeckLinkMutableVideoFrame p5);
    [PreserveSig] int CreateAncillaryData(uint p0, out IntPtr p1);
    [PreserveSig] int DisplayVideoFrameSync([MarshalAs(UnmanagedType.Interface)] IDeckLinkVideoFrame p0);
    [PreserveSig] int ScheduleVideoFrame([MarshalAs(UnmanagedType.Interface)] IDeckLinkVideoFrame p0, long p1, long p2, long p3);
    /// <summary>
    /// A managed object implementing IDeckLinkVideoOutputCallback is exposed to native code through
    /// a COM callable wrapper when it is passed here.
    /// </summary>
    [PreserveSig] int SetScheduledFrameCompletionCallback([MarshalAs(UnmanagedType.Interface)] IDeckLinkVideoOutputCallback p0);
    [PreserveSig] int GetBufferedVideoFrameCount(out uint p0);
    [PreserveSig] int EnableAudioOutput(uint p0, uint p1, uint p2, uint p3);
    [PreserveSig] int DisableAudioOutput();
    [PreserveSig] int WriteAudioSamplesSync(IntPtr p0, uint p1, out uint p2);
    [PreserveSig] int BeginAudioPreroll();
    [PreserveSig] int EndAudioPreroll();
    [PreserveSig] int ScheduleAudioSamples(IntPtr p0, uint p1, long p2, long p3, out uint p4);
    [PreserveSig] int GetBufferedAudioSampleFrameCount(out uint p0);
    [PreserveSig] int FlushBufferedAudioSamples();
    [PreserveSig] int SetAudioCallback(IntPtr p0);
    [PreserveSig] int StartScheduledPlayback(long p0, long p1, double p2);
    [PreserveSig] int StopScheduledPlayback(long p0, out long p1, long p2);
    [PreserveSig] int IsScheduledPlaybackRunning(out int p0);
}

[ComImport]
[Guid("17D4BF8E-4911-473A-80A0-731CF6FF345B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDeckLinkProfileAttributes
{
    /// <summary>
    /// Each getter takes a uint key and returns only a status, delivering the typed value through
    /// its out parameter.
    /// </summary>
    [PreserveSig] int GetFlag(uint p0, out int p1);
    [PreserveSig] int GetInt(uint p0, out long p1);
    [PreserveSig] int GetFloat(uint p0, out double p1);
    [PreserveSig] int GetString(uint p0, [MarshalAs(UnmanagedType.BStr)] out string p1);
}

[ComImport]
[Guid("3F716FE0-F023-4111-BE5D-EF4414C05B17")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDeckLinkVideoFrame
{
    /// <summary>
    /// The order of these methods must stay identical to the leading methods of
    /// IDeckLinkMutableVideoFrame.
    /// </summary>
    [PreserveSig] int GetWidth();
    [PreserveSig] int GetHeight();
    [PreserveSig] int GetRowBytes();
    [PreserveSig] uint GetPixelFormat();
    [PreserveSig] uint GetFlags();
    [PreserveSig] int GetBytes(out IntPtr p0);
    [PreserveSig] int GetTimecode(uint p0, out IntPtr p1);
    [PreserveSig] int GetAncillaryData(out IntPtr p0);
}

[ComImport]
[Guid("20AA5225-1958-47CB-820B-80A8D521A6EE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDeckLinkVideoOutputCallback
{
    /// <summary>
    /// The int a managed implementation returns here goes back to the native caller as its result
    /// code.
    /// </summary>
    [PreserveSig] int ScheduledFrameCompleted([MarshalAs(UnmanagedType.Interface)] IDeckLinkVideoFrame p0, int p1);
    [PreserveSig] int ScheduledPlaybackHasStopped();
}

// Stands in for the DeckLink board and its driver (Blackmagic Desktop Video), which can't be had here.
// One board with an output and an external keyer. It knows the modes DeckLinkOutputService offers,
// plays scheduled frames out at the mode's rate, hands each back through the completion handler and
// keeps the last frame played as a PNG at FillPngPath (the fill in RGB, the key in alpha).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SelreNia.Services.BlackMagic;

/// <summary>The driver's entry point: an iterator over the boards in the machine.</summary>
internal static class DeckLinkDriver
{
    internal static IDlIterator CreateIterator() => new Iterator();

    private sealed class Iterator : IDlIterator
    {
        private bool _done;
        public IDlDevice? Next() { if (_done) return null; _done = true; return StandInDeckLinkBoard.Board; }
        public void Dispose() { }
    }
}

/// <summary>The one board; it is also its own external keyer.</summary>
internal sealed class StandInDeckLinkBoard : IDlDevice, IDlKeyer
{
    internal static readonly StandInDeckLinkBoard Board = new();
    internal static readonly string FillPngPath = Path.Combine(Path.GetTempPath(), "selrenia-decklink-fill.png");
    internal const int E_FAIL = unchecked((int)0x80004005);

    private static uint FourCC(string s) => (uint)(s[0] << 24 | s[1] << 16 | s[2] << 8 | s[3]);
    // Size, then the rate as time scale over frame duration (25000/1000 is 25 frames a second).
    internal static readonly Dictionary<uint, (int W, int H, long Rate, long Duration)> Modes = new()
    {
        [FourCC("Hi50")] = (1920, 1080, 25000, 1000),
        [FourCC("Hp25")] = (1920, 1080, 25000, 1000),
        [FourCC("Hp50")] = (1920, 1080, 50000, 1000),
        [FourCC("Hi59")] = (1920, 1080, 30000, 1001),
        [FourCC("hp50")] = (1280, 720, 50000, 1000),
        [FourCC("hp59")] = (1280, 720, 60000, 1001),
        [FourCC("4k25")] = (3840, 2160, 25000, 1000),
        [FourCC("4k50")] = (3840, 2160, 50000, 1000),
        [FourCC("pal ")] = (720, 576, 25000, 1000),
    };

    internal StandInOutput? Output;     // the output in use; null while free
    internal bool KeyerOn;
    internal byte KeyLevel;
    internal byte[]? LastFill;          // the last frame played out
    internal int FramesHeld;            // frames created and not yet released

    public bool HasOutput => true;
    public string GetDisplayName() => "DeckLink stand-in";
    public bool SupportsExternalKeying() => true;
    public IDlOutput? OpenOutput() { lock (this) return Output is null ? Output = new StandInOutput(this) : null; }
    public IDlKeyer? OpenKeyer() => this;
    // The board outlives its handles, so closing one drops nothing.
    public void Dispose() { }

    public bool EnableExternal() => KeyerOn = true;
    public void SetLevel(byte level) => KeyLevel = level;
    public void Disable() => KeyerOn = false;
    public void Release() { }

    internal static void SavePng(byte[] bgra, int w, int h)
    {
        // Each row starts with filter byte 0 and turns BGRA into RGBA.
        var raw = new byte[(w * 4 + 1) * h];
        for (int y = 0, o = 0; y < h; y++)
        {
            raw[o++] = 0;
            for (int i = y * w * 4, end = i + w * 4; i < end; i += 4, o += 4)
            {
                raw[o] = bgra[i + 2]; raw[o + 1] = bgra[i + 1]; raw[o + 2] = bgra[i]; raw[o + 3] = bgra[i + 3];
            }
        }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8; ihdr[9] = 6;   // 8 bits per channel, RGBA
        // Written beside the file and moved over it, so a viewer never sees half a frame.
        string tmp = FillPngPath + ".tmp";
        using (var fs = File.Create(tmp))
        {
            fs.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            Chunk(fs, "IHDR", ihdr);
            Chunk(fs, "IDAT", z.ToArray());
            Chunk(fs, "IEND", []);
        }
        File.Move(tmp, FillPngPath, true);
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var b = new byte[data.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(b, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
        data.CopyTo(b, 8);
        // CRC-32 of type and data, bit by bit.
        uint crc = ~0u;
        for (int i = 4; i < b.Length - 4; i++)
        {
            crc ^= b[i];
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(b.Length - 4), ~crc);
        s.Write(b);
    }
}

/// <summary>The board's output: a queue of scheduled frames, played out one per frame period.</summary>
internal sealed class StandInOutput(StandInDeckLinkBoard board) : IDlOutput
{
    private sealed class Frame(int w, int h) : IDlFrame
    {
        internal readonly int W = w, H = h;
        internal readonly byte[] Bytes = GC.AllocateArray<byte>(w * h * 4, pinned: true);
        public bool GetBytes(out IntPtr data) { data = Marshal.UnsafeAddrOfPinnedArrayElement(Bytes, 0); return true; }
    }

    private readonly Queue<Frame> _queue = new();
    private (int W, int H, long Rate, long Duration)? _mode;
    private Action<IDlFrame>? _handler;
    private Timer? _timer;
    private Frame? _last;
    private bool _unsaved;
    private int _played, _perSecond;

    public bool GetModeInfo(uint mode, out int width, out int height, out long fpsNum, out long fpsDen)
    {
        bool known = StandInDeckLinkBoard.Modes.TryGetValue(mode, out var m);
        (width, height, fpsNum, fpsDen) = m;
        return known;
    }

    // The external keyer keys every mode, so two streams (fill and key) take nothing away.
    public bool IsModeSupported(uint mode, bool twoDecoders) => StandInDeckLinkBoard.Modes.ContainsKey(mode);

    public int EnableVideoOutput(uint mode)
    {
        if (!StandInDeckLinkBoard.Modes.TryGetValue(mode, out var m)) return StandInDeckLinkBoard.E_FAIL;
        _mode = m;
        return 0;
    }

    public void DisableVideoOutput() => _mode = null;

    public int CreateFrame(int width, int height, out IDlFrame? frame)
    {
        frame = new Frame(width, height);
        Interlocked.Increment(ref board.FramesHeld);
        return 0;
    }

    public void ReleaseFrame(IDlFrame frame) => Interlocked.Decrement(ref board.FramesHeld);

    public int ScheduleFrame(IDlFrame frame, long time, long duration, long rate)
    {
        lock (_queue)
        {
            if (_mode is null) return StandInDeckLinkBoard.E_FAIL;
            _queue.Enqueue((Frame)frame);
            return 0;
        }
    }

    public void SetCompletionHandler(Action<IDlFrame> handler) => _handler = handler;

    public int StartPlayback(long startFrame)
    {
        if (_mode is not { } m) return StandInDeckLinkBoard.E_FAIL;
        var period = TimeSpan.FromSeconds((double)m.Duration / m.Rate);
        _perSecond = (int)Math.Round(1 / period.TotalSeconds);
        _timer = new Timer(PlayOne, null, period, period);
        return 0;
    }

    private void PlayOne(object? state)
    {
        lock (_queue)
        {
            if (_timer is null || !_queue.TryDequeue(out var f)) return;
            _last = f;
            board.LastFill = f.Bytes;
            _unsaved = true;
            // The PNG is rewritten once a second and when playback stops.
            if (_played++ % _perSecond == 0) Save();
            _handler?.Invoke(f);
        }
    }

    private void Save()
    {
        StandInDeckLinkBoard.SavePng(_last!.Bytes, _last.W, _last.H);
        _unsaved = false;
    }

    public void StopPlayback(long startFrame)
    {
        lock (_queue)
        {
            _timer?.Dispose();
            _timer = null;
            if (_unsaved) Save();
            // Frames never played out are handed back as well (flushed).
            while (_queue.TryDequeue(out var f)) _handler?.Invoke(f);
        }
    }

    public void Dispose()
    {
        StopPlayback(0);
        DisableVideoOutput();
        lock (board) if (board.Output == this) board.Output = null;
    }
}

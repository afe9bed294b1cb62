/*
 * These tests drive DeckLinkOutputService against the single static StandInDeckLinkBoard.Board.
 * They check that a started output plays a pushed frame back as the board's LastFill, and that a
 * failed start reports why. Because every service instance opens the same board, each test must
 * stop what it started, or the next Start finds the output taken.
 */
using SelreNia.Services.BlackMagic;

namespace SelreNia.Tests;

public class DeckLinkOutputServiceTests
{
    private static readonly StandInDeckLinkBoard Board = StandInDeckLinkBoard.Board;
    /// <summary>
    /// Single throws unless exactly one common mode's label starts with "PAL".
    /// </summary>
    private static readonly uint Pal = DeckLinkOutputService.CommonModes.Single(m => m.Label.StartsWith("PAL")).Mode;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Start_Push_Stop(bool useKeyer)
    {
        var svc = new DeckLinkOutputService();
        Assert.True(svc.Start(0, Pal, useKeyer, out double fps, out string err), err);
        try
        {
            // The board's 720x576 entry has a time scale of 25000 over a frame duration of 1000,
            // which is 25 frames a second.
            Assert.Equal(25.0, fps);
            Assert.Equal((720, 576), svc.FrameSize);
            Assert.Equal(useKeyer, Board.KeyerOn);

            var frame = new byte[720 * 576 * 4];
            new Random(useKeyer ? 1 : 2).NextBytes(frame);
            svc.PushFrame(frame);
            // The board's timer plays one queued frame per 40 ms period. The wait polls for up to
            // 3 s until the last frame played matches the pushed bytes.
            Assert.True(SpinWait.SpinUntil(() => Board.LastFill?.SequenceEqual(frame) == true, 3000));
        }
        finally
        {
            svc.Stop();
            File.Delete(StandInDeckLinkBoard.FillPngPath);
        }
        // Stop has to close the output (its Dispose clears Board.Output), turn the keyer off, and
        // release every frame it created, which brings FramesHeld back to zero.
        Assert.Null(Board.Output);
        Assert.False(Board.KeyerOn);
        Assert.Equal(0, Board.FramesHeld);
    }

    [Fact]
    public void Start_Fails_WithMessage()
    {
        var svc = new DeckLinkOutputService();
        // A device index equal to the device count is one past the last board.
        Assert.False(svc.Start(DeckLinkOutputService.GetDevices().Count, Pal, false, out _, out string err));
        Assert.Contains("No DeckLink output device", err);
        Assert.False(svc.Start(0, 0x12345678, true, out _, out err));
        Assert.Contains("video mode", err);
        // A failed start releases what it opened, so the output is free again.
        Assert.Null(Board.Output);
        Assert.False(Board.KeyerOn);

        // A second client can't open an output already in use.
        Assert.True(svc.Start(0, Pal, false, out _, out _));
        Assert.False(new DeckLinkOutputService().Start(0, Pal, false, out _, out err));
        Assert.Contains("cannot be opened", err);
        svc.Stop();
        File.Delete(StandInDeckLinkBoard.FillPngPath);
    }
}

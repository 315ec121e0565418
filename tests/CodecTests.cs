/*
 * Unit tests for the H.264 pieces of the video host: H264Bitstream splitting Annex B data into
 * units and prepending cached headers to keyframes, Pixels turning a 32-bit bitmap into NV12, and
 * an H264Encoder and H264Decoder pair. The codec tests build NV12 input with Picture, encode it,
 * decode the frames back to BGRA and compare sampled pixels with the source bitmap, so the encoder
 * and decoder are checked against each other as well as against the image.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace Connect.VideoHost.Tests;

public class H264BitstreamTests
{
    /// <summary>
    /// Both headers use four-byte start codes and are ten bytes each, so together they add 20 bytes
    /// when prepended.
    /// </summary>
    static readonly byte[] Sps = [0, 0, 0, 1, 0x67, 0x42, 0xc0, 0x33, 0xda, 0x01];
    static readonly byte[] Pps = [0, 0, 0, 1, 0x68, 0xce, 0x3c, 0x80, 0x11, 0x22];

    /// <summary>
    /// Builds a unit of exactly length bytes: a four-byte start code, the header byte 0x65, then
    /// length - 5 filler bytes, so Idr(100) is 100 bytes long.
    /// </summary>
    static byte[] Idr(int length) => [0, 0, 0, 1, 0x65, .. Enumerable.Repeat((byte)0x88, length - 5)];

    [Fact]
    public void UnitsSplitAtThreeAndFourByteStartCodes()
    {
        // One unit follows a four-byte start code and one a three-byte code; each unit's Data
        // keeps its own start code, and Type comes from the header byte after it.
        var units = H264Bitstream.Units([0, 0, 0, 1, 0x67, 0xaa, 0, 0, 1, 0x68, 0xbb]);
        Assert.Equal([7, 8], units.Select(u => u.Type));
        Assert.Equal([0, 0, 0, 1, 0x67, 0xaa], units[0].Data);
        Assert.Equal([0, 0, 1, 0x68, 0xbb], units[1].Data);
        // The 00 00 01 inside a four-byte start code is not a second unit.
        Assert.Single(H264Bitstream.Units([0, 0, 0, 1, 0x65, 0x88]));
    }

    [Fact]
    public void UnitsRejectMalformedData()
    {
        // 1025 repetitions of a start code plus one byte give 1025 units, which is over the unit
        // limit; the second input has an empty unit between two start codes, and the third does
        // not begin with a start code.
        Assert.Contains("Too many", Assert.Throws<IOException>(() => H264Bitstream.Units([.. Enumerable.Range(0, 1025).SelectMany(_ => new byte[] { 0, 0, 1, 9 })])).Message);
        Assert.Contains("Truncated", Assert.Throws<IOException>(() => H264Bitstream.Units([0, 0, 1, 0, 0, 1, 0x65])).Message);
        Assert.Contains("Annex B", Assert.Throws<IOException>(() => H264Bitstream.Units([0x65, 0, 0, 1, 0x65])).Message);
    }

    [Fact]
    public void CacheHeaderRejectsOver64KiB()
    {
        // Sps followed by zeros makes 65,537 bytes, one byte past 64 KiB (65,536).
        Assert.Throws<IOException>(() => new H264Bitstream().CacheHeader([.. Sps, .. new byte[65537 - Sps.Length]]));
    }

    [Fact]
    public void NormalizePrependsCachedHeadersToKeyframes()
    {
        var bitstream = new H264Bitstream();
        // Before any headers are cached a bare keyframe cannot be normalized, while a unit with
        // header 0x41 passes through and is not a keyframe.
        Assert.Contains("recovery headers", Assert.Throws<IOException>(() => bitstream.Normalize(Idr(100))).Message);
        Assert.False(bitstream.Normalize([0, 0, 0, 1, 0x41, 0x9a]).KeyFrame);
        // A frame carrying its own SPS and PPS caches them, so the bare IDR that follows comes
        // back with both prepended and flagged as a keyframe.
        bitstream.Normalize([.. Sps, .. Pps, .. Idr(100)]);
        var (data, key) = bitstream.Normalize(Idr(100));
        Assert.True(key);
        Assert.Equal([.. Sps, .. Pps, .. Idr(100)], data);
        // The size cap counts the prepended headers.
        Assert.Contains("too large", Assert.Throws<IOException>(() => bitstream.Normalize(Idr(1_499_990))).Message);
    }
}

public class PixelsTests
{
    [Fact]
    public void Nv12ConvertsKnownColoursAndRejectsOddSizes()
    {
        // Expected NV12 layout: the eight Y bytes in row order, then one interleaved U,V pair per
        // 2x2 block, so 8 + 4 = 12 bytes.
        using var image = new Bitmap(4, 2, PixelFormat.Format32bppRgb);
        using (var graphics = Graphics.FromImage(image))
        {
            // Each 2x2 block holds a single colour, so each U,V pair is that colour's value.
            graphics.FillRectangle(Brushes.Red, 0, 0, 2, 2);
            graphics.FillRectangle(Brushes.Blue, 2, 0, 2, 2);
        }
        // Red is Y 82, U 90, V 240; blue is Y 41, U 240, V 110.
        Assert.Equal([82, 82, 41, 41, 82, 82, 41, 41, 90, 240, 240, 110], Pixels.Nv12(image));
        // A width of 3 cannot be split into 2x2 chroma blocks, so the conversion refuses it.
        using var odd = new Bitmap(3, 2, PixelFormat.Format32bppRgb);
        Assert.Throws<ArgumentException>(() => Pixels.Nv12(odd));
    }
}

public class CodecTests
{
    /// <summary>
    /// Fills the left half with one colour and the right half with another and returns the NV12
    /// bytes; the bitmap goes out through image and the caller must dispose it.
    /// </summary>
    static byte[] Picture(int width, int height, Color left, Color right, out Bitmap image)
    {
        image = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        using var graphics = Graphics.FromImage(image);
        using (var brush = new SolidBrush(left)) graphics.FillRectangle(brush, 0, 0, width / 2, height);
        using (var brush = new SolidBrush(right)) graphics.FillRectangle(brush, width / 2, 0, width, height);
        return Pixels.Nv12(image);
    }

    [Fact]
    public void RoundTripComesBackCloseToTheSource()
    {
        // 200x120 is not a whole number of macroblocks, so the decoder's output type changes.
        var nv12 = Picture(200, 120, Color.Orange, Color.Teal, out var image);
        using (image)
        using (var encoder = new H264Encoder(200, 120, 1_000_000, false))
        using (var decoder = new H264Decoder(200, 120))
        {
            // Each input gives exactly one frame here, and the first frame from a new encoder is a
            // keyframe.
            var frame = Assert.Single(encoder.Encode(nv12));
            Assert.True(frame.KeyFrame);
            // Decode returns tightly packed BGRA, 200 * 120 * 4 = 96,000 bytes, so pixel (x, y)
            // starts at (y * 200 + x) * 4 with blue first.
            var bgra = decoder.Decode(frame.Data, frame.Timestamp);
            Assert.NotNull(bgra);
            Assert.Equal(200 * 120 * 4, bgra.Length);
            // Every seventh pixel in each direction is checked, with each channel within 4 of the
            // source.
            for (var y = 0; y < 120; y += 7) for (var x = 0; x < 200; x += 7)
            {
                var source = image.GetPixel(x, y);
                var offset = (y * 200 + x) * 4;
                Assert.InRange(bgra[offset] - source.B, -4, 4);
                Assert.InRange(bgra[offset + 1] - source.G, -4, 4);
                Assert.InRange(bgra[offset + 2] - source.R, -4, 4);
            }
        }
    }

    [Fact]
    public void PredictedFramesKeepUnchangedBlocksAndForceKeyFrameGivesAnIdrThatDecodesAlone()
    {
        // Blue, green and red of pixels (0, 0) and (127, 0), the two ends of the top row.
        static byte[] Corners(byte[] bgra) => [bgra[0], bgra[1], bgra[2], bgra[127 * 4], bgra[127 * 4 + 1], bgra[127 * 4 + 2]];
        using var encoder = new H264Encoder(128, 64, 1_000_000, false);
        var first = Picture(128, 64, Color.Black, Color.White, out var a);
        var second = Picture(128, 64, Color.Black, Color.Black, out var b);
        // Only the NV12 bytes are needed, so the bitmaps are disposed at once.
        a.Dispose(); b.Dispose();
        using var decoder = new H264Decoder(128, 64);
        var key = encoder.Encode(first)[0];
        Assert.True(key.KeyFrame);
        // The decoder must see the keyframe first so the predicted frame has a reference.
        decoder.Decode(key.Data, key.Timestamp);
        var predicted = encoder.Encode(second)[0];
        Assert.False(predicted.KeyFrame);
        // The right half turned from white to black and the left stayed black, so both corners
        // read 0 after the predicted frame.
        Assert.Equal([0, 0, 0, 0, 0, 0], Corners(decoder.Decode(predicted.Data, predicted.Timestamp)!));
        // After ForceKeyFrame the next frame is an IDR, and a fresh decoder with no earlier frames
        // decodes it to black on the left and white on the right.
        encoder.ForceKeyFrame();
        var recovery = encoder.Encode(first)[0];
        Assert.True(recovery.KeyFrame);
        using var fresh = new H264Decoder(128, 64);
        Assert.Equal([0, 0, 0, 255, 255, 255], Corners(fresh.Decode(recovery.Data, recovery.Timestamp)!));
    }

    [Fact]
    public void BadSizesAndInputsThrow()
    {
        // The encoder rejects 63 wide and 65 high with ArgumentOutOfRangeException, while the
        // decoder reports 1922 wide and 65 wide as IOException.
        Assert.Throws<ArgumentOutOfRangeException>(() => new H264Encoder(63, 64, 1_000_000, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => new H264Encoder(66, 65, 1_000_000, false));
        Assert.Throws<IOException>(() => new H264Decoder(1922, 64));
        Assert.Throws<IOException>(() => new H264Decoder(65, 64));
        using var encoder = new H264Encoder(64, 64, 1_000_000, false);
        // A 64x64 NV12 frame is 64 * 64 * 3 / 2 = 6,144 bytes, so 100 bytes is refused, and a bare
        // start code cannot be decoded.
        Assert.Throws<ArgumentException>(() => encoder.Encode(new byte[100]));
        using var decoder = new H264Decoder(64, 64);
        Assert.Throws<IOException>(() => decoder.Decode([0, 0, 1], 0));
    }

    [Fact]
    public void RefusedKeyFrameRequestIsNotSupported()
    {
        // The key-frame request is made on an encoder built with true as its last argument and
        // already disposed.
        var encoder = new H264Encoder(64, 64, 1_000_000, true);
        encoder.Dispose();
        Assert.Throws<NotSupportedException>(encoder.ForceKeyFrame);
    }
}

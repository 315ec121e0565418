/*
 * Encodes 120 synthetic 1280×720 desktop frames at 3 Mbps and checks the result. Each frame is
 * drawn, converted to NV12 and submitted, then the encoder is polled until roughly 34 ms have
 * passed. A keyframe is forced at frame 61, and after a drain of up to 2 s the run requires no
 * lost frames, an initial keyframe, a recovery keyframe and Annex B start codes. It writes the raw
 * frames and a JSON summary of timings and sizes to the directory.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
namespace Connect.VideoHost;
static class SyntheticTest
{
    public static int Run(string directory, bool hardware)
    {
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        using var encoder = new H264Encoder(1280, 720, 3_000_000, hardware);
        var frames = new List<EncodedFrame>();
        var conversion = new List<double>();
        using var image = new Bitmap(1280, 720, PixelFormat.Format32bppRgb);
        using var graphics = Graphics.FromImage(image);
        using var font = new Font("Segoe UI", 24);
        long uncompressed = 0; var sw = Stopwatch.StartNew();
        // Maps each submitted sample time to the tick count taken before its conversion; the
        // lookup throws if a returned timestamp was never submitted.
        var sourceTimes = new Dictionary<long, long>();
        var endToEnd = new List<double>();
        void Enqueue(EncodedFrame[] data)
        {
            foreach (var f in data)
            {
                frames.Add(f);
                endToEnd.Add(Stopwatch.GetElapsedTime(sourceTimes[f.Timestamp]).TotalMilliseconds);
            }
        }
        for (int i = 0; i < 120; i++)
        {
            graphics.Clear(Color.FromArgb(245, 249, 253));
            graphics.FillRectangle(Brushes.DarkBlue, 0, 0, 1280, 100);
            graphics.DrawString("Connect · synthetic desktop video test", font, Brushes.White, 24, 30);
            for (int t = 0; t < 8; t++) graphics.DrawString("Readable text, 0123456789 / no customer screen", font, Brushes.DarkSlateGray, 24, 120 + t * 65);
            // The rectangle moves 7 px per frame and wraps at 1130, so the frames differ from one
            // another.
            graphics.FillRectangle(Brushes.DodgerBlue, 30 + i * 7 % 1130, 600, 120, 60);
            // The summed JPEG sizes serve only as a size baseline for the report.
            using (var jpeg = new MemoryStream()) { image.Save(jpeg, ImageFormat.Jpeg); uncompressed += jpeg.Length; }
            if (i == 61) encoder.ForceKeyFrame();
            sourceTimes[i * 10_000_000L / 30] = Stopwatch.GetTimestamp();
            var pixelClock = Stopwatch.StartNew(); var nv12 = Pixels.Nv12(image);
            // The conversion timing covers both the NV12 conversion and the Encode call.
            Enqueue(encoder.Encode(nv12)); conversion.Add(pixelClock.Elapsed.TotalMilliseconds);
            // A frame is a 30 fps interval; never encode the next source frame early.
            var deadline = Stopwatch.StartNew();
            while (deadline.ElapsedMilliseconds < 34) { Enqueue(encoder.Poll()); Thread.Sleep(1); }
        }
        var drain = Stopwatch.StartNew();
        while (frames.Count < 120 && drain.ElapsedMilliseconds < 2000) { Enqueue(encoder.Poll()); Thread.Sleep(1); }
        if (frames.Count != 120) throw new IOException($"Frame loss: {frames.Count}/120");
        // Frame 61 has timestamp 20,333,333 and frame 63 has 21,000,000, so the recovery keyframe
        // must be frame 61 or frame 62.
        if (!frames[0].KeyFrame || !frames.Any(f => f.KeyFrame && f.Timestamp >= 20_333_333 && f.Timestamp < 21_000_000))
            throw new IOException("Recovery keyframe missing");
        // Every frame has to start with either a 00 00 01 or a 00 00 00 01 start code.
        foreach (var f in frames) if (f.Data[0] != 0 || f.Data[1] != 0 || (f.Data[2] != 1 && (f.Data[2] != 0 || f.Data[3] != 1))) throw new IOException("Encoder did not emit Annex B");
        string mode = hardware ? "hardware" : "software";
        // The layout is width, height and count, followed for each frame by its timestamp,
        // keyframe flag, length and bytes.
        using (var writer = new BinaryWriter(File.Create(Path.Combine(directory, mode + ".frames")))) { writer.Write(1280); writer.Write(720); writer.Write(frames.Count); foreach (var f in frames) { writer.Write(f.Timestamp); writer.Write(f.KeyFrame); writer.Write(f.Data.Length); writer.Write(f.Data); } }
        conversion.Sort(); endToEnd.Sort();
        var result = JsonSerializer.Serialize(new
        {
            encoder = encoder.Name, hardware = encoder.Hardware, width = 1280, height = 720,
            sourceFrames = 120, encodedFrames = frames.Count,
            keyFrames = frames.Count(f => f.KeyFrame), keyP95Ms = conversion[113],
            keyP99Ms = conversion[118], keyEndToEndP95Ms = endToEnd[113],
            keyEndToEndP99Ms = endToEnd[118],
            encodedBytes = frames.Sum(f => (long)f.Data.Length), uncompressedJpegBytes = uncompressed,
            elapsedSeconds = sw.Elapsed.TotalSeconds,
            firstNal = Convert.ToHexString(frames[0].Data.AsSpan(0, Math.Min(frames[0].Data.Length, 64)))
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(directory, mode + ".json"), result);
        Console.WriteLine(result);
        return 0;
    }
}

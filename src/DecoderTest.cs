using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace Connect.VideoHost;

static class DecoderTest
{
    /// <summary>
    /// Decodes the frames that SyntheticTest wrote, in order and again from the recovery keyframe,
    /// then writes the last image as a PNG and the results as JSON.
    /// </summary>
    public static int Run(string directory)
    {
        directory = Path.GetFullPath(directory);
        // Software is tested before hardware, and a mode without its file is skipped.
        var modes = new[] { "software", "hardware" }.Where(m => File.Exists(Path.Combine(directory, m + ".frames"))).ToArray();
        if (modes.Length == 0) throw new FileNotFoundException("No software.frames or hardware.frames in " + directory);
        foreach (var mode in modes)
        {
            int width, height;
            var frames = new List<EncodedFrame>();
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(directory, mode + ".frames"))))
            {
                width = reader.ReadInt32(); height = reader.ReadInt32();
                for (int i = reader.ReadInt32(); i > 0; i--) frames.Add(DecodePipe.ReadFrame(reader));
            }
            byte[]? last = null;
            using (var decoder = new H264Decoder(width, height))
                for (int i = 0; i < frames.Count; i++)
                    last = decoder.Decode(frames[i].Data, frames[i].Timestamp) ?? throw new IOException($"Frame {i} decoded to no image");
            // The recovery keyframe must decode on its own, with the headers Normalize put in front of it.
            var recovery = frames.FindIndex(1, f => f.KeyFrame);
            // The search starts at index 1, so the opening keyframe never counts, and a stream of
            // one frame ends here.
            if (recovery < 0) throw new IOException("Recovery keyframe missing");
            using (var decoder = new H264Decoder(width, height))
                for (int i = recovery; i < frames.Count; i++)
                    if (decoder.Decode(frames[i].Data, frames[i].Timestamp) is null && i == recovery) throw new IOException($"Recovery keyframe {i} decoded to no image");
            using (var image = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // Because the recovery keyframe sits at index 1 or later, the first pass decoded
                // at least two frames, so last is set. The copy is one block, so the image must be
                // exactly width x height x 4 bytes, matching this bitmap's packed rows.
                try { Marshal.Copy(last!, 0, data.Scan0, last!.Length); } finally { image.UnlockBits(data); }
                image.Save(Path.Combine(directory, mode + ".png"), ImageFormat.Png);
            }
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                mode, width, height, frames = frames.Count, decoded = frames.Count, recoveryKeyFrame = frames[recovery].Timestamp
            }));
        }
        return 0;
    }
}

using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
namespace Connect.VideoHost;
static class DesktopStream
{
    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
    static extern bool SetDpiAware();

    /// <summary>
    /// Only Windows scales the desktop of a process that is not DPI aware; elsewhere there is
    /// nothing to set.
    /// </summary>
    public static void SetProcessDPIAware()
    {
        if (OperatingSystem.IsWindows()) SetDpiAware();
    }

    /// <summary>
    /// Captures the top-left width x height of the desktop at 30 frames a second and writes the
    /// encoded stream to standard output until standard input ends.
    /// </summary>
    public static int Run(int width, int height, int bitrate, int hardware)
    {
        using var encoder = new H264Encoder(width, height, bitrate, hardware != 0);
        using var writer = new BinaryWriter(Console.OpenStandardOutput());
        writer.Write(width); writer.Write(height); writer.Flush();
        using var image = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        using var graphics = Graphics.FromImage(image);
        // The parent closes standard input to stop the stream.
        var stop = Task.Run(() => Console.OpenStandardInput().CopyTo(Stream.Null));
        void Write(EncodedFrame[] data)
        {
            foreach (var f in data) { writer.Write(f.Timestamp); writer.Write(f.KeyFrame); writer.Write(f.Data.Length); writer.Write(f.Data); writer.Flush(); }
        }
        while (!stop.IsCompleted)
        {
            graphics.CopyFromScreen(0, 0, 0, 0, image.Size);
            Write(encoder.Encode(Pixels.Nv12(image)));
            // 34 ms covers one 33.3 ms frame interval, so capture never runs faster than 30 fps.
            var deadline = Stopwatch.StartNew();
            while (deadline.ElapsedMilliseconds < 34) { Write(encoder.Poll()); Thread.Sleep(1); }
        }
        return 0;
    }
}

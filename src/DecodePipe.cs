namespace Connect.VideoHost;

static class DecodePipe
{
    /// <summary>
    /// Reads the stream that DesktopStream writes from standard input and writes each decoded
    /// image to standard output as raw BGRA, width x height x 4 bytes.
    /// </summary>
    public static int Run(int count)
    {
        using var input = new BinaryReader(Console.OpenStandardInput());
        using var output = Console.OpenStandardOutput();
        int width = input.ReadInt32(), height = input.ReadInt32();
        using var decoder = new H264Decoder(width, height);
        for (var i = 0; i < count; i++)
        {
            var frame = ReadFrame(input);
            var image = decoder.Decode(frame.Data, frame.Timestamp);
            if (image is null) continue;
            output.Write(image);
            output.Flush();
        }
        return 0;
    }

    /// <summary>
    /// Reads one frame as SyntheticTest and DesktopStream write it: timestamp, keyframe flag,
    /// length and bytes. A frame cut short throws.
    /// </summary>
    public static EncodedFrame ReadFrame(BinaryReader reader)
    {
        var timestamp = reader.ReadInt64();
        var keyFrame = reader.ReadBoolean();
        var length = reader.ReadInt32();
        var data = reader.ReadBytes(length);
        return data.Length == length ? new EncodedFrame(data, timestamp, keyFrame) : throw new EndOfStreamException("Truncated frame");
    }
}

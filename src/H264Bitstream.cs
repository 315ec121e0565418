using System.Linq;

namespace Connect.VideoHost;

sealed class H264Bitstream
{
    byte[]? sps;
    byte[]? pps;

    /// <summary>
    /// Splits Annex B data at three- or four-byte start codes. Each unit keeps its own start code,
    /// and its type is the low five bits of the first payload byte. The data must begin with a
    /// start code. More than 1024 units, or a unit with no payload byte, throws.
    /// </summary>
    public static List<(int Type, byte[] Data)> Units(byte[] data)
    {
        var starts = new List<(int Header, int Payload)>();
        for (var i = 0; i + 3 < data.Length; i++)
            if (data[i] == 0 && data[i + 1] == 0)
            {
                // A four-byte code needs a byte after it, so a trailing `00 00 00 01` with nothing
                // following is not taken as a start code.
                var length = data[i + 2] == 1 ? 3 : i + 4 < data.Length && data[i + 2] == 0 && data[i + 3] == 1 ? 4 : 0;
                if (length != 0)
                {
                    starts.Add((i, i + length));
                    // Skip the whole start code: scanning on byte by byte would take the `00 00 01`
                    // that ends a four-byte `00 00 00 01` code for a second start.
                    i += length - 1;
                    if (starts.Count > 1024) throw new IOException("Too many H.264 units");
                }
            }
        if (starts.Count == 0 || starts[0].Header != 0) throw new IOException("Annex B video required");
        var units = new List<(int, byte[])>();
        for (var j = 0; j < starts.Count; j++)
        {
            var end = j + 1 < starts.Count ? starts[j + 1].Header : data.Length;
            if (starts[j].Payload >= end) throw new IOException("Truncated H.264 unit");
            units.Add((data[starts[j].Payload] & 31, data.AsSpan(starts[j].Header, end - starts[j].Header).ToArray()));
        }
        return units;
    }

    /// <summary>
    /// A later SPS or PPS replaces the cached one. Headers over 64 KiB are rejected before parsing.
    /// </summary>
    public void CacheHeader(byte[] data)
    {
        if (data.Length > 65536) throw new IOException("H.264 codec header too large");
        foreach (var unit in Units(data))
        {
            if (unit.Type == 7) sps = unit.Data;
            if (unit.Type == 8) pps = unit.Data;
        }
    }

    /// <summary>
    /// Returns the access unit and whether it holds an IDR. The size cap is applied after cached
    /// headers are prepended, so 1,499,990 bytes plus 20 header bytes fails.
    /// </summary>
    public (byte[] Data, bool KeyFrame) Normalize(byte[] data)
    {
        var units = Units(data);
        // An SPS and PPS sent with an IDR keep the cache current at every keyframe.
        foreach (var unit in units)
            // Only SPS (type 7) and PPS (type 8) belong in the keyframe cache; other units such as
            // SEI are part of the access unit.
            if (unit.Type is 7 or 8)
                CacheHeader(unit.Data);
        var key = units.Any(u => u.Type == 5);
        // An IDR lacking either parameter set gets the cached ones prepended so it can be
        // decoded on its own.
        if (key && (!units.Any(u => u.Type == 7) || !units.Any(u => u.Type == 8)))
        {
            if (sps == null || pps == null) throw new IOException("H.264 recovery headers missing");
            data = [.. sps, .. pps, .. data];
        }
        if (data.Length > 1_500_000) throw new IOException("H.264 frame too large");
        return (data, key);
    }
}

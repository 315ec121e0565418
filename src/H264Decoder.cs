/*
 * Decodes H.264 access units into BGRA images through a Media Foundation decoder transform. The
 * constructor finds a synchronous H.264 decoder, asks for low-latency mode, sets H.264 input at
 * the given size and NV12 output, and starts streaming. Decode then feeds one unit, drains the
 * decoder's output and converts each NV12 image with ToBgra. Every call shares the one transform
 * and its activation object, and Dispose ends the stream and releases both.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Connect.VideoHost;

sealed class H264Decoder : IDisposable
{
    const uint EnumSyncMft = 0x1, EnumSortAndFilter = 0x40;
    const int ProvidesSamples = 0x100;

    readonly IMFActivate activation;
    readonly IMFTransform transform;
    readonly int width, height;

    public H264Decoder(int width, int height)
    {
        // Both dimensions must be even because NV12 stores one chroma pair for each 2×2 block of
        // pixels.
        if (width is < 64 or > 1920 || height is < 64 or > 1920 || (width | height) % 2 != 0) throw new IOException("Invalid video dimensions");
        this.width = width;
        this.height = height;
        // The first match is used. A decoder that does not return a single matching entry causes a
        // NotSupportedException.
        using var activates = MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoDecoder, EnumSyncMft | EnumSortAndFilter, new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 }, null);
        activation = (activates.FirstOrDefault() ?? throw new NotSupportedException("H.264 decoder unavailable")).QueryInterface<IMFActivate>();
        transform = activation.ActivateObject<IMFTransform>();
        try
        {
            // If any setup step throws, the catch below calls Dispose and then rethrows, so a
            // half-built decoder is released.
            using (var attributes = transform.Attributes) attributes.Set(new Guid(CodecControl.LowLatencyMode), 1u).CheckError();
            using (var control = new CodecControl(transform)) control.LowLatency();
            using var input = MediaFactory.MFCreateMediaType();
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
            input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264).CheckError();
            // The frame size packs width into the high 32 bits and height into the low 32, so
            // 640×480 becomes (640 << 32) | 480.
            input.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)width << 32) | (uint)height).CheckError();
            transform.SetInputType(0, input, 0);
            // The output type can only be chosen after the input type is set.
            SelectOutput();
            transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
            transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
        }
        catch { Dispose(); throw; }
    }

    void SelectOutput()
    {
        // Takes the first NV12 entry among up to 64 offered output types. Decode calls this again
        // when the decoder signals a format change.
        for (var i = 0; i < 64; i++)
        {
            using var type = transform.GetOutputAvailableType(0, i);
            if (type.GetGUID(MediaTypeAttributeKeys.Subtype) == VideoFormatGuids.NV12) { transform.SetOutputType(0, type, 0); return; }
        }
        throw new NotSupportedException("NV12 decoder output unavailable");
    }

    public byte[]? Decode(byte[] encoded, long timestamp)
    {
        if (encoded.Length is < 4 or > 1_500_000) throw new IOException("Invalid access unit");
        using var sample = MediaFactory.MFCreateSample();
        using var buffer = MediaFactory.MFCreateMemoryBuffer(encoded.Length);
        buffer.Lock(out IntPtr ptr, out _, out _);
        try { Marshal.Copy(encoded, 0, ptr, encoded.Length); } finally { buffer.Unlock(); }
        // Without CurrentLength the buffer reports no valid bytes to the decoder.
        buffer.CurrentLength = encoded.Length;
        sample.AddBuffer(buffer);
        sample.SampleTime = timestamp;
        sample.SampleDuration = 333_333;
        transform.ProcessInput(0, sample, 0);

        byte[]? result = null;
        // Each successful output overwrites result, so only the newest image is returned. The
        // status code tested first ends the drain, and the other re-selects the output type.
        // Failing to finish within 32 rounds throws.
        for (var i = 0; i < 32; i++)
        {
            var info = transform.GetOutputStreamInfo(0);
            if (info.Size is < 0 or > 32_000_000) throw new IOException("Decoder allocation too large");
            // When the decoder does not provide samples, the caller must supply one. The buffer is
            // at least the NV12 size, so 640×480 gives 460,800 bytes.
            using var supplied = (info.Flags & ProvidesSamples) == 0 ? MediaFactory.MFCreateSample() : null;
            using var suppliedBuffer = supplied != null ? MediaFactory.MFCreateMemoryBuffer(Math.Max(info.Size, width * height * 3 / 2)) : null;
            supplied?.AddBuffer(suppliedBuffer!);
            var output = new OutputDataBuffer { StreamID = 0, Sample = supplied! };
            try
            {
                var status = transform.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);
                if (status.Code == -1072861838) return result;
                if (status.Code == -1072861855) { SelectOutput(); continue; }
                status.CheckError();
                using var image = (output.Sample ?? throw new IOException("Decoder returned no image")).ConvertToContiguousBuffer();
                using var currentType = transform.GetOutputCurrentType(0);
                var geometry = currentType.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                var rawWidth = (int)(geometry >> 32);
                var rawHeight = (int)(geometry & 0xffffffff);
                // The decoded frame may be padded by up to 15 rows or columns. For example, 1080
                // lines decode as 1088, a difference of 8, which passes.
                if (rawWidth < width || rawHeight < height || rawWidth - width > 15 || rawHeight - height > 15 || rawWidth > 1920 || rawHeight > 1920) throw new IOException("Unexpected decoded geometry");
                var stride = currentType.GetUInt32(MediaTypeAttributeKeys.DefaultStride, out var rawStride).Success ? checked((int)rawStride) : rawWidth;
                // The image must be exactly one full NV12 frame. A stride of 1920 over 1088 rows
                // gives 1920·1088·3/2 = 3,133,440 bytes.
                if (stride < rawWidth || stride > 8192 || image.CurrentLength != stride * rawHeight * 3 / 2) throw new IOException("Unsupported decoder stride");
                var rawBytes = new byte[image.CurrentLength];
                image.Lock(out ptr, out _, out _);
                try { Marshal.Copy(ptr, rawBytes, 0, rawBytes.Length); } finally { image.Unlock(); }
                result = ToBgra(rawBytes, width, height, stride, rawHeight);
            }
            finally
            {
                output.Events?.Dispose();
                // A sample the decoder allocated is disposed here. The caller-supplied one is left
                // to its using declaration.
                if (output.Sample != null && output.Sample.NativePointer != supplied?.NativePointer) output.Sample.Dispose();
            }
        }
        throw new IOException("Decoder output budget exceeded");
    }

    static byte[] ToBgra(byte[] data, int width, int height, int stride, int codedHeight)
    {
        var bgra = new byte[checked(width * height * 4)];
        for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
        {
            // The interleaved chroma plane starts after stride·codedHeight luma bytes. Each row of
            // it covers two pixel rows, and x & ~1 picks the even byte of the U/V pair, so x = 5
            // reads offset 4 for U and 5 for V.
            var uv = stride * codedHeight + (y / 2) * stride + (x & ~1);
            var c = data[y * stride + x] - 16;
            var d = data[uv] - 128;
            var e = data[uv + 1] - 128;
            var off = (y * width + x) * 4;
            // These are integer BT.601 limited-range coefficients. White luma 235 with neutral
            // chroma gives c = 219 and (298·219 + 128) >> 8 = 255.
            bgra[off] = (byte)Math.Clamp((298 * c + 516 * d + 128) >> 8, 0, 255);
            bgra[off + 1] = (byte)Math.Clamp((298 * c - 100 * d - 208 * e + 128) >> 8, 0, 255);
            bgra[off + 2] = (byte)Math.Clamp((298 * c + 409 * e + 128) >> 8, 0, 255);
            bgra[off + 3] = 255;
        }
        return bgra;
    }

    public void Dispose()
    {
        // End of stream is signalled before the transform is released.
        try { transform?.ProcessMessage(TMessageType.MessageNotifyEndOfStream, UIntPtr.Zero); }
        catch
        {
            // A failed end-of-stream notice during shutdown is non-fatal; the transform is being
            // torn down anyway.
        }

        transform?.Dispose();
        if (activation != null) { activation.ShutdownObject(); activation.Dispose(); }
    }
}

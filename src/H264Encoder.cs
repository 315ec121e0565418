/*
 * Wraps a Media Foundation H.264 encoder transform that turns NV12 frames into encoded frames. The
 * constructor picks the first matching encoder, sets it to low latency, sets its output and input
 * types, and starts streaming. It then drives the encoder in one of two ways. For asynchronous
 * transforms, Pump reads events, counting input credits and pulling output. For synchronous ones,
 * Encode calls ReadOutput until it reports nothing more. Each encoded frame goes through
 * ReadOutput, is copied out and normalized by the shared bitstream, and is queued until Encode or
 * Poll drains the queue through Take.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
namespace Connect.VideoHost;
sealed class H264Encoder : IDisposable
{
    /// <summary>
    /// The transform comes from the activation object, and Dispose shuts the activation down after
    /// the transform has been released.
    /// </summary>
    readonly IMFTransform transform;
    readonly IMFActivate? activation;
    readonly CodecControl control;
    /// <summary>
    /// Set only for asynchronous transforms, and it selects the event-driven path everywhere else
    /// in the class.
    /// </summary>
    readonly IMFMediaEventGenerator? events;
    readonly int width, height;
    /// <summary>
    /// Counts input-request events not yet answered with a sample; Encode waits for this to be
    /// above zero before it submits.
    /// </summary>
    int inputCredits;
    /// <summary>
    /// Frame counter used to derive sample times at 30 fps.
    /// </summary>
    long index;
    /// <summary>
    /// Frames wait here until Take returns them; ReadOutput throws once more than 60 are waiting.
    /// </summary>
    readonly Queue<EncodedFrame> output = new();
    readonly H264Bitstream bitstream = new();
    public string Name { get; }
    public bool Hardware { get; }
    public H264Encoder(int width, int height, int bitrate, bool hardware)
    {
        // The OR test rejects the size when either dimension is odd, because then the low bit of
        // the OR is set.
        if (width < 64 || height < 64 || width > 2560 || height > 2560 || (width | height) % 2 != 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        this.width = width; this.height = height; Hardware = hardware;
        using var activates = MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoEncoder,
            hardware ? 0x44u : 0x41u, // HARDWARE | SORTANDFILTER, or SYNCMFT | SORTANDFILTER
            null, new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 });
        // The enumeration is sorted, so the first entry is the encoder used; an empty list means
        // there is no encoder at all.
        var activate = activates.FirstOrDefault() ?? throw new NotSupportedException("No compatible H.264 encoder");
        activation = activate.QueryInterface<IMFActivate>();
        Name = activation.GetString(TransformAttributeKeys.MftFriendlyNameAttribute);
        transform = activation.ActivateObject<IMFTransform>();
        try
        {
            using (var attrs = transform.Attributes)
            {
                // An asynchronous transform has to be unlocked, and its event generator kept,
                // before it will accept work.
                if (attrs.GetUInt32(TransformAttributeKeys.TransformAsync, out var async).Success && async != 0)
                {
                    attrs.Set(TransformAttributeKeys.TransformAsyncUnlock, true).CheckError();
                    events = transform.QueryInterface<IMFMediaEventGenerator>();
                }
                control = new CodecControl(transform);
                control.LowLatency();
                using var output = Type(VideoFormatGuids.H264);
                output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate).CheckError();
                output.Set(MediaTypeAttributeKeys.Mpeg2Profile, 66u).CheckError();
                // The output type is set before the input type, and only then does streaming
                // begin.
                transform.SetOutputType(0, output, 0);
                using var input = Type(VideoFormatGuids.NV12);
                transform.SetInputType(0, input, 0);
                transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
                transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
            }
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Builds a progressive video media type at this encoder's size, 30/1 fps and square pixels.
    /// The size packs width into the high 32 bits and height into the low 32, so 1280×720 becomes
    /// (1280 &lt;&lt; 32) | 720.
    /// </summary>
    IMFMediaType Type(Guid subtype)
    {
        var t = MediaFactory.MFCreateMediaType();
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        t.Set(MediaTypeAttributeKeys.Subtype, subtype).CheckError();
        t.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)width << 32) | (uint)height).CheckError();
        t.Set(MediaTypeAttributeKeys.FrameRate, ((ulong)30 << 32) | 1).CheckError();
        t.Set(MediaTypeAttributeKeys.PixelAspectRatio, ((ulong)1 << 32) | 1).CheckError();
        t.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive).CheckError();
        return t;
    }

    public void ForceKeyFrame()
    {
        // The request is left to the codec control, and a false result is raised as an exception.
        if (!control.KeyFrame()) throw new NotSupportedException("Encoder cannot request recovery frame");
    }
    // MFT sample time unit is 100 ns.
    public EncodedFrame[] Encode(byte[] nv12)
    {
        // NV12 holds a full-size luma plane plus a half-size chroma plane, so 1280×720 must be
        // 1,382,400 bytes.
        if (nv12.Length != width * height * 3 / 2) throw new ArgumentException("Invalid NV12 dimensions");
        if (events is not null)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Waits for an input request, polling events every millisecond, and gives up after 1.5
            // s.
            while (inputCredits == 0)
            {
                Pump();
                if (clock.ElapsedMilliseconds > 1500) throw new TimeoutException("Encoder input stalled");
                if (inputCredits == 0) Thread.Sleep(1);
            }
            inputCredits--;
        }
        using var sample = MediaFactory.MFCreateSample();
        using var buffer = MediaFactory.MFCreateMemoryBuffer(nv12.Length);
        buffer.Lock(out var ptr, out _, out _);
        try { Marshal.Copy(nv12, 0, ptr, nv12.Length); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = nv12.Length;
        sample.AddBuffer(buffer);
        // Sample times run in 100 ns units at 30 fps: frame 61 gets 610,000,000 / 30 = 20,333,333
        // after integer division, and each frame lasts 333,333.
        sample.SampleTime = (index++ * 10_000_000L) / 30L;
        sample.SampleDuration = 10_000_000L / 30L;
        transform.ProcessInput(0, sample, 0);
        // A synchronous transform is drained right away until ReadOutput returns false, while an
        // asynchronous one only has its pending events handled.
        if (events is not null) Pump(); else while (ReadOutput()) { }
        return Take();
    }

    public EncodedFrame[] Poll()
    {
        if (events is not null) Pump();
        return Take();
    }

    /// <summary>
    /// Returns the queued frames in order and empties the queue.
    /// </summary>
    EncodedFrame[] Take()
    {
        var result = output.ToArray(); output.Clear(); return result;
    }

    void Pump()
    {
        // Handles at most 128 events per call, so one call cannot loop forever.
        for (int i = 0; i < 128; i++)
        {
            IMFMediaEvent e;
            try { e = events!.GetEvent(1); }
            catch (SharpGen.Runtime.SharpGenException ex) when (ex.ResultCode.Code == unchecked((int)0xc00d3e80)) { break; }
            using (e)
            {
                // A failed event status is thrown instead of being treated as a request for input
                // or a report of output.
                e.Status.CheckError();
                if (e.EventType == MediaEventType.METransformNeedInput) inputCredits++;
                if (e.EventType == MediaEventType.METransformHaveOutput) ReadOutput();
            }
        }
    }

    /// <summary>
    /// Pulls one encoded sample and queues it. It returns false only when ProcessOutput reports the
    /// single result code checked below; a synchronous encoder's drain loop stops on that.
    /// </summary>
    bool ReadOutput()
    {
        var info = transform.GetOutputStreamInfo(0);
        if (info.Size < 0 || info.Size > 32_000_000) throw new IOException("Encoder allocation too large");
        IMFSample? provided = null; IMFMediaBuffer? provBuffer = null;
        // When the transform does not provide its own samples, a sample is allocated here with at
        // least 1,000,000 bytes of buffer.
        if ((info.Flags & 0x100) == 0) // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
        {
            provided = MediaFactory.MFCreateSample();
            provBuffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(info.Size, 1_000_000));
            provided.AddBuffer(provBuffer);
        }
        var buffer = new OutputDataBuffer { StreamID = 0, Sample = provided };
        try
        {
            var r = transform.ProcessOutput(ProcessOutputFlags.None, 1, ref buffer, out _);
            if (r.Code == unchecked((int)0xc00d6d72)) return false;
            r.CheckError();
            if (buffer.Sample is null) throw new IOException("Encoder returned no sample");
            using var collected = buffer.Sample.ConvertToContiguousBuffer();
            if (collected.CurrentLength < 4 || collected.CurrentLength > 1_500_000) throw new IOException("Invalid encoded frame size");
            var data = new byte[collected.CurrentLength];
            collected.Lock(out var ptr, out _, out _);
            try { Marshal.Copy(ptr, data, 0, data.Length); } finally { collected.Unlock(); }
            try
            {
                using var type = transform.GetOutputCurrentType(0);
                // Takes the current sequence header for the bitstream, if the output type has one;
                // any failure here is ignored, and the frame is normalized anyway.
                bitstream.CacheHeader(type.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader));
            }
            catch { }
            var normalized = bitstream.Normalize(data);
            output.Enqueue(new EncodedFrame(normalized.Data, buffer.Sample.SampleTime, normalized.KeyFrame));
            if (output.Count > 60) throw new IOException("Encoder output queue overflow");
            return true;
        }
        finally
        {
            buffer.Events?.Dispose();
            // The transform may hand back its own sample rather than the one passed in, so that
            // sample is released only when it differs from the one allocated here.
            if (buffer.Sample is not null && buffer.Sample.NativePointer != provided?.NativePointer) buffer.Sample.Dispose();
            provided?.Dispose();
            provBuffer?.Dispose();
        }
    }
    public void Dispose()
    {
        // The end-of-stream message is best effort, so that cleanup still runs after a partial
        // construction or a broken transform.
        try { transform?.ProcessMessage(TMessageType.MessageNotifyEndOfStream, UIntPtr.Zero); } catch { }
        control?.Dispose(); events?.Dispose(); transform?.Dispose();
        if (activation is not null)
        {
            activation.ShutdownObject();
            activation.Dispose();
        }
    }
}

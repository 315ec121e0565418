// Stand-in for the Vortice.MediaFoundation binding and for Media Foundation's H.264 encoder and
// decoder transforms, which these machines do not have. The encoders use no hardware; the
// asynchronous one behaves as a hardware encoder does towards its caller.
using Connect.VideoHost;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>A transform with one input and one output stream.</summary>
public abstract class IMFTransform : MFObject
{
    public IMFAttributes Attributes { get; } = new();

    public abstract void SetInputType(int inputStreamID, IMFMediaType type, int flags);

    public abstract void SetOutputType(int outputStreamID, IMFMediaType type, int flags);

    public virtual IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex) => throw Error(0x80004001);

    public abstract IMFMediaType GetOutputCurrentType(int outputStreamID);

    public abstract OutputStreamInfo GetOutputStreamInfo(int outputStreamID);

    public virtual void ProcessMessage(TMessageType message, UIntPtr parameter) { }

    public abstract void ProcessInput(int inputStreamID, IMFSample sample, int flags);

    public abstract Result ProcessOutput(ProcessOutputFlags flags, int count, ref OutputDataBuffer buffer, out int status);
}

/// <summary>
/// What the stand-in transforms share: the codec API (ICodecControl) and a queue of outputs,
/// each the data and sample time of one output sample.
/// </summary>
abstract class StandInTransform : IMFTransform, ICodecControl
{
    protected const uint InvalidMediaType = 0xC00D36B4, TypeNotSet = 0xC00D6D60, NeedMoreInput = 0xC00D6D72;
    const int NotImplemented = unchecked((int)0x80004001), ShutDown = unchecked((int)0xC00D3E85);
    const uint BufferTooSmall = 0xC00D36B1;
    const int ProvidesSamples = 0x100;
    static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    protected readonly Queue<(byte[] Data, long Time)> Output = new();
    protected IMFMediaType? OutputType;
    bool shutdown;

    /// <summary>Whether ProcessOutput returns samples of its own instead of filling the caller's.</summary>
    protected abstract bool OwnSamples { get; }

    /// <summary>After ShutdownObject the codec API answers MF_E_SHUTDOWN.</summary>
    internal void Shutdown() => shutdown = true;

    /// <summary>Takes a codec API value; the encoder adds its key frame request.</summary>
    protected virtual bool SetCodecValue(Guid key) => key == LowLatencyMode;

    public override IMFMediaType GetOutputCurrentType(int outputStreamID) => OutputType ?? throw Error(TypeNotSet);

    protected static void Require(IMFMediaType type, Guid subtype)
    {
        if (type.GetGUID(MediaTypeAttributeKeys.Subtype) != subtype) throw Error(InvalidMediaType);
    }

    protected OutputStreamInfo Info(int size) => new() { Flags = OwnSamples ? ProvidesSamples : 0, Size = size };

    public override Result ProcessOutput(ProcessOutputFlags flags, int count, ref OutputDataBuffer buffer, out int status)
    {
        status = 0;
        if (!Output.TryPeek(out var next)) return new Result(NeedMoreInput);
        if (OwnSamples)
        {
            buffer.Sample = MediaFactory.MFCreateSample();
            buffer.Sample.AddBuffer(IMFMediaBuffer.From(next.Data));
        }
        else if (buffer.Sample?.ConvertToContiguousBuffer().Write(next.Data) != true) return new Result(BufferTooSmall);
        buffer.Sample!.SampleTime = next.Time;
        Output.Dequeue();
        return Result.Ok;
    }

    int ICodecControl.IsSupported(ref Guid key) => NotImplemented;

    int ICodecControl.IsModifiable(ref Guid key) => NotImplemented;

    int ICodecControl.GetParameterRange(ref Guid key, IntPtr min, IntPtr max, IntPtr step) => NotImplemented;

    int ICodecControl.GetParameterValues(ref Guid key, IntPtr values, IntPtr count) => NotImplemented;

    int ICodecControl.GetDefaultValue(ref Guid key, IntPtr value) => NotImplemented;

    int ICodecControl.GetValue(ref Guid key, out object value)
    {
        value = 0u;
        return NotImplemented;
    }

    int ICodecControl.SetValue(ref Guid key, ref object value) => shutdown ? ShutDown : SetCodecValue(key) ? 0 : NotImplemented;
}

/// <summary>
/// The H.264 encoder. The synchronous one fills the caller's samples; the asynchronous one is
/// locked until TransformAsyncUnlock is set, asks for input and announces output through events,
/// and returns samples of its own.
/// </summary>
sealed class StandInEncoder : StandInTransform, IMFMediaEventGenerator
{
    const uint NotAccepting = 0xC00D36B5, AsyncLocked = 0xC00D6D77, NoEventsAvailable = 0xC00D3E80;
    static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");

    readonly Queue<IMFMediaEvent> events = new();
    readonly bool asynchronous;
    StandInH264.Writer? writer;
    bool keyFrameRequested;
    int inputRequested;

    public StandInEncoder(bool asynchronous)
    {
        this.asynchronous = asynchronous;
        if (asynchronous) Attributes.Set(TransformAttributeKeys.TransformAsync, 1u);
    }

    protected override bool OwnSamples => asynchronous;

    protected override bool SetCodecValue(Guid key) => key == ForceKeyFrame ? keyFrameRequested = true : base.SetCodecValue(key);

    public override void SetOutputType(int outputStreamID, IMFMediaType type, int flags)
    {
        Require(type, VideoFormatGuids.H264);
        OutputType = type;
    }

    /// <summary>Takes the frame size from the NV12 input type, which follows the output type.</summary>
    public override void SetInputType(int inputStreamID, IMFMediaType type, int flags)
    {
        if (OutputType is null) throw Error(TypeNotSet);
        Require(type, VideoFormatGuids.NV12);
        var size = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        writer = new StandInH264.Writer((int)(size >> 32), (int)size);
        OutputType.Set(MediaTypeAttributeKeys.MpegSequenceHeader, writer.Headers).CheckError();
    }

    public override OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => Info(writer?.MaxFrameSize ?? 0);

    public override void ProcessMessage(TMessageType message, UIntPtr parameter)
    {
        if (asynchronous && message == TMessageType.MessageNotifyStartOfStream) RequestInput();
    }

    public override void ProcessInput(int inputStreamID, IMFSample sample, int flags)
    {
        if (asynchronous && (Attributes.GetUInt32(TransformAttributeKeys.TransformAsyncUnlock, out var unlocked).Failure || unlocked == 0)) throw Error(AsyncLocked);
        if (writer is null) throw Error(TypeNotSet);
        if (asynchronous ? inputRequested == 0 : Output.Count > 0) throw Error(NotAccepting);
        Output.Enqueue((writer.Encode(sample.ConvertToContiguousBuffer().ToArray(), keyFrameRequested), sample.SampleTime));
        keyFrameRequested = false;
        if (!asynchronous) return;
        inputRequested--;
        events.Enqueue(new(MediaEventType.METransformHaveOutput));
        RequestInput();
    }

    void RequestInput()
    {
        inputRequested++;
        events.Enqueue(new(MediaEventType.METransformNeedInput));
    }

    /// <summary>Returns the next event without waiting.</summary>
    public IMFMediaEvent GetEvent(uint flags) => events.TryDequeue(out var next) ? next : throw Error(NoEventsAvailable);
}

/// <summary>
/// The H.264 decoder for the stand-in encoder's streams. It offers NV12 at the coded size, and
/// asks for the output type again when the stream's coded size differs from it.
/// </summary>
sealed class StandInDecoder : StandInTransform
{
    const uint NoMoreTypes = 0xC00D36B9, StreamChange = 0xC00D6D61;

    readonly StandInH264.Reader reader = new();
    int codedWidth, codedHeight;

    protected override bool OwnSamples => false;

    public override void SetInputType(int inputStreamID, IMFMediaType type, int flags)
    {
        Require(type, VideoFormatGuids.H264);
        var size = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        (codedWidth, codedHeight) = ((int)(size >> 32), (int)size);
    }

    public override IMFMediaType GetOutputAvailableType(int outputStreamID, int typeIndex)
    {
        if (typeIndex > 0) throw Error(NoMoreTypes);
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
        type.Set(MediaTypeAttributeKeys.FrameSize, CodedSize);
        type.Set(MediaTypeAttributeKeys.DefaultStride, (uint)codedWidth);
        return type;
    }

    ulong CodedSize => ((ulong)codedWidth << 32) | (uint)codedHeight;

    public override void SetOutputType(int outputStreamID, IMFMediaType type, int flags)
    {
        Require(type, VideoFormatGuids.NV12);
        OutputType = type;
    }

    public override OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => Info(codedWidth * codedHeight * 3 / 2);

    public override void ProcessInput(int inputStreamID, IMFSample sample, int flags)
    {
        foreach (var picture in reader.Decode(sample.ConvertToContiguousBuffer().ToArray()))
            Output.Enqueue((picture, sample.SampleTime));
        if (reader.Width > 0) (codedWidth, codedHeight) = (reader.Width, reader.Height);
    }

    public override Result ProcessOutput(ProcessOutputFlags flags, int count, ref OutputDataBuffer buffer, out int status)
    {
        status = 0;
        if (Output.Count > 0 && OutputType?.GetUInt64(MediaTypeAttributeKeys.FrameSize) != CodedSize) return new Result(StreamChange);
        return base.ProcessOutput(flags, count, ref buffer, out status);
    }
}

// Stand-in for the Vortice.MediaFoundation binding and Windows Media Foundation, which these
// machines do not have. It holds only the members that src/ calls, in the forms that src/ calls
// them. Its transforms are in StandInTransforms.cs, and the H.264 that they write and read is in
// StandInH264.cs.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Base of the stand-in's objects. Without COM an object is itself each interface that it
/// implements, and releasing it frees nothing unless it holds unmanaged memory.
/// </summary>
public class MFObject : IDisposable
{
    static long created;

    public IntPtr NativePointer { get; } = (IntPtr)Interlocked.Increment(ref created);

    public T QueryInterface<T>() => (T)(object)this;

    public virtual void Dispose() { }

    internal static SharpGenException Error(uint code) => new(new Result(code), null, null);
}

/// <summary>A GUID-keyed store of values; a bool is kept as a UINT32, as Media Foundation does.</summary>
public class IMFAttributes : MFObject
{
    const uint AttributeNotFound = 0xC00D36E6;
    readonly Dictionary<Guid, object> values = new();

    public Result Set<T>(Guid key, T value) where T : notnull
    {
        values[key] = value is bool flag ? (flag ? 1u : 0u) : value;
        return Result.Ok;
    }

    public Result GetUInt32(Guid key, out uint value)
    {
        value = values.TryGetValue(key, out var found) && found is uint number ? number : 0;
        return found is uint ? Result.Ok : new Result(AttributeNotFound);
    }

    public ulong GetUInt64(Guid key) => Get<ulong>(key);

    public Guid GetGUID(Guid key) => Get<Guid>(key);

    public string GetString(Guid key) => Get<string>(key);

    public byte[] GetBlob(Guid key) => Get<byte[]>(key);

    T Get<T>(Guid key) => values.TryGetValue(key, out var found) && found is T value ? value : throw Error(AttributeNotFound);
}

public sealed class IMFMediaType : IMFAttributes { }

/// <summary>Creates one stand-in transform on demand; ShutdownObject shuts it down.</summary>
public sealed class IMFActivate : IMFAttributes
{
    readonly Func<StandInTransform> create;
    StandInTransform? transform;

    internal IMFActivate(string name, Func<StandInTransform> create)
    {
        this.create = create;
        Set(TransformAttributeKeys.MftFriendlyNameAttribute, name);
    }

    public T ActivateObject<T>() => (T)(object)(transform ??= create());

    public void ShutdownObject()
    {
        transform?.Shutdown();
        transform = null;
    }
}

public sealed class ActivateCollection : List<IMFActivate>, IDisposable
{
    public void Dispose() { }
}

public sealed class IMFSample : MFObject
{
    readonly List<IMFMediaBuffer> buffers = new();

    public long SampleTime { get; set; }

    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => buffers.Add(buffer);

    /// <summary>One buffer is returned as it is; several are copied into a new one.</summary>
    public IMFMediaBuffer ConvertToContiguousBuffer() =>
        buffers.Count == 1 ? buffers[0] : IMFMediaBuffer.From(buffers.SelectMany(b => b.ToArray()).ToArray());
}

/// <summary>Unmanaged memory that Lock exposes and Dispose frees.</summary>
public sealed class IMFMediaBuffer : MFObject
{
    readonly int maxLength;
    IntPtr memory;

    internal IMFMediaBuffer(int maxLength)
    {
        this.maxLength = maxLength;
        memory = Marshal.AllocHGlobal(Math.Max(maxLength, 1));
    }

    public int CurrentLength { get; set; }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        buffer = memory;
        maxLength = this.maxLength;
        currentLength = CurrentLength;
    }

    public void Unlock() { }

    internal static IMFMediaBuffer From(byte[] data)
    {
        var buffer = new IMFMediaBuffer(data.Length);
        buffer.Write(data);
        return buffer;
    }

    internal byte[] ToArray()
    {
        var data = new byte[CurrentLength];
        Marshal.Copy(memory, data, 0, data.Length);
        return data;
    }

    /// <summary>Fills the buffer, or returns false when the data does not fit.</summary>
    internal bool Write(byte[] data)
    {
        if (data.Length > maxLength) return false;
        Marshal.Copy(data, 0, memory, data.Length);
        CurrentLength = data.Length;
        return true;
    }

    public override void Dispose()
    {
        Marshal.FreeHGlobal(memory);
        memory = IntPtr.Zero;
    }
}

public interface IMFMediaEventGenerator : IDisposable
{
    IMFMediaEvent GetEvent(uint flags);
}

public sealed class IMFMediaEvent : MFObject
{
    internal IMFMediaEvent(MediaEventType type) => EventType = type;

    public MediaEventType EventType { get; }

    public Result Status => Result.Ok;
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public IDisposable? Events;
}

public enum TMessageType { MessageNotifyBeginStreaming, MessageNotifyStartOfStream, MessageNotifyEndOfStream }

public enum ProcessOutputFlags { None }

public enum MediaEventType { METransformNeedInput, METransformHaveOutput }

public enum VideoInterlaceMode { Progressive = 2 }

/// <summary>
/// The stand-in's GUIDs are made from their names; they are not Media Foundation's values.
/// </summary>
static class StandInGuid
{
    public static Guid Of([CallerMemberName] string name = "") => new(MD5.HashData(Encoding.UTF8.GetBytes(name)));
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = StandInGuid.Of();
    public static readonly Guid VideoDecoder = StandInGuid.Of();
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = StandInGuid.Of();
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = StandInGuid.Of();
    public static readonly Guid NV12 = StandInGuid.Of();
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = StandInGuid.Of();
    public static readonly Guid Subtype = StandInGuid.Of();
    public static readonly Guid FrameSize = StandInGuid.Of();
    public static readonly Guid FrameRate = StandInGuid.Of();
    public static readonly Guid PixelAspectRatio = StandInGuid.Of();
    public static readonly Guid InterlaceMode = StandInGuid.Of();
    public static readonly Guid AvgBitrate = StandInGuid.Of();
    public static readonly Guid Mpeg2Profile = StandInGuid.Of();
    public static readonly Guid MpegSequenceHeader = StandInGuid.Of();
    public static readonly Guid DefaultStride = StandInGuid.Of();
}

public static class TransformAttributeKeys
{
    public static readonly Guid MftFriendlyNameAttribute = StandInGuid.Of();
    public static readonly Guid TransformAsync = StandInGuid.Of();
    public static readonly Guid TransformAsyncUnlock = StandInGuid.Of();
}

public static class MediaFactory
{
    const uint Hardware = 0x4, Synchronous = 0x1;

    public static Result MFStartup(bool lite) => Result.Ok;

    public static Result MFShutdown() => Result.Ok;

    public static IMFMediaType MFCreateMediaType() => new();

    public static IMFSample MFCreateSample() => new();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);

    /// <summary>
    /// H.264 encoders: the asynchronous one for the hardware flag, the synchronous one for the
    /// synchronous flag. H.264 decoders: the synchronous one. Nothing else is found.
    /// </summary>
    public static ActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? input, RegisterTypeInfo? output)
    {
        var found = new ActivateCollection();
        if (category == TransformCategoryGuids.VideoEncoder && output?.GuidSubtype == VideoFormatGuids.H264)
        {
            if ((flags & Hardware) != 0) found.Add(new("Stand-in H.264 encoder (asynchronous, no hardware)", () => new StandInEncoder(true)));
            if ((flags & Synchronous) != 0) found.Add(new("Stand-in H.264 encoder (synchronous)", () => new StandInEncoder(false)));
        }
        if (category == TransformCategoryGuids.VideoDecoder && input?.GuidSubtype == VideoFormatGuids.H264 && (flags & Synchronous) != 0)
            found.Add(new("Stand-in H.264 decoder", () => new StandInDecoder()));
        return found;
    }
}

using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Connect.VideoHost;

/// <summary>
/// Sets codec API values on a transform. Values go as a boxed uint (VT_UI4).
/// </summary>
sealed class CodecControl : IDisposable
{
    public const string LowLatencyMode = "9c27891a-ed7a-40e1-88e8-b22727a024ee";
    const string ForceKeyFrame = "398c1b98-8353-475a-9ef2-8f265d260345";

    readonly ICodecControl control;
    readonly bool wrapped;

    public CodecControl(IMFTransform transform)
    {
        // A transform that implements the codec API itself is used as it is; otherwise it is
        // reached through its COM wrapper, which Dispose releases.
        wrapped = transform is not ICodecControl;
        control = transform as ICodecControl ?? (ICodecControl)Marshal.GetObjectForIUnknown(transform.NativePointer);
    }

    public void LowLatency() => Marshal.ThrowExceptionForHR(SetValue(LowLatencyMode, 1u));

    /// <summary>
    /// Asks for the next frame to be a keyframe; false when the encoder refuses.
    /// </summary>
    public bool KeyFrame() => SetValue(ForceKeyFrame, 1u) >= 0;

    int SetValue(string key, uint value)
    {
        var guid = new Guid(key);
        object boxed = value;
        return control.SetValue(ref guid, ref boxed);
    }

    public void Dispose()
    {
        if (wrapped) Marshal.ReleaseComObject(control);
    }
}

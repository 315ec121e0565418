/*
 * Declares a COM codec-control interface whose methods return raw HRESULT codes rather than
 * throwing. Its values pass as VARIANTs through the object parameters, and its range and list
 * queries take caller-supplied pointers.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Connect.VideoHost;
[ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface ICodecControl
{
    [PreserveSig] int IsSupported(ref Guid key);
    [PreserveSig] int IsModifiable(ref Guid key);
    [PreserveSig] int GetParameterRange(ref Guid key, IntPtr min, IntPtr max, IntPtr step);
    [PreserveSig] int GetParameterValues(ref Guid key, IntPtr values, IntPtr count);
    [PreserveSig] int GetDefaultValue(ref Guid key, IntPtr value);
    [PreserveSig] int GetValue(ref Guid key, [MarshalAs(UnmanagedType.Struct)] out object value);
    [PreserveSig] int SetValue(ref Guid key, [MarshalAs(UnmanagedType.Struct)] ref object value);
}

/*
 * A late-bound COM entry point with one call, CreateReport. Profile may be omitted, and the result
 * comes back as a plain IDispatch object that the caller must use dynamically.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace mdsURSLib
{
    [ComImport]
    [Guid("F7CD1A7F-7AC2-473B-89EF-63A5404AF37D")]
    public interface IURSApplication
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateReport([In][Optional][MarshalAs(UnmanagedType.Struct)] object Profile);
    }

    [ComImport]
    [Guid("EA444E95-75D8-42FA-A1C5-4F115D48EEFF")]
    public interface URSApplication : IURSApplication
    {
    }
}

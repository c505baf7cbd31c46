using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OdaX
{
    /// <summary>
    /// TypeIdentifier makes this an embedded equivalent of the library interface. The GUID and
    /// DispIds must match the library exactly, and only the declared members can be called.
    /// </summary>
    [ComImport]
    [DefaultMember("Item")]
    [Guid("F4862476-4843-4E3B-AB28-B81F3AFC618C")]
    [TypeIdentifier]
    public interface IAcadBlock : IAcadObject, IEnumerable
    {
        [DispId(1536)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1536)] get; }

        /// <summary>
        /// DispId 0 is the default member, so indexing goes through Item. The index is passed as a
        /// VARIANT and can be a number or a name.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0)]
        AcadEntity Item([In] [MarshalAs(UnmanagedType.Struct)] object Index);
    }

    [ComImport]
    [Guid("CDE87ACC-18FE-4122-A35D-767A839C7962")]
    [TypeIdentifier]
    public interface IAcadDatabase
    {
        [DispId(1)]
        AcadModelSpace ModelSpace { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] [DispId(1)] get; }

        [DispId(3)]
        AcadBlocks Blocks { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] [DispId(3)] get; }
    }

    [ComImport]
    [Guid("8C5505D5-0BBD-472F-AF6F-709395BD3B29")]
    [TypeIdentifier]
    public interface IAcadObject
    {
        /// <summary>
        /// Check this before calling GetExtensionDictionary when the call should not create a
        /// dictionary that is absent.
        /// </summary>
        [DispId(1032)]
        bool HasExtensionDictionary { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1032)] get; }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1033)]
        [return: MarshalAs(UnmanagedType.Interface)]
        AcadDictionary GetExtensionDictionary();
    }
}

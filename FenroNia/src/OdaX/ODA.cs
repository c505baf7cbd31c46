/*
 * Declares COM interop interfaces over a drawing object model so that managed code can walk it.
 * The walk goes from a database to its model space or blocks, through the entities a block
 * enumerates, to an object's extension dictionary and the xrecords stored in it. Each interface is
 * tied to its COM type by its Guid attribute, and a cast of a COM object to that interface relies
 * on that tie.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OdaX
{
    /// <summary>
    /// The GUID and DispIds must match the library exactly, and only the declared members can be
    /// called.
    /// </summary>
    [ComImport]
    [DefaultMember("Item")]
    [Guid("F4862476-4843-4E3B-AB28-B81F3AFC618C")]
    public interface IAcadBlock : IAcadObject, IEnumerable
    {
        [DispId(1536)]
        int Count { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1536)] get; }

        /// <summary>
        /// The index is marshalled as a VARIANT, so it can be any boxed value, such as an int;
        /// DispId 0 makes this the default member that DefaultMember names.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0)]
        AcadEntity Item([In] [MarshalAs(UnmanagedType.Struct)] object Index);
    }

    [ComImport]
    [Guid("CDE87ACC-18FE-4122-A35D-767A839C7962")]
    public interface IAcadDatabase
    {
        [DispId(1)]
        AcadModelSpace ModelSpace { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] [DispId(1)] get; }

        [DispId(3)]
        AcadBlocks Blocks { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] [DispId(3)] get; }
    }

    [ComImport]
    [Guid("8C5505D5-0BBD-472F-AF6F-709395BD3B29")]
    public interface IAcadObject
    {
        /// <summary>
        /// Lets a caller test whether the object has an extension dictionary before calling
        /// GetExtensionDictionary.
        /// </summary>
        [DispId(1032)]
        bool HasExtensionDictionary { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1032)] get; }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1033)]
        [return: MarshalAs(UnmanagedType.Interface)]
        AcadDictionary GetExtensionDictionary();
    }

    [ComImport]
    [Guid("B4F93280-0813-4776-B588-8488A2135B64")]
    public interface AcadObject : IAcadObject
    {
        string Handle { get; }

        void Delete();
    }

    [ComImport]
    [Guid("277D8D24-FF14-4E39-9137-1AA6E96B6831")]
    public interface AcadEntity : AcadObject
    {
    }

    [ComImport]
    [Guid("2888A261-7EBA-4E07-9C85-85B40B242CC1")]
    public interface AcadBlockReference : AcadEntity
    {
        string Name { get; }

        /// <summary>
        /// Leads from a placed reference back to its database, and from there to its Blocks
        /// collection.
        /// </summary>
        AcadDatabase Database { get; }
    }

    /// <summary>
    /// Entries are reached by name or by index; a missing entry makes Item throw.
    /// </summary>
    [ComImport]
    [Guid("C830EF81-F4D7-4115-9845-43C64E52A109")]
    public interface AcadDictionary : AcadObject
    {
        int Count { get; }

        AcadObject Item(object Index);

        /// <summary>
        /// Item returns the record this adds as an AcadObject, so reading it back by keyword needs
        /// a cast to AcadXRecord.
        /// </summary>
        AcadXRecord AddXRecord(string Keyword);
    }

    [ComImport]
    [Guid("9BD60CB0-6264-4A16-89E9-F17C7801483B")]
    public interface AcadDictionaries
    {
        AcadObject Item(object Index);

        /// <summary>
        /// Item with the same name finds the added dictionary afterwards.
        /// </summary>
        AcadDictionary Add(string Name);
    }

    /// <summary>
    /// The data is a pair of parallel arrays: short type codes and their values; both are null for
    /// an empty record.
    /// </summary>
    [ComImport]
    [Guid("1DC252F0-94DC-46BA-A60D-28EB426011CE")]
    public interface AcadXRecord : AcadObject
    {
        string Name { get; }

        /// <summary>
        /// Both outputs arrive typed as object, so check each for null, then cast both to arrays
        /// and pair each code with the value at the same index.
        /// </summary>
        void GetXRecordData(out object XRecordDataType, out object XRecordDataValue);

        void SetXRecordData(object XRecordDataType, object XRecordDataValue);
    }

    [ComImport]
    [Guid("8B475A2D-0C4E-4E73-BC29-9F2E7CC4C770")]
    public interface AcadBlock : IAcadBlock
    {
    }

    [ComImport]
    [Guid("9BBE733E-BAFF-4456-9EAF-83E248ED9909")]
    public interface AcadBlocks
    {
        AcadBlock Item(object Index);
    }

    [ComImport]
    [Guid("7ABC6353-892B-40E7-BCF8-80CA0394A733")]
    public interface AcadModelSpace : IAcadBlock
    {
    }

    [ComImport]
    [Guid("4D275072-1034-4E7E-9C94-8F74362BC8C3")]
    public interface AcadDatabase : IAcadDatabase
    {
    }
}

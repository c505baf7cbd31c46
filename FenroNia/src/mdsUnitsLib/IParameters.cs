/*
 * COM interop interfaces for a tree of model elements. Each Element carries a parameter collection
 * and a collection of named child elements, and AddChild grows the tree. Parameters are name and
 * value strings, each with optional comments; they are written through SetParameter and read back
 * as parameter objects by Item or by enumeration.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace mdsUnitsLib
{
    [ComImport]
    [Guid("8A6EB6C1-813B-4B17-941C-2B05D5D1C499")]
    [DefaultMember("Item")]
    public interface IParameters : IEnumerable
    {
        /// <summary>
        /// The custom marshaler wraps the COM enumerator, fetched through the standard new-enum
        /// DispId -4, as a .NET IEnumerator so that foreach works over the parameters.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [DispId(-4)]
        new IEnumerator GetEnumerator();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0)]
        parameter Item([MarshalAs(UnmanagedType.Struct)] object Index);

        /// <summary>
        /// Both comment arguments are optional VARIANTs and may be left out in C#; the name and
        /// value go across as BSTRs.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void SetParameter([In][MarshalAs(UnmanagedType.BStr)] string Name, [In][MarshalAs(UnmanagedType.BStr)] string Value, [Optional][MarshalAs(UnmanagedType.Struct)] object Comment, [Optional][MarshalAs(UnmanagedType.Struct)] object ValueComment);

        /// <summary>
        /// Removes every parameter in the collection in one call.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        void DeleteAll();
    }

    [ComImport]
    [Guid("A1541473-EA8B-40CA-9489-0D9BF9E7FD7E")]
    public interface parameter
    {
        string Name { get; }

        string Value { get; }

        string Comment { get; }

        string ValueComment { get; }
    }

    /// <summary>
    /// A model element: its parameters and its named sub-elements.
    /// </summary>
    [ComImport]
    [Guid("D4B618B3-1184-4A4B-A4EB-164619B816FA")]
    public interface Element
    {
        string Name { get; }

        int ElementId { get; }

        IParameters Parameters { get; }

        IElements SubElements { get; }

        Element AddChild(string Name);
    }

    /// <summary>
    /// Sub-elements by name; Item and Remove throw for a missing name.
    /// </summary>
    [ComImport]
    [Guid("D77E0C99-A3C2-4F8D-9328-B7F75962ACAA")]
    public interface IElements : IEnumerable
    {
        int Count { get; }

        Element Item(object Index);

        void Remove(object Index);
    }
}

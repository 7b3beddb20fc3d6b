/*
 * COM interop declaration of a document property, exposing its name and its value through fixed
 * dispatch ids.
 */
namespace Microsoft.Office.Core
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Value is the default member, matching dispatch id 0, the COM default-value id.
    /// </summary>
    [ComImport, DefaultMember("Value"), TypeIdentifier, Guid("2DF8D04E-5BFA-101B-BDE5-00AA0044DE52")]
    public interface DocumentProperty
    {
        [DispId(3)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(3), LCIDConversion(0)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(3), LCIDConversion(0)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Marshaled as a VARIANT, so numbers, dates, strings and booleans all arrive as object.
        /// </summary>
        [DispId(0)]
        object Value { [MethodImpl(MethodImplOptions.InternalCall), LCIDConversion(0), DispId(0)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0), LCIDConversion(0)] [param: In, MarshalAs(UnmanagedType.Struct)] set; }
    }
}

/*
 * COM language settings interface whose indexer returns the numeric language ID for an
 * MsoAppLanguageID choice.
 */
namespace Microsoft.Office.Core
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, Guid("000C0353-0000-0000-C000-000000000046")]
    public interface LanguageSettings : _IMsoDispObj
    {
        [IndexerName("LanguageID"), DispId(1)]
        int this[[In] MsoAppLanguageID Id] { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] get; }
    }
}

/*
 * COM interface for the ribbon control that Office passes to each callback; it exposes only the
 * control's Id.
 */
namespace Microsoft.Office.Core
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("000C0395-0000-0000-C000-000000000046"), TypeIdentifier, ComImport]
    public interface IRibbonControl
    {
        [DispId(1)]
        string Id { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}

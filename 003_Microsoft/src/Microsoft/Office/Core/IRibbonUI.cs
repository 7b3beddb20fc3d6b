/*
 * COM ribbon handle whose Invalidate makes Office re-run the callbacks of every custom control.
 */
namespace Microsoft.Office.Core
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [TypeIdentifier, ComImport, Guid("000C03A7-0000-0000-C000-000000000046")]
    public interface IRibbonUI
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void Invalidate();
    }
}

/*
 * Document property value types; the explicit numbers 1 to 5 are what crosses COM, so they must
 * stay unchanged.
 */
namespace Microsoft.Office.Core
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoDocProperties")]
    public enum MsoDocProperties
    {
        msoPropertyTypeNumber = 1,
        msoPropertyTypeBoolean = 2,
        msoPropertyTypeDate = 3,
        msoPropertyTypeString = 4,
        msoPropertyTypeFloat = 5,
    }
}

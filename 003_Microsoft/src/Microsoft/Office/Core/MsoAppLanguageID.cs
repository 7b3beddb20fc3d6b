/*
 * Selects which language setting LanguageSettings returns; members are listed out of numeric
 * order, so the values are fixed explicitly.
 */
namespace Microsoft.Office.Core
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoAppLanguageID")]
    public enum MsoAppLanguageID
    {
        msoLanguageIDHelp = 3,
        msoLanguageIDInstall = 1,
        msoLanguageIDUI = 2,
        msoLanguageIDUIPrevious = 5,
        msoLanguageIDExeMode = 4,
    }
}

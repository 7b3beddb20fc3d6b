/*
 * Lists the four Office applications that a caller can name as a component.
 */
#region Using Directives

using System.Security.Permissions;

#endregion

namespace GettingOfficeVersion
{
    public enum OfficeComponent
    {
        Word,
        Excel,
        PowerPoint,
        Outlook
    }

}

/*
 * Holds process-wide static access points for the add-in instance, the Office tools factory and
 * the ribbon collection. ThisAddIn and Factory are write-once: the first assignment sticks, and
 * any later assignment throws NotSupportedException. Ribbons is built lazily from the factory's
 * ribbon factory, so Factory must be assigned before Ribbons is first read.
 */
namespace FenveNor
{
    using Microsoft.Office.Tools;
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using Microsoft.Office.Tools.Ribbon;

    [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
    internal sealed partial class Globals
    {
        private static Factory _factory;

        /// <summary>
        /// Private so the class is used only through its static members.
        /// </summary>
        private Globals()
        {
        }

        internal static FenveNor.ThisAddIn ThisAddIn
        {
            get
            {
                return _ThisAddIn;
            }
            set
            {
                if (_ThisAddIn == null)
                {
                    _ThisAddIn = value;
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
        }

        internal static Microsoft.Office.Tools.Factory Factory
        {
            get
            {
                return _factory;
            }
            set
            {
                if (_factory == null)
                {
                    _factory = value;
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
        }

        internal static FenveNor.ThisRibbonCollection Ribbons
        {
            get
            {
                if (_ThisRibbonCollection == null)
                {
                    // Cached after the first read; if _factory is still null here, this call
                    // throws a NullReferenceException.
                    _ThisRibbonCollection = new FenveNor.ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }
    }
}

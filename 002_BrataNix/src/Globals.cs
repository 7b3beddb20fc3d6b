namespace BrataNix
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;

    [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
    internal sealed partial class Globals
    {
        private static BrataNix.ThisAddIn _ThisAddIn;
        private static Microsoft.Office.Tools.Excel.ApplicationFactory _factory;

        /// <summary>
        /// Only static members, so no instance is ever created.
        /// </summary>
        private Globals()
        {
        }

        /// <summary>
        /// Can be assigned only once. A second assignment throws NotSupportedException, even with
        /// the same value. Assigning null leaves it open for a later assignment.
        /// </summary>
        internal static BrataNix.ThisAddIn ThisAddIn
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

        internal static Microsoft.Office.Tools.Excel.ApplicationFactory Factory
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
    }
}

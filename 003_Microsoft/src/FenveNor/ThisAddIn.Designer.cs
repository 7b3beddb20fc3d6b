namespace FenveNor {
    // The members Visual Studio generates beside ThisAddIn.cs for a PowerPoint add-in: the host
    // application, the task panes, the Globals fields and the ribbon collection.
    public sealed partial class ThisAddIn {
        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        internal Microsoft.Office.Interop.PowerPoint.Application Application;
    }

    internal sealed partial class Globals {
        private static FenveNor.ThisAddIn _ThisAddIn;
        private static FenveNor.ThisRibbonCollection _ThisRibbonCollection;
    }

    internal sealed partial class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase {
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory)
            : base(factory) {
        }
    }
}

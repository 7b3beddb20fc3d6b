/*
 * Drives one PowerPoint application object for the host's command session. Each command works on
 * the active presentation, or on the one named, and writes one line through Say. That line is
 * based on the application's state read again after the call, not on a return value. The
 * constructor reports application events and passes Quitted on to the base class's OnQuitted.
 * Methods that need a presentation get it from ActivePresentation, which writes its own message
 * when none is open, so callers only return on null.
 */
namespace OfficeHost
{
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.Office.Tools;
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>
    /// PowerPoint with the FenveNor add-in.
    /// </summary>
    public class PowerPointOffice : HostedOffice
    {
        /// <summary>
        /// Created in the constructor and kept for the object's lifetime; every command and the
        /// Application property use this one instance.
        /// </summary>
        private readonly PowerPoint.Application _application;

        public PowerPointOffice(TextWriter output) : base(output)
        {
            _application = new PowerPoint.Application();
            _application.WindowActivate += (pres, wn) => Say("event WindowActivate {0}", pres.Name);
            _application.WindowDeactivate += (pres, wn) => Say("event WindowDeactivate {0}", pres.Name);
            // Print writes no line of its own, so this handler is the only place printing shows up
            // in the output.
            _application.Printed += job => Say("printed {0}", job);
            // Passed to the base class's OnQuitted; after each command the session checks HasQuit
            // to decide whether to shut the add-in down.
            _application.Quitted += (sender, e) => OnQuitted();
        }

        public override object Application
        {
            get { return _application; }
        }

        public override string RibbonId
        {
            // The session passes this to the ribbon, which hands it to the add-in's GetCustomUI to
            // choose the ribbon XML for presentations.
            get { return "Microsoft.PowerPoint.Presentation"; }
        }

        public override bool HasQuit
        {
            get { return _application.HasQuit; }
        }

        public override EntryPoint CreateAddIn()
        {
            // Called once by the session's Load, which then runs the add-in's start-up steps in
            // order; the add-in receives this host as its second argument.
            return new FenveNor.ThisAddIn(new Factory(), this);
        }

        public override void Open(string path)
        {
            PowerPoint.Presentation pres = _application.Presentations.Open(path);
            // The result is judged by membership in a new snapshot of Presentations, so if the
            // returned presentation is not in the collection, it is reported as not open.
            Say(Presentations().Contains(pres) ? "opened {0}" : "{0} is not open", pres.Name);
        }

        public override void Activate(string name)
        {
            PowerPoint.Presentation[] presentations = Presentations().ToArray();
            // With no name, this picks the presentation after the active one and wraps round. For
            // [A, B, C] with B active, SkipWhile leaves [B, C], Skip(1) leaves [C] and Concat
            // gives [C, A, B, C], so C is chosen; with C active the tail is empty and A is chosen.
            // With no active presentation every item is skipped and the first is taken. A name
            // matches either the short name or the full path.
            PowerPoint.Presentation pres = string.IsNullOrEmpty(name)
                ? presentations.SkipWhile(p => p != _application.ActivePresentation).Skip(1).Concat(presentations).FirstOrDefault()
                : presentations.FirstOrDefault(p => p.Name == name || p.FullName == name);
            // Reached when the collection is empty or no name matches; the message shows the name
            // as given, which may be empty.
            if (pres == null)
            {
                Say("no presentation {0}", name);
                return;
            }
            pres.Window.Activate();
            Say("active {0}", pres.Name);
        }

        /// <summary>
        /// Double-clicks into the active slide and types (PowerPoint has no cells: the words are not
        /// used).
        /// </summary>
        public override void Edit(string where, string text)
        {
            PowerPoint.Presentation pres = ActivePresentation();
            if (pres != null)
            {
                // Success is read from the Saved flag afterwards: if it is still msoTrue, nothing
                // changed and the edit is reported as cancelled.
                pres.Edit();
                Say(pres.Saved == Microsoft.Office.Core.MsoTriState.msoFalse ? "edited {0}" : "editing {0} cancelled", pres.Name);
            }
        }

        public override void Save()
        {
            PowerPoint.Presentation pres = ActivePresentation();
            if (pres != null)
            {
                pres.Save();
                // Saved must be msoTrue after Save; any other tri-state value counts as not saved.
                Say(pres.Saved == Microsoft.Office.Core.MsoTriState.msoTrue ? "saved {0}" : "{0} not saved", pres.Name);
            }
        }

        public override void Print(string printer)
        {
            PowerPoint.Presentation pres = ActivePresentation();
            if (pres != null)
            {
                // With no printer name, the presentation's current printer is kept.
                if (!string.IsNullOrEmpty(printer))
                {
                    pres.PrintOptions.ActivePrinter = printer;
                }
                pres.PrintOut();
            }
        }

        public override void Close()
        {
            PowerPoint.Presentation pres = ActivePresentation();
            if (pres != null)
            {
                pres.Close();
                // If the presentation is still in the collection after Close, the close was
                // cancelled.
                Say(Presentations().Contains(pres) ? "closing {0} cancelled" : "closed {0}", pres.Name);
            }
        }

        public override void ListWindows()
        {
            foreach (PowerPoint.DocumentWindow window in _application.Windows)
            {
                // A star marks the windows of the active presentation.
                Say("{0}window \"{1}\" visible={2} file={3}", window.Presentation == _application.ActivePresentation ? "* " : "  ",
                    window.Caption, window.Visible, window.Presentation.FullName);
            }
            foreach (PowerPoint.ProtectedViewWindow window in _application.ProtectedViewWindows)
            {
                Say("  protected view file={0}", window.Presentation.FullName);
            }
            // Counts only normal document windows; the protected view windows listed above are not
            // included.
            Say("{0} window(s)", _application.Windows.Count);
        }

        public override void Quit()
        {
            _application.Quit();
            // HasQuit stays false when the quit did not go through; the session reads it again
            // after every command.
            if (!_application.HasQuit)
            {
                Say("quit cancelled: a presentation stays open");
            }
        }

        private System.Collections.Generic.List<PowerPoint.Presentation> Presentations()
        {
            // Copies the collection into a list at call time, so the Contains checks see the state
            // left by the preceding call.
            return _application.Presentations.Cast<PowerPoint.Presentation>().ToList();
        }

        private PowerPoint.Presentation ActivePresentation()
        {
            // Writes the message about a missing presentation itself; callers only test for null.
            if (_application.ActivePresentation == null)
            {
                Say("no presentation is open");
            }
            return _application.ActivePresentation;
        }
    }
}

/*
 * Drives one Word application object for the host's command session, in the same way as the
 * PowerPoint host. Each command works on the active document, or on the one named, and reports
 * through Say, based on the application's state read again after the call. Every lookup of the
 * active document goes through ActiveDocumentOrNull, which checks the document count first.
 * ActiveDocument adds the message that callers rely on. The constructor reports document and
 * window events and passes Quitted on to OnQuitted.
 */
namespace OfficeHost
{
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.Office.Tools;
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// Word with the HoGoWordAddIn add-in.
    /// </summary>
    public class WordOffice : HostedOffice
    {
        /// <summary>
        /// The one Word instance that every command and the Application property use.
        /// </summary>
        private readonly Word.Application _application;

        public WordOffice(TextWriter output) : base(output)
        {
            _application = new Word.Application();
            _application.DocumentChange += () => Say("event DocumentChange");
            _application.WindowActivate += (doc, wn) => Say("event WindowActivate {0}", doc.Name);
            _application.WindowDeactivate += (doc, wn) => Say("event WindowDeactivate {0}", doc.Name);
            // Passed to the base class's OnQuitted; the session then sees HasQuit and shuts the
            // add-in down.
            _application.Quitted += (sender, e) => OnQuitted();
        }

        public override object Application
        {
            get { return _application; }
        }

        public override string RibbonId
        {
            // Handed through the ribbon to the add-in's GetCustomUI to choose Word's ribbon XML.
            get { return "Microsoft.Word.Document"; }
        }

        public override bool HasQuit
        {
            get { return _application.HasQuit; }
        }

        public override EntryPoint CreateAddIn()
        {
            // The add-in receives Word's application factory and this host.
            return new HoGoWordAddIn.ThisAddIn(new Microsoft.Office.Tools.Word.ApplicationFactory(), this);
        }

        public override void Open(string path)
        {
            Word.Document doc = _application.Documents.Open(path);
            // Judged by whether the returned document is in a new snapshot of Documents.
            Say(Documents().Contains(doc) ? "opened {0}" : "{0} is not open", doc.Name);
        }

        public override void Activate(string name)
        {
            Word.Document[] documents = Documents().ToArray();
            // Read through the count-checked lookup, so an empty document list gives null rather
            // than an exception.
            Word.Document active = ActiveDocumentOrNull();
            // With no name, this moves to the document after the active one. For [A, B, C] with C
            // active, the tail is empty and Concat makes A the choice. With no active document,
            // SkipWhile drops everything and the first document is taken. A name matches the short
            // name or the full path.
            Word.Document doc = string.IsNullOrEmpty(name)
                ? documents.SkipWhile(d => d != active).Skip(1).Concat(documents).FirstOrDefault()
                : documents.FirstOrDefault(d => d.Name == name || d.FullName == name);
            if (doc == null)
            {
                Say("no document {0}", name);
                return;
            }
            doc.Activate();
            Say("active {0}", doc.Name);
        }

        /// <summary>
        /// Types the words given (all of them: Word has no cells) at the insertion point.
        /// </summary>
        public override void Edit(string where, string text)
        {
            Word.Document doc = ActiveDocument();
            if (doc != null)
            {
                // Joins the non-empty parts with a space, so "edit A1 hello" types "A1 hello";
                // with no words given, the word "edited" is typed so the document still changes.
                string typed = string.Join(" ", new[] { where, text }.Where(s => !string.IsNullOrEmpty(s)));
                _application.Selection.TypeText(typed.Length > 0 ? typed : "edited");
                Say("edited {0}", doc.Name);
            }
        }

        public override void Save()
        {
            Word.Document doc = ActiveDocument();
            if (doc != null)
            {
                doc.Save();
                // The message is based on the Saved flag after the call.
                Say(doc.Saved ? "saved {0}" : "{0} not saved", doc.Name);
            }
        }

        public override void Print(string printer)
        {
            Word.Document doc = ActiveDocument();
            if (doc != null)
            {
                if (!string.IsNullOrEmpty(printer))
                {
                    // Set on the application rather than the document, and nothing here sets it
                    // back, so later prints use it too.
                    _application.ActivePrinter = printer;
                }
                // PrintOut's result decides the message, which names the printer in effect after
                // any change above.
                Say(doc.PrintOut() ? "printed {0} on {1}" : "printing {0} on {1} cancelled", doc.Name, _application.ActivePrinter);
            }
        }

        public override void Close()
        {
            Word.Document doc = ActiveDocument();
            if (doc != null)
            {
                doc.Close();
                // If the document is still in the collection after Close, the close was cancelled.
                Say(Documents().Contains(doc) ? "closing {0} cancelled" : "closed {0}", doc.Name);
            }
        }

        public override void ListWindows()
        {
            // Read once, through the count-checked lookup, to mark the active document's windows
            // with a star.
            Word.Document active = ActiveDocumentOrNull();
            foreach (Word.Window window in _application.Windows)
            {
                Say("{0}window \"{1}\" visible={2} state={3} file={4}", window.Document == active ? "* " : "  ",
                    window.Caption, window.Visible, window.WindowState, window.Document.FullName);
            }
            Say("{0} window(s)", _application.Windows.Count);
        }

        public override void Quit()
        {
            _application.Quit();
            // HasQuit stays false when the quit does not go through.
            if (!_application.HasQuit)
            {
                Say("quit cancelled: a document stays open");
            }
        }

        private System.Collections.Generic.List<Word.Document> Documents()
        {
            // A snapshot taken at call time, used for the Contains checks after Open and Close.
            return _application.Documents.Cast<Word.Document>().ToList();
        }

        /// <summary>
        /// Word's ActiveDocument throws when no document is open.
        /// </summary>
        private Word.Document ActiveDocumentOrNull()
        {
            // Checks the count first, so the active document is requested only when one exists.
            return _application.Documents.Count > 0 ? _application.ActiveDocument : null;
        }

        private Word.Document ActiveDocument()
        {
            Word.Document doc = ActiveDocumentOrNull();
            if (doc == null)
            {
                // Writes the message about a missing document itself; callers only test for null.
                Say("no document is open");
            }
            return doc;
        }
    }
}

// Office stand-in (Microsoft.Office.Interop.PowerPoint): a plain replacement for PowerPoint's object
// model, only the members the PowerPoint add-in and the host example call. Presentations are the real
// .pptx files (see OfficeFile); windows are objects with a caption and visibility; the application
// events are raised when the host does what a user would (open, activate, edit, save, print, close,
// quit), on the thread that created the Application, as PowerPoint marshals its object model calls.
// PrintOut sends nothing to a printer: it records the job with the print options it was given.
namespace Microsoft.Office.Interop.PowerPoint
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using DocumentFormat.OpenXml.Packaging;
    using Microsoft.Office.Core;
    using Microsoft.Office.StandIn;

    public delegate void EApplication_WindowActivateEventHandler(Presentation Pres, DocumentWindow Wn);
    public delegate void EApplication_WindowDeactivateEventHandler(Presentation Pres, DocumentWindow Wn);
    public delegate void EApplication_PresentationBeforeSaveEventHandler(Presentation Pres, ref bool Cancel);
    public delegate void EApplication_PresentationBeforeCloseEventHandler(Presentation Pres, ref bool Cancel);
    public delegate void EApplication_PresentationCloseEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationCloseFinalEventHandler(Presentation Pres);
    public delegate void EApplication_WindowSelectionChangeEventHandler(Selection Sel);
    public delegate void EApplication_WindowBeforeDoubleClickEventHandler(Selection Sel, ref bool Cancel);

    public enum PpPrintOutputType
    {
        ppPrintOutputSlides = 1,
        ppPrintOutputTwoSlideHandouts = 2,
        ppPrintOutputThreeSlideHandouts = 3,
        ppPrintOutputFourSlideHandouts = 8,
    }

    public enum PpPrintColorType
    {
        ppPrintColor = 1,
        ppPrintBlackAndWhite = 2,
        ppPrintPureBlackAndWhite = 3,
    }

    public enum PpPrintHandoutOrder
    {
        ppPrintHandoutVerticalFirst = 1,
        ppPrintHandoutHorizontalFirst = 2,
    }

    public class Application
    {
        private readonly OfficeMainWindow _mainWindow;

        public Application()
        {
            _mainWindow = new OfficeMainWindow("PowerPoint");
            LanguageSettings = new OfficeLanguageSettings(CultureInfo.CurrentUICulture);
            Presentations = new Presentations(this);
            ProtectedViewWindows = new ProtectedViewWindows(this);
            Windows = new DocumentWindows(this);
            PrintJobs = new List<PrintJob>();
        }

        public event EApplication_WindowActivateEventHandler WindowActivate;
        public event EApplication_WindowDeactivateEventHandler WindowDeactivate;
        public event EApplication_PresentationBeforeSaveEventHandler PresentationBeforeSave;
        public event EApplication_PresentationBeforeCloseEventHandler PresentationBeforeClose;
        public event EApplication_PresentationCloseEventHandler PresentationClose;
        public event EApplication_PresentationCloseFinalEventHandler PresentationCloseFinal;
        public event EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;
        public event EApplication_WindowBeforeDoubleClickEventHandler WindowBeforeDoubleClick;

        /// <summary>
        /// Stand-in only: raised once PowerPoint has quit (presentations closed), for the host to
        /// unload the add-in and end.
        /// </summary>
        public event EventHandler Quitted;

        /// <summary>
        /// Stand-in only: raised with each job PrintOut records.
        /// </summary>
        public event Action<PrintJob> Printed;

        public string Version
        {
            get { return "16.0"; }
        }

        public OfficeLanguageSettings LanguageSettings { get; private set; }
        public Presentations Presentations { get; private set; }
        public ProtectedViewWindows ProtectedViewWindows { get; private set; }
        public DocumentWindows Windows { get; private set; }

        /// <summary>
        /// The presentation of the active window; null when none is open.
        /// </summary>
        public Presentation ActivePresentation { get; internal set; }

        /// <summary>
        /// Stand-in only: every PrintOut so far, with the options it printed with.
        /// </summary>
        public List<PrintJob> PrintJobs { get; private set; }

        /// <summary>
        /// Stand-in only: true once Quit has gone through.
        /// </summary>
        public bool HasQuit { get; private set; }

        /// <summary>
        /// Closes every presentation (one that stays open stops the quit) and leaves.
        /// </summary>
        public void Quit()
        {
            Call(() =>
            {
                if (HasQuit)
                {
                    return;
                }
                foreach (Presentation pres in Presentations.Items.ToList())
                {
                    pres.Close();
                }
                if (Presentations.Count == 0)
                {
                    HasQuit = true;
                    if (Quitted != null)
                    {
                        Quitted(this, EventArgs.Empty);
                    }
                }
            });
        }

        internal void Call(Action action)
        {
            _mainWindow.Call(action);
        }

        internal void Activate(Presentation pres)
        {
            if (ActivePresentation == pres)
            {
                return;
            }
            Presentation previous = ActivePresentation;
            ActivePresentation = pres;
            if (previous != null && WindowDeactivate != null)
            {
                WindowDeactivate(previous, previous.Window);
            }
            if (pres != null && WindowActivate != null)
            {
                WindowActivate(pres, pres.Window);
            }
        }

        internal void OnPrinted(PrintJob job)
        {
            PrintJobs.Add(job);
            if (Printed != null)
            {
                Printed(job);
            }
        }

        internal bool OnPresentationBeforeSave(Presentation pres)
        {
            bool cancel = false;
            if (PresentationBeforeSave != null)
            {
                PresentationBeforeSave(pres, ref cancel);
            }
            return cancel;
        }

        internal bool OnPresentationBeforeClose(Presentation pres)
        {
            bool cancel = false;
            if (PresentationBeforeClose != null)
            {
                PresentationBeforeClose(pres, ref cancel);
            }
            return cancel;
        }

        internal void OnPresentationClose(Presentation pres)
        {
            if (PresentationClose != null)
            {
                PresentationClose(pres);
            }
        }

        internal void OnPresentationCloseFinal(Presentation pres)
        {
            if (PresentationCloseFinal != null)
            {
                PresentationCloseFinal(pres);
            }
        }

        internal bool OnWindowBeforeDoubleClick(Selection sel)
        {
            bool cancel = false;
            if (WindowBeforeDoubleClick != null)
            {
                WindowBeforeDoubleClick(sel, ref cancel);
            }
            return cancel;
        }

        internal void OnWindowSelectionChange(Selection sel)
        {
            if (WindowSelectionChange != null)
            {
                WindowSelectionChange(sel);
            }
        }
    }

    public class Presentations : IEnumerable
    {
        private readonly Application _application;
        internal readonly List<Presentation> Items = new List<Presentation>();

        internal Presentations(Application application)
        {
            _application = application;
        }

        public int Count
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// Opens the file (or finds it when it is already open). With a window it is shown and
        /// activated; without one an open presentation's window is hidden. ReadOnly and Untitled
        /// are not used.
        /// </summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            Presentation pres = null;
            _application.Call(() =>
            {
                string fullName = Path.IsPathRooted(FileName) ? FileName : Path.GetFullPath(FileName);
                pres = Items.Find(p => p.FullName == fullName);
                if (pres == null)
                {
                    pres = new Presentation(_application, fullName, null);
                    Items.Add(pres);
                }
                pres.Window.Visible = WithWindow != MsoTriState.msoFalse;
                if (pres.Window.Visible)
                {
                    _application.Activate(pres);
                }
            });
            return pres;
        }

        internal void Add(Presentation pres)
        {
            Items.Add(pres);
            _application.Activate(pres);
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }
    }

    public class Presentation
    {
        private readonly Application _application;

        internal Presentation(Application application, string fullName, string password)
        {
            _application = application;
            FullName = fullName;
            Name = Path.GetFileName(fullName);
            Password = password;
            CustomDocumentProperties = new DocumentProperties();
            CustomXMLParts = new CustomXMLParts();
            OfficeFile.Load(fullName, CustomDocumentProperties, CustomXMLParts);
            using (PresentationDocument document = PresentationDocument.Open(fullName, false))
            {
                Slides = new Slides(document.PresentationPart.Presentation.SlideIdList == null ? 0 : document.PresentationPart.Presentation.SlideIdList.ChildElements.Count);
            }
            Window = new DocumentWindow(this) { Caption = Name, Visible = true };
            PrintOptions = new PrintOptions();
            Saved = MsoTriState.msoTrue;
        }

        public string FullName { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The password the file is opened with or given later; kept with the presentation (the
        /// stand-in writes no encrypted file).
        /// </summary>
        public string Password { get; set; }

        public dynamic CustomDocumentProperties { get; private set; }
        public CustomXMLParts CustomXMLParts { get; private set; }
        public MsoTriState Saved { get; set; }
        public Slides Slides { get; private set; }
        public PrintOptions PrintOptions { get; private set; }

        /// <summary>
        /// Stand-in only: the presentation's one window.
        /// </summary>
        public DocumentWindow Window { get; private set; }

        /// <summary>
        /// Raises PresentationBeforeSave; unless a handler cancels, writes the file.
        /// </summary>
        public void Save()
        {
            _application.Call(() =>
            {
                if (_application.OnPresentationBeforeSave(this))
                {
                    return;
                }
                OfficeFile.Save(FullName, CustomDocumentProperties, CustomXMLParts, null);
                Saved = MsoTriState.msoTrue;
            });
        }

        /// <summary>
        /// Records the job on the application with the print options as they stand: slides From to
        /// To (-1: first and last), Copies copies.
        /// </summary>
        public void PrintOut(int From = -1, int To = -1, string PrintToFile = "", int Copies = 0, MsoTriState Collate = MsoTriState.msoTriStateMixed)
        {
            _application.Call(() => _application.OnPrinted(new PrintJob
            {
                FullName = FullName,
                Printer = PrintOptions.ActivePrinter,
                OutputType = PrintOptions.OutputType,
                PrintColorType = PrintOptions.PrintColorType,
                FitToPage = PrintOptions.FitToPage,
                FrameSlides = PrintOptions.FrameSlides,
                HandoutOrder = PrintOptions.HandoutOrder,
                From = From == -1 ? 1 : From,
                To = To == -1 ? Slides.Count : To,
                PrintToFile = PrintToFile,
                Copies = Copies == 0 ? 1 : Copies,
                Collate = Collate,
            }));
        }

        /// <summary>
        /// Raises PresentationBeforeClose; unless a handler cancels, drops unsaved changes (as when
        /// the user answers Don't Save), raises PresentationClose, closes the window, activates the
        /// next presentation and raises PresentationCloseFinal.
        /// </summary>
        public void Close()
        {
            _application.Call(() =>
            {
                if (!_application.Presentations.Items.Contains(this) || _application.OnPresentationBeforeClose(this))
                {
                    return;
                }
                _application.OnPresentationClose(this);
                _application.Presentations.Items.Remove(this);
                if (_application.ActivePresentation == this)
                {
                    _application.Activate(_application.Presentations.Items.LastOrDefault(p => p.Window.Visible));
                }
                _application.OnPresentationCloseFinal(this);
            });
        }

        /// <summary>
        /// Stand-in only: the user double-clicks into a slide and types (WindowBeforeDoubleClick,
        /// then WindowSelectionChange), which leaves the presentation unsaved.
        /// </summary>
        public void Edit()
        {
            _application.Call(() =>
            {
                Selection selection = new Selection();
                if (_application.OnWindowBeforeDoubleClick(selection))
                {
                    return;
                }
                _application.OnWindowSelectionChange(selection);
                Saved = MsoTriState.msoFalse;
            });
        }

        internal void Activate()
        {
            _application.Call(() => _application.Activate(this));
        }
    }

    public class Slides
    {
        internal Slides(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }
    }

    public class PrintOptions
    {
        public PrintOptions()
        {
            ActivePrinter = string.Empty;
            OutputType = PpPrintOutputType.ppPrintOutputSlides;
            PrintColorType = PpPrintColorType.ppPrintColor;
            FitToPage = MsoTriState.msoFalse;
            FrameSlides = MsoTriState.msoFalse;
            HandoutOrder = PpPrintHandoutOrder.ppPrintHandoutVerticalFirst;
            PrintInBackground = MsoTriState.msoTrue;
        }

        public string ActivePrinter { get; set; }
        public PpPrintOutputType OutputType { get; set; }
        public PpPrintColorType PrintColorType { get; set; }
        public MsoTriState FitToPage { get; set; }
        public MsoTriState FrameSlides { get; set; }
        public PpPrintHandoutOrder HandoutOrder { get; set; }
        public MsoTriState PrintInBackground { get; set; }
    }

    /// <summary>
    /// Stand-in only: one recorded PrintOut.
    /// </summary>
    public class PrintJob
    {
        public string FullName { get; internal set; }
        public string Printer { get; internal set; }
        public PpPrintOutputType OutputType { get; internal set; }
        public PpPrintColorType PrintColorType { get; internal set; }
        public MsoTriState FitToPage { get; internal set; }
        public MsoTriState FrameSlides { get; internal set; }
        public PpPrintHandoutOrder HandoutOrder { get; internal set; }
        public int From { get; internal set; }
        public int To { get; internal set; }
        public string PrintToFile { get; internal set; }
        public int Copies { get; internal set; }
        public MsoTriState Collate { get; internal set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} on \"{1}\": slides {2}-{3}, {4} copies, {5}, {6}, fit {7}, frame {8}, {9}",
                Path.GetFileName(FullName), Printer, From, To, Copies, OutputType, PrintColorType, FitToPage, FrameSlides, HandoutOrder);
        }
    }

    public class DocumentWindow
    {
        internal DocumentWindow(Presentation presentation)
        {
            Presentation = presentation;
        }

        public Presentation Presentation { get; private set; }
        public string Caption { get; set; }
        public bool Visible { get; set; }

        public void Activate()
        {
            Presentation.Activate();
        }
    }

    /// <summary>
    /// The windows of the open presentations.
    /// </summary>
    public class DocumentWindows : IEnumerable
    {
        private readonly Application _application;

        internal DocumentWindows(Application application)
        {
            _application = application;
        }

        public int Count
        {
            get { return _application.Presentations.Items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _application.Presentations.Items.Select(p => p.Window).ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// What the user selected in a window; the add-in's handlers read nothing of it.
    /// </summary>
    public class Selection
    {
    }

    /// <summary>
    /// A presentation opened in Protected View: read-only and outside Presentations until Edit.
    /// </summary>
    public class ProtectedViewWindow
    {
        private readonly ProtectedViewWindows _owner;

        internal ProtectedViewWindow(ProtectedViewWindows owner, Presentation presentation)
        {
            _owner = owner;
            Presentation = presentation;
        }

        public Presentation Presentation { get; private set; }

        /// <summary>
        /// Moves the presentation into an editing window (activated) and closes this window.
        /// ModifyPassword is not used.
        /// </summary>
        public Presentation Edit(string ModifyPassword = "")
        {
            _owner.Application.Call(() =>
            {
                _owner.Items.Remove(this);
                _owner.Application.Presentations.Add(Presentation);
            });
            return Presentation;
        }
    }

    public class ProtectedViewWindows : IEnumerable
    {
        internal readonly List<ProtectedViewWindow> Items = new List<ProtectedViewWindow>();

        internal ProtectedViewWindows(Application application)
        {
            Application = application;
        }

        internal Application Application { get; private set; }

        public int Count
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// Opens the file in Protected View with its password. AddToMru is not used.
        /// </summary>
        public ProtectedViewWindow Open(string FileName, string ReadPassword = "", MsoTriState AddToMru = MsoTriState.msoFalse)
        {
            ProtectedViewWindow window = null;
            Application.Call(() =>
            {
                string fullName = Path.IsPathRooted(FileName) ? FileName : Path.GetFullPath(FileName);
                window = new ProtectedViewWindow(this, new Presentation(Application, fullName, ReadPassword));
                Items.Add(window);
            });
            return window;
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }
    }
}

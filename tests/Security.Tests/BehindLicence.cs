// Starts behind the licence check: an add-in in this process (Excel's BrataNix unless the Office
// is given, e.g. new BehindLicence(output => new WordOffice(output))), loaded into the Office
// stand-in by OfficeHost's own classes, with a protected document handed to its
// DocumentManager where RegisterUserAndLicense would have handed it (licence and key set, document
// tracked and queued for opening); no stored licence, setting or server answer is involved.
//
// Use (each instance is a fresh Office with the add-in; tests go in the collection, which runs alone):
//   [Collection(BehindLicence.Collection)]
//   using (BehindLicence excel = new BehindLicence())
//   {
//       IDocumentModel document = excel.Open(path, BehindLicence.License(keyBase16));  // returns once the decrypted copy is open
//       Task save = excel.Start(office => office.Save());      // an Office command; it may wait on a dialog
//       BehindLicence.Click(excel.Dialog("_saveConfirmingDialog"), "SaveBtn");
//       save.Wait();
//   }
// Members: Office (the host's ExcelOffice, WordOffice or PowerPointOffice: Open, Activate, Edit,
// Save, Print, Close), Start(command) (an Office command on its own task), ClickRibbon(id) (a
// ribbon click), OnOfficeThread(call) (a call on Office's main thread), Excel (the stand-in
// Application, for Excel), AddIn (the add-in,
// DocumentManager's OfficeInstance), Manager (its DocumentManager), Output (what the host printed),
// Enabled(id) (a ribbon control's state as Office asks it), Field<T>(name) / SetField(name, value)
// (DocumentManager's private fields), Dialog(field) (that DocumentManager form, once shown),
// WaitForForm(match) (any shown form, e.g. a message box), Text(form) (its message),
// Click(form, button) (a button by name or text), WaitUntil(condition, what), IsCaptureBlocked,
// ReadMetaData(path) and Decrypt(path, key) (a protected file read as the add-in reads it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using AddInCoreAPI;
using AddInCoreAPI.BusinessLogic;
using AddInCoreAPI.EncryptService;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Model;
using AddInCoreAPI.Utility;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Tools;
using OfficeHost;
using Xunit;
using Xunit.Sdk;
using Excel = Microsoft.Office.Interop.Excel;

namespace Security.Tests
{
    public sealed class BehindLicence : IDisposable
    {
        public const string Collection = "BehindLicence";

        /// <summary>
        /// The content key (Base16) the protected workbooks of these tests are made with.
        /// </summary>
        public const string Key = "F0E0D0C0B0A090807060504030201000";
        private const string Iv = "000102030405060708090A0B0C0D0E0F";

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        private readonly StringWriter _output = new StringWriter();
        private readonly Thread _thread;
        private Control _mainThread;
        private volatile bool _isEnded;

        /// <summary>
        /// The Office (Excel unless given) with its add-in loaded as OfficeHost loads it
        /// (constructor, Initialize, data bindings, Startup, ribbon and its onLoad), on an Office
        /// main thread of its own.
        /// </summary>
        public BehindLicence(Func<TextWriter, HostedOffice> newOffice = null)
        {
            Exception failure = null;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                try
                {
                    _mainThread = new Control();
                    _mainThread.CreateControl();
                    Office = newOffice != null ? newOffice(_output) : new ExcelOffice(_output);
                    // Office loads each add-in into an AppDomain of its own; here they share one,
                    // so the add-in's VSTO Globals (set once per AppDomain) start empty again.
                    foreach (Type addInType in new[] { typeof(BrataNix.ThisAddIn), typeof(HoGoWordAddIn.ThisAddIn), typeof(FenveNor.ThisAddIn) })
                    {
                        foreach (FieldInfo global in addInType.Assembly.GetType(addInType.Namespace + ".Globals").GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                        {
                            global.SetValue(null, null);
                        }
                    }
                    // So do the black-list checker and the helper's client (each start of which
                    // adds a ping loop) the add-in attaches to, and the checker's shared flags.
                    typeof(BlackListAddInChecker).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
                    MSOPServiceTests.NewClient();
                    BlackListAddInChecker.isOpenMessageBox = false;
                    BlackListAddInChecker.isRestartApplication = true;
                    EntryPoint addIn = Office.CreateAddIn();
                    addIn.Initialize(Office);
                    addIn.InitializeDataBindings();
                    addIn.FinishInitialization();
                    AddIn = (IBookEndOffice)addIn;
                    Ribbon = new Ribbon(addIn, Office.RibbonId, _output);
                    Manager = (DocumentManager)addIn.GetType().GetProperty("DocManager").GetValue(addIn);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                ready.Set();
                // Office's message loop, until Dispose ends it (under Mono, Application.ExitThread
                // ends only the first thread's Application.Run).
                while (failure == null && !_isEnded)
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(5);
                }
            }) { IsBackground = true };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            ready.Wait();
            if (failure != null)
            {
                throw new XunitException("the add-in did not start: " + failure);
            }
        }

        public HostedOffice Office { get; private set; }

        public Excel.Application Excel
        {
            get { return (Excel.Application)Office.Application; }
        }

        public IBookEndOffice AddIn { get; private set; }

        public DocumentManager Manager { get; private set; }

        public Ribbon Ribbon { get; private set; }

        /// <summary>
        /// What the host printed (Office events, ribbon answers).
        /// </summary>
        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        /// <summary>
        /// A licence as the server would grant it, with the content key (Base16) and its rights.
        /// </summary>
        public static DocumentLicense License(string keyBase16, bool editable = true, bool printable = true, bool unlockable = true)
        {
            return new DocumentLicense { Key = keyBase16, Editable = editable, Printable = printable, DecryptFileAllow = unlockable.ToString(), UserID = "user1", ExpiryDate = DateTime.Now.AddDays(1) };
        }

        /// <summary>
        /// Opens the protected file behind the licence check: the document is tracked as
        /// OpenDocument tracks it, Office opens the original (the add-in's WorkbookActivate starts
        /// the worker and the blocking), and the document goes to the open queue with the licence
        /// and its key, as RegisterUserAndLicense would send it. Returns once the decrypted copy is
        /// open.
        /// </summary>
        public IDocumentModel Open(string path, DocumentLicense license)
        {
            DocumentMetaData metaData = ReadMetaData(path);
            metaData.AESKeyForDecrypt = license.Key;
            license.ContentId = metaData.ContentId;
            IDocumentModel document = new DocumentModel
            {
                Name = Path.GetFileName(path),
                FullPath = path,
                IsActive = true,
                Status = StatusDocument.Waiting,
                Type = AddIn.GetDocumentType(),
                MetaData = metaData,
                License = license
            };
            lock (Field<object>("_lock"))
            {
                Field<List<IDocumentModel>>("_openingDocumentList").ForEach(doc => doc.IsActive = false);
                Field<List<IDocumentModel>>("_openingDocumentList").Add(document);
            }
            Office.Open(path);
            lock (Field<object>("_lock"))
            {
                Field<Queue<IDocumentModel>>("_openQueue").Enqueue(document);
            }
            WaitUntil(() => document.Status == StatusDocument.Opening, "the decrypted copy of " + path + " to open");
            return document;
        }

        /// <summary>
        /// Runs an Office command as the user does it; the stand-in carries it to Office's main
        /// thread. The task ends when the command has returned.
        /// </summary>
        public Task Start(Action<HostedOffice> command)
        {
            return Task.Factory.StartNew(() => command(Office), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Clicks the add-in's ribbon control on Office's main thread, as Office does; the task ends
        /// when the click has returned (it may wait on a dialog).
        /// </summary>
        public Task ClickRibbon(string controlId)
        {
            return Start(office => _mainThread.Invoke((MethodInvoker)(() => Ribbon.Click(controlId))));
        }

        /// <summary>
        /// Calls into the add-in on Office's main thread, as Office's own events do. The task ends
        /// when the call has returned.
        /// </summary>
        public Task<T> OnOfficeThread<T>(Func<T> call)
        {
            return Task.Factory.StartNew(() => (T)_mainThread.Invoke(call), TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// The state Office gives the ribbon control (the add-in's getEnabled), asked on Office's
        /// main thread.
        /// </summary>
        public bool Enabled(string controlId)
        {
            _mainThread.Invoke((MethodInvoker)(() => Ribbon.Enabled(controlId)));
            string line = Output.Split('\n').Last(l => l.StartsWith(controlId + " enabled="));
            return line.Trim().EndsWith("True");
        }

        /// <summary>
        /// Whether the core's capture block is on (CaptureBlock's own flag; the count it keeps in
        /// msoptcp.xml is reset whenever a ping finds no helper running).
        /// </summary>
        public static bool IsCaptureBlocked
        {
            get { return (bool)typeof(CaptureBlock).GetField("isStartCaptureBlock", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); }
        }

        public T Field<T>(string name)
        {
            return (T)typeof(DocumentManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Manager);
        }

        public void SetField(string name, object value)
        {
            typeof(DocumentManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Manager, value);
        }

        /// <summary>
        /// The DocumentManager form held in that field, once it is shown.
        /// </summary>
        public Form Dialog(string field)
        {
            Form form = Field<Form>(field);
            WaitUntil(() => Dialogs.IsShown(form), field + " to show");
            return form;
        }

        public static Form WaitForForm(Func<Form, bool> match)
        {
            Form found = null;
            WaitUntil(() => (found = Dialogs.OpenForms().FirstOrDefault(f => Dialogs.IsShown(f) && match(f))) != null, "a form to show");
            return found;
        }

        /// <summary>
        /// The form's message: its labels, or what a message box says.
        /// </summary>
        public static string Text(Form form)
        {
            FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return message != null ? (string)message.GetValue(form) : string.Join("\n", form.Controls.OfType<Label>().Select(l => l.Text));
        }

        /// <summary>
        /// Presses the button (by name or text) on the form's own thread, as a user's click.
        /// </summary>
        public static void Click(Form form, string button)
        {
            Button target = form.Controls.OfType<Button>().First(b => b.Name == button || b.Text.Replace("&", "") == button);
            form.Invoke((MethodInvoker)target.PerformClick);
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            DateTime end = DateTime.UtcNow + Timeout;
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    throw new XunitException("waited in vain for " + what);
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The metadata as the add-in reads it: the part named by BookendMetadataID.
        /// </summary>
        public static DocumentMetaData ReadMetaData(string path)
        {
            using (OpenXmlPackage file = TestDocuments.Open(path, false))
            {
                string id = file.GetPartsOfType<CustomFilePropertiesPart>().First().Properties.Elements<CustomDocumentProperty>().First(p => p.Name == "BookendMetadataID").InnerText;
                return new DocumentMetaData(ReadPart(file, id)) { MetaDataId = id };
            }
        }

        /// <summary>
        /// The content of the protected file, decrypted with the key (Base16) and the metadata's IV.
        /// </summary>
        public static byte[] Decrypt(string path, string keyBase16)
        {
            DocumentMetaData metaData = ReadMetaData(path);
            metaData.AESKeyForDecrypt = keyBase16;
            using (OpenXmlPackage file = TestDocuments.Open(path, false))
            {
                AESEncryptor encryptor = new AESEncryptor { KeyInByte = metaData.AESKeyInBytesForDecrypt, InitialVectorInByte = metaData.AESIVInBytesForDecrypt };
                return encryptor.Decrypt(Convert.FromBase64String(ReadPart(file, metaData.DataId)));
            }
        }

        /// <summary>
        /// Ends as Office does on quit: waits for a running save, closes the open documents
        /// (unchanged, so without asking, or answering Don't Save where the add-in asks), stops
        /// the add-in's screenshot check, and stops the helper (once Excel's add-in has started
        /// it, so that its ping loop goes idle) and
        /// shuts the DocumentManager down as the add-in's shutdown does (StopUpMSOPService,
        /// CloseBookendDocument, StopWorker, Shutdown). The rest of the add-in's shutdown is left out: it ends Office's process and
        /// kills its own EXCEL process.
        /// </summary>
        public void Dispose()
        {
            try
            {
                WaitUntil(() => !Manager.IsSavingOrUploadBackground(), "the background save to end");
                AddIn.isChangeContent = false;
                WaitUntil(() => AddIn.GetDocumentType() != DocumentType.Excel || typeof(MSOPServiceClient).GetField("PingWorker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(MSOPServiceClient.Instance()) != null, "the add-in's start of the helper to end");
                Task quit = Start(office => office.Quit());
                Form dontSave = Field<Form>("_dontSaveConfirmingDialog");
                DateTime end = DateTime.UtcNow + Timeout;
                while (!quit.Wait(20) && DateTime.UtcNow < end)
                {
                    // PowerPoint's add-in asks at each close of an editable copy, changed or not.
                    if (Dialogs.IsShown(dontSave))
                    {
                        Click(dontSave, "DontSaveBtn");
                    }
                }
                OnOfficeThread(() =>
                {
                    FieldInfo isStopcheckingInsertScreenShot = AddIn.GetType().GetField("isStopcheckingInsertScreenShot", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (isStopcheckingInsertScreenShot != null)
                    {
                        isStopcheckingInsertScreenShot.SetValue(AddIn, true);
                    }
                    MSOPServiceClient.Instance().StopUpMSOPService(AddIn.GetDocumentType());
                    Manager.CloseBookendDocument();
                    Manager.StopWorker();
                    Manager.Shutdown(AddIn.GetDocumentType());
                    return true;
                }).Wait(Timeout);
            }
            finally
            {
                _isEnded = true;
                _thread.Join(Timeout);
            }
        }

        /// <summary>
        /// A protected workbook (its cover says "cover") in a new folder, beside its plain content
        /// content.xlsx whose A1 holds the text, encrypted with Key.
        /// </summary>
        public static string NewProtectedWorkbook(string text, string serverHost, string name = "protected.xlsx")
        {
            return NewProtected(name, text, serverHost, TestDocuments.CreateWorkbook);
        }

        /// <summary>
        /// A protected document (its cover made by create(path, "cover")) in a new folder, beside
        /// its plain content made by create(content, text), encrypted with Key.
        /// </summary>
        public static string NewProtected(string name, string text, string serverHost, Action<string, string> create)
        {
            string folder = TestDocuments.NewFolder();
            string content = Path.Combine(folder, "content" + Path.GetExtension(name));
            string path = Path.Combine(folder, name);
            create(content, text);
            create(path, "cover");
            TestDocuments.Protect(path, File.ReadAllBytes(content), serverHost, BookendServerFixture.OwnerId, Key, Iv);
            return path;
        }

        private static string ReadPart(OpenXmlPackage file, string id)
        {
            CustomXmlPart part = file.GetAllParts().OfType<CustomXmlPart>().First(p => p.CustomXmlPropertiesPart.DataStoreItem.ItemId == id);
            using (Stream stream = part.GetStream())
            {
                return XDocument.Load(stream).Root.Element("data").Value;
            }
        }
    }

    [CollectionDefinition(BehindLicence.Collection, DisableParallelization = true)]
    public class BehindLicenceCollection
    {
    }
}

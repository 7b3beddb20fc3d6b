namespace OfficeHost
{
    using System;
    using System.IO;
    using Microsoft.Office.Tools;

    /// <summary>
    /// One Office application of the stand-in with its add-in: what the host asks of Excel, Word or
    /// PowerPoint. Each application adds a subclass and a case in Program.CreateOffice.
    /// </summary>
    public abstract class HostedOffice : IServiceProvider
    {
        protected HostedOffice(TextWriter output)
        {
            Output = output;
        }

        /// <summary>
        /// Raised once the application has quit (by the user or by the add-in).
        /// </summary>
        public event EventHandler Quitted;

        protected TextWriter Output { get; private set; }

        /// <summary>
        /// The stand-in's Application object, handed to the add-in through GetService.
        /// </summary>
        public abstract object Application { get; }

        /// <summary>
        /// The ribbon id Office passes to GetCustomUI.
        /// </summary>
        public abstract string RibbonId { get; }

        public abstract bool HasQuit { get; }

        /// <summary>
        /// The add-in, made through its VSTO constructor (factory and service provider).
        /// </summary>
        public abstract EntryPoint CreateAddIn();

        public abstract void Open(string path);

        /// <summary>
        /// Activates the document named (or the next one when no name is given).
        /// </summary>
        public abstract void Activate(string name);

        public abstract void Edit(string where, string text);

        public abstract void Save();

        public abstract void Print(string printer);

        public abstract void Close();

        public abstract void ListWindows();

        public abstract void Quit();

        public object GetService(Type serviceType)
        {
            return serviceType.IsInstanceOfType(Application) ? Application : null;
        }

        protected void OnQuitted()
        {
            if (Quitted != null)
            {
                Quitted(this, EventArgs.Empty);
            }
        }

        protected void Say(string format, params object[] args)
        {
            lock (Output)
            {
                Output.WriteLine(format, args);
                Output.Flush();
            }
        }
    }
}

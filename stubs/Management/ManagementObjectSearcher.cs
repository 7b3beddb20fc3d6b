// WMI stand-in (System.Management): Mono does not implement WMI, so this plain replacement answers the
// one query the PowerPoint add-in's print dialog makes, SELECT * FROM Win32_Printer, with the
// printers the machine's CUPS knows, as System.Drawing.Printing.PrinterSettings.InstalledPrinters
// lists them. Each printer has Name, Network (CUPS marks it remote: a queue on another server) and
// Local (every other queue). Only the members the add-in calls.
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing.Printing;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    public class ManagementPath
    {
        private readonly string _path;

        public ManagementPath(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The local machine's root\cimv2 namespace.
        /// </summary>
        public static ManagementPath DefaultPath
        {
            get { return new ManagementPath(@"\\.\root\cimv2"); }
        }
    }

    /// <summary>
    /// The local machine is the only scope; connecting to it always succeeds.
    /// </summary>
    public class ManagementScope
    {
        private readonly ManagementPath _path;

        public ManagementScope(ManagementPath path)
        {
            _path = path;
        }

        public void Connect()
        {
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    public class ManagementObjectSearcher
    {
        private const int CupsPrinterRemote = 0x0002;

        private readonly ManagementScope _scope;
        private readonly SelectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        /// <summary>
        /// Runs the query; only SELECT * FROM Win32_Printer is known, any other class is refused
        /// as WMI refuses an unknown class ("Invalid class").
        /// </summary>
        public ManagementObjectCollection Get()
        {
            if (!Regex.IsMatch(_query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+Win32_Printer\s*$", RegexOptions.IgnoreCase))
            {
                throw new ManagementException("Invalid class");
            }
            List<ManagementObject> printers = new List<ManagementObject>();
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                bool network = (GetPrinterType(name) & CupsPrinterRemote) != 0;
                printers.Add(new ManagementObject(new Dictionary<string, object> { { "Name", name }, { "Local", !network }, { "Network", network } }));
            }
            return new ManagementObjectCollection(printers);
        }

        /// <summary>
        /// The printer-type bits CUPS gives the queue (0 when CUPS does not know it).
        /// </summary>
        private static int GetPrinterType(string name)
        {
            IntPtr dest = cupsGetNamedDest(IntPtr.Zero, name, null);
            if (dest == IntPtr.Zero)
            {
                return 0;
            }
            try
            {
                CupsDest value = (CupsDest)Marshal.PtrToStructure(dest, typeof(CupsDest));
                int type;
                return int.TryParse(Marshal.PtrToStringAnsi(cupsGetOption("printer-type", value.NumOptions, value.Options)), out type) ? type : 0;
            }
            finally
            {
                cupsFreeDests(1, dest);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CupsDest
        {
            public IntPtr Name;
            public IntPtr Instance;
            public int IsDefault;
            public int NumOptions;
            public IntPtr Options;
        }

        [DllImport("libcups")]
        private static extern IntPtr cupsGetNamedDest(IntPtr http, string name, string instance);

        [DllImport("libcups")]
        private static extern IntPtr cupsGetOption(string name, int numOptions, IntPtr options);

        [DllImport("libcups")]
        private static extern void cupsFreeDests(int numDests, IntPtr dests);
    }
}

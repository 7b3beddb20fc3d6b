/*
 * Allows a single running instance through a named mutex, reads the service port from the first
 * argument and runs ServiceForm until it closes.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Gma.UserActivityMonitorDemo;

namespace MSOPService
{
    static class Program
    {
        /// <summary>
        /// Created with initial ownership requested; the zero-timeout WaitOne below decides whether
        /// this process goes on.
        /// </summary>
        static Mutex mutex = new Mutex(true, "{F6152F04-6C91-4857-9E8B-DD24F2924D25}");

        [STAThread]
        static void Main(string[] args)
        {
            // When another process already holds the mutex, WaitOne returns false at once and Main
            // exits without doing anything.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                // A missing argument throws IndexOutOfRangeException, and a non-numeric one throws
                // FormatException.
                int port = int.Parse(args[0]);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                
                Application.Run(new ServiceForm(port));
                mutex.ReleaseMutex();
            }
        }
    }
}

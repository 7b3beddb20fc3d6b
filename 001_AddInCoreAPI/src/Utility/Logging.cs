/*
 * Configures log4net once, on first use of Instance. It attaches a pattern layout and a
 * size-rolling file appender to the root of this assembly's repository at level All. After that,
 * every method hands its call straight to one logger.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace AddInCoreAPI.Utility
{
    /// <summary>
    /// The one logger of the add-ins and the MSOPService helper: a log4net rolling file under
    /// the user's application data folder (HoGoAddIn.2.02\Logs), shared by their processes.
    /// </summary>
    public class Logging
    {
        /// <summary>
        /// Guards lazy creation so two threads can't both run the constructor and attach two
        /// appenders, which would write every line twice.
        /// </summary>
        private static readonly object _lockInstance = new object();
        private static Logging _instance;
        private readonly ILog _log;

        private Logging()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Logging).Assembly);
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %appdomain - %message%newline%exception");
            // The layout and the appender each need ActivateOptions after their properties are
            // set, before they are used.
            layout.ActivateOptions();
            RollingFileAppender appender = new RollingFileAppender();
            appender.File = Path.Combine(Util.GetTempFolderPath(), "HoGoAddIn.2.02", "Logs", "HoGoAddIn.log");
            appender.AppendToFile = true;
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            // Rolls at 5MB and keeps 5 backups, so at most six files exist at once.
            appender.MaximumFileSize = "5MB";
            appender.MaxSizeRollBackups = 5;
            // MinimalLock opens and closes the file around each write, letting other processes
            // append between entries.
            appender.LockingModel = new FileAppender.MinimalLock();
            appender.Layout = layout;
            appender.ActivateOptions();
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = Level.All;
            // Marks the repository as configured so log4net treats this setup as complete.
            hierarchy.Configured = true;
            _log = LogManager.GetLogger(typeof(Logging));
        }

        public static Logging Instance
        {
            get
            {
                lock (_lockInstance)
                {
                    return _instance ?? (_instance = new Logging());
                }
            }
        }

        public void Debug(string message)
        {
            _log.Debug(message);
        }

        public void Info(string message)
        {
            _log.Info(message);
        }

        public void Warn(string message)
        {
            _log.Warn(message);
        }

        public void Warn(string message, Exception exception)
        {
            _log.Warn(message, exception);
        }

        public void Error(string message)
        {
            _log.Error(message);
        }

        /// <summary>
        /// Uses the exception's message as the log text, so a null exception throws here.
        /// </summary>
        public void Error(Exception exception)
        {
            _log.Error(exception.Message, exception);
        }

        public void Error(string message, Exception exception)
        {
            _log.Error(message, exception);
        }
    }
}

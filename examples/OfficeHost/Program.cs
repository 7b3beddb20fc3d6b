/*
 * Runs one Office application with its add-in as a command-line process. Main picks the
 * application from the first argument, then a Session loads the add-in and feeds it commands. A
 * background thread reads standard input: it handles dialog commands at once and queues everything
 * else, posting each to the main thread, where RunNext runs commands one at a time. When Office
 * quits, an empty command is queued. RunNext then sees HasQuit, shuts the add-in down and ends the
 * message loop, after which Main exits the process.
 */
namespace OfficeHost
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Office.Tools;

    /// <summary>
    /// Does Office's part for one add-in: OfficeHost excel|word|powerpoint [FILE...], then one command
    /// a line on standard input (see Help).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed on wrong usage and for any unknown verb; dialogs, press and type are handled on
        /// the reader thread, and the rest go through Execute.
        /// </summary>
        private const string Help = "commands: open FILE | activate [NAME] | edit [CELL [TEXT]] | save | print [PRINTER] | close"
            + " | click CONTROL_ID | enabled CONTROL_ID | ribbon | windows | dialogs | press BUTTON | type FIELD TEXT | quit";

        /// <summary>
        /// Makes the main thread a single-threaded COM apartment; the application object and the
        /// control used as the invoke target are both created on it.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The add-ins' texts are Japanese or English whatever the terminal's locale.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            // A missing or unknown application name leaves office null, and Main exits with code 2
            // after printing the usage text.
            HostedOffice office = args.Length > 0 ? CreateOffice(args[0], Console.Out) : null;
            if (office == null)
            {
                Console.Error.WriteLine("usage: OfficeHost excel|word|powerpoint [FILE...]");
                Console.Error.WriteLine(Help);
                return 2;
            }
            // Blocks until the session ends its message loop; the remaining arguments are files,
            // opened after the add-in loads.
            new Session(office, Console.Out).Run(args.Skip(1), Console.In);
            // Office's process ends here, and with it whatever threads the add-in left running.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// The Office application with its add-in, by name.
        /// </summary>
        public static HostedOffice CreateOffice(string name, TextWriter output)
        {
            // Case-insensitive, so EXCEL and Excel both give ExcelOffice; any other name gives
            // null for Main to report.
            switch (name.ToLowerInvariant())
            {
                case "excel":
                    return new ExcelOffice(output);
                case "word":
                    return new WordOffice(output);
                case "powerpoint":
                    return new PowerPointOffice(output);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Runs the Office commands one after another on Office's main thread (the thread that made
        /// the application); dialog commands are answered at once, since a dialog may be holding up
        /// the command that opened it.
        /// </summary>
        public class Session
        {
            private readonly HostedOffice _office;
            private readonly TextWriter _output;
            /// <summary>
            /// Filled from the reader thread and drained on the main thread; enqueue and dequeue
            /// happen under a lock on the queue itself.
            /// </summary>
            private readonly Queue<string> _commands = new Queue<string>();
            /// <summary>
            /// Used only for BeginInvoke: its handle makes posted calls run on the thread that
            /// called Run.
            /// </summary>
            private Control _mainThread;
            private EntryPoint _addIn;
            private Ribbon _ribbon;
            private Dialogs _dialogs;
            /// <summary>
            /// Set while a command runs, so that a RunNext called again from a message loop inside
            /// that command returns without starting another.
            /// </summary>
            private bool _isRunning;
            /// <summary>
            /// Set by Shutdown; from then on RunNext runs no further command.
            /// </summary>
            private bool _isEnded;

            public Session(HostedOffice office, TextWriter output)
            {
                _office = office;
                _output = output;
            }

            public void Run(IEnumerable<string> files, TextReader input)
            {
                // The handle must exist before the first Enqueue posts to it, and CreateControl
                // creates it on this thread.
                _mainThread = new Control();
                _mainThread.CreateControl();
                _dialogs = new Dialogs(_output);
                // An empty command does nothing in Execute, but it makes RunNext run and see
                // HasQuit, which starts the shutdown.
                _office.Quitted += (sender, e) => Enqueue(string.Empty);
                // Queued first, so the add-in and its ribbon exist before files from the command
                // line open and before any typed command runs.
                Enqueue("load");
                foreach (string file in files)
                {
                    Enqueue("open " + file);
                }
                // A background thread, so it does not keep the process alive once the message loop
                // ends.
                Thread reader = new Thread(() => Read(input)) { IsBackground = true };
                reader.Start();
                // Pumps messages, and with them the posted commands, until Shutdown calls
                // ExitThread.
                System.Windows.Forms.Application.Run();
            }

            private void Read(TextReader input)
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    // Splits into at most three words, so for type the third word keeps the rest
                    // of the line: "type Name John Smith" gives field Name and text "John Smith".
                    string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    string verb = words.Length > 0 ? words[0].ToLowerInvariant() : string.Empty;
                    // Dialog commands bypass the queue, because the main thread may be held inside
                    // the dialog that the running command opened.
                    if (verb == "dialogs")
                    {
                        _dialogs.List();
                    }
                    else if (verb == "press" && words.Length > 1)
                    {
                        // Takes everything after the verb, inner spaces included: "press  Save As"
                        // gives "Save As".
                        _dialogs.Press(line.Trim().Substring(words[0].Length).Trim());
                    }
                    else if (verb == "type" && words.Length > 2)
                    {
                        _dialogs.Type(words[1], words[2]);
                    }
                    else if (verb.Length > 0)
                    {
                        // Blank lines never get here; a press or type line missing its arguments
                        // does, and Execute answers it with Help.
                        Enqueue(line.Trim());
                    }
                }
                // End of input quits Office; if the quit goes through, the add-in is shut down.
                Enqueue("quit");
            }

            private void Enqueue(string command)
            {
                lock (_commands)
                {
                    _commands.Enqueue(command);
                }
                // Each command posts one RunNext, but the call that runs may take an earlier
                // command; the order comes from the queue, not from the posts.
                _mainThread.BeginInvoke((MethodInvoker)RunNext);
            }

            /// <summary>
            /// Runs the next command unless one is still running (a dialog's message loop may call
            /// this again); what an Office quit leaves is the add-in's shutdown.
            /// </summary>
            private void RunNext()
            {
                string command;
                lock (_commands)
                {
                    // Checked and set inside the lock, so two RunNext calls can never both take a
                    // command.
                    if (_isRunning || _isEnded || _commands.Count == 0)
                    {
                        return;
                    }
                    command = _commands.Dequeue();
                    _isRunning = true;
                }
                try
                {
                    Execute(command);
                }
                catch (Exception ex)
                {
                    // A failing command is reported with the whole exception, and the session
                    // carries on.
                    Say("{0} failed: {1}", command, ex);
                }
                finally
                {
                    // Cleared even after an exception; otherwise every later command would be
                    // refused.
                    _isRunning = false;
                }
                // Checked after every command, not only after quit, because the quit event reaches
                // this point through an empty command.
                if (_office.HasQuit)
                {
                    Shutdown();
                }
                else if (_commands.Count > 0)
                {
                    // Posted again because posts that arrived while a command ran returned without
                    // doing anything; without this, a queued command would wait for the next input
                    // line.
                    _mainThread.BeginInvoke((MethodInvoker)RunNext);
                }
            }

            private void Execute(string command)
            {
                // Splits off the verb; the argument is the trimmed rest of the line, or null when
                // there is none.
                string[] words = command.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                string verb = words.Length > 0 ? words[0].ToLowerInvariant() : string.Empty;
                string argument = words.Length > 1 ? words[1].Trim() : null;
                switch (verb)
                {
                    // The empty command queued by the quit event.
                    case "":
                        break;
                    case "load":
                        Load();
                        break;
                    case "open":
                        _office.Open(argument);
                        break;
                    case "activate":
                        _office.Activate(argument);
                        break;
                    case "edit":
                        // "edit A1 hello world" gives A1 and "hello world"; edit alone gives null
                        // for both.
                        string[] cellText = (argument ?? string.Empty).Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        _office.Edit(cellText.FirstOrDefault(), cellText.Skip(1).FirstOrDefault());
                        break;
                    case "save":
                        _office.Save();
                        break;
                    case "print":
                        _office.Print(argument);
                        break;
                    case "close":
                        _office.Close();
                        break;
                    case "click":
                        // _ribbon is set by Load, which the queue runs first.
                        _ribbon.Click(argument);
                        break;
                    case "enabled":
                        _ribbon.Enabled(argument);
                        break;
                    case "ribbon":
                        _ribbon.Show();
                        break;
                    case "windows":
                        _office.ListWindows();
                        break;
                    case "quit":
                        _office.Quit();
                        break;
                    default:
                        Say(Help);
                        break;
                }
            }

            /// <summary>
            /// Loads the add-in as Office does: its constructor, Initialize, InitializeDataBindings,
            /// FinishInitialization (Startup), then its ribbon and the ribbon's onLoad.
            /// </summary>
            private void Load()
            {
                // The steps run in the order given above; the ribbon is built only after Startup
                // has run.
                _addIn = _office.CreateAddIn();
                _addIn.Initialize(_office);
                _addIn.InitializeDataBindings();
                _addIn.FinishInitialization();
                Say("add-in {0} started", _addIn.GetType().FullName);
                _ribbon = new Ribbon(_addIn, _office.RibbonId, _output);
                Say("ribbon loaded");
            }

            private void Shutdown()
            {
                // Set before the add-in's shutdown, so no queued command runs during or after it.
                _isEnded = true;
                try
                {
                    _addIn.OnShutdown();
                    Say("add-in shut down");
                }
                catch (Exception ex)
                {
                    // A failing shutdown is reported, and the message loop still ends.
                    Say("add-in shutdown failed: {0}", ex);
                }
                // Ends Application.Run inside Run, which returns to Main, and Main then exits the
                // process.
                System.Windows.Forms.Application.ExitThread();
            }

            private void Say(string format, params object[] args)
            {
                // Locked because the reader thread and the main thread both write, and Ribbon
                // locks the same writer object; flushed so each line appears at once through a
                // pipe.
                lock (_output)
                {
                    _output.WriteLine(format, args);
                    _output.Flush();
                }
            }
        }
    }
}

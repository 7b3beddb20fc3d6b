using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit.Sdk;

namespace Security.Tests
{
    /// <summary>
    /// Runs the host example (OfficeHost.exe, built beside the tests) under Mono with a home folder
    /// of its own (so the add-in's settings, licences and temp copies start empty), sends it
    /// commands and waits for what it prints.
    /// </summary>
    public sealed class OfficeHostProcess : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly StringBuilder _output = new StringBuilder();

        public OfficeHostProcess(string application, string language, params string[] files)
        {
            Home = TestDocuments.NewFolder();
            string arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OfficeHost.exe") + "\" " + application;
            foreach (string file in files)
            {
                arguments += " \"" + file + "\"";
            }
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LANG"] = language;
            start.EnvironmentVariables["LC_ALL"] = language;
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    _lines.Add(e.Data);
                }
            };
            // Mono's own messages (a crash among them) go to standard error; a failure shows them.
            _process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    _lines.Add("stderr: " + e.Data);
                }
            };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// The process's home folder; the add-in keeps its files under .config in it.
        /// </summary>
        public string Home { get; private set; }

        public void Send(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// The first line from now on that contains the text; fails with all it printed after two
        /// minutes without one (a loaded machine can take over a minute for a step).
        /// </summary>
        public string WaitFor(string text)
        {
            DateTime end = DateTime.UtcNow.AddMinutes(2);
            string line;
            while (_lines.TryTake(out line, TimeSpan.FromTicks(Math.Max(0, (end - DateTime.UtcNow).Ticks))))
            {
                _output.AppendLine(line);
                if (line.Contains(text))
                {
                    return line;
                }
            }
            throw new XunitException("OfficeHost did not print \"" + text + "\"" + (_process.HasExited ? " and ended with " + _process.ExitCode : string.Empty) + "; it printed:\n" + _output);
        }

        public int WaitForExit()
        {
            if (!_process.WaitForExit(60000))
            {
                throw new XunitException("OfficeHost did not end; it printed:\n" + _output);
            }
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.Dispose();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// One window at a time: the single-instance pipe is per user.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PicView.Tests
{
    /// <summary>
    /// The built PicView.exe run with mono as a process of its own, with a fresh data folder and
    /// stubs/shell first on PATH; the test plays the page over its standard input and output.
    /// </summary>
    sealed class App : IDisposable
    {
        static readonly string Root = FindRoot();
        public static readonly string Exe = Path.Combine(Root, "src", "bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "PicView.exe");

        public readonly Process Process;
        /// <summary>XDG_DATA_HOME of the process; PicView's data folder is DataHome/PicView.</summary>
        public readonly string DataHome;
        readonly List<string> output = new List<string>();
        readonly List<string> errors = new List<string>();
        readonly StreamWriter input;
        int read;

        public App(string path, string dataHome = null)
        {
            DataHome = dataHome ?? NewFolder();
            Process = Start(path, DataHome);
            Process.OutputDataReceived += delegate(object o, DataReceivedEventArgs e) { Add(output, e.Data); };
            Process.ErrorDataReceived += delegate(object o, DataReceivedEventArgs e) { Add(errors, e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            input = new StreamWriter(Process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        /// <summary>Starts PicView.exe [path] without reading its output.</summary>
        public static Process Start(string path, string dataHome)
        {
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\"" + (path == null ? "" : " \"" + path + "\""))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "shell") + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(info);
        }

        /// <summary>Starts PicView, waits for the page load, answers ready and waits for the settings.</summary>
        public static App Ready(string path, string dataHome = null)
        {
            var app = new App(path, dataHome);
            app.WaitFor("^navigate ");
            app.Send("ready");
            app.WaitFor("\"type\":\"settings\"");
            return app;
        }

        public void Send(string line)
        {
            input.WriteLine(line);
        }

        /// <summary>The next output line, after those already taken, that matches the pattern.</summary>
        public string WaitFor(string pattern)
        {
            return Take(output, pattern, ref read);
        }

        /// <summary>A line of standard error that matches the pattern.</summary>
        public string WaitForError(string pattern)
        {
            int from = 0;
            return Take(errors, pattern, ref from);
        }

        public bool Exited(int milliseconds = 10000)
        {
            return Process.WaitForExit(milliseconds);
        }

        static void Add(List<string> lines, string line)
        {
            if (line == null) return;
            lock (lines)
            {
                lines.Add(line);
                Monitor.PulseAll(lines);
            }
        }

        static string Take(List<string> lines, string pattern, ref int from)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            lock (lines)
            {
                while (true)
                {
                    for (; from < lines.Count; from++)
                        if (Regex.IsMatch(lines[from], pattern)) return lines[from++];
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(lines, left))
                        throw new TimeoutException("No line matches " + pattern + "; output:\n" + string.Join("\n", lines));
                }
            }
        }

        public void Dispose()
        {
            try
            {
                if (!Process.HasExited) Process.Kill();
                Process.WaitForExit(5000);
            }
            catch (InvalidOperationException) { }
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "picview-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A new folder holding the named files, each with a few bytes of its own.</summary>
        public static string Folder(params string[] names)
        {
            string dir = NewFolder();
            foreach (string name in names)
            {
                string file = Path.Combine(dir, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, name);
            }
            return dir;
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "PicView.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}

using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace PicView
{
    /// <summary>
    /// One window per user: a later launch hands its path over a named pipe to the running one.
    /// </summary>
    internal static class SingleInstance
    {
        /// <summary>
        /// Serves the pipe on a background thread, one connection after another; each brings one
        /// line, the path or an empty one, to the action.
        /// </summary>
        public static void Listen(string channel, Action<string> onPath)
        {
            var thread = new Thread(delegate()
            {
                while (true)
                {
                    try
                    {
                        using (var pipe = new NamedPipeServerStream(channel, PipeDirection.In))
                        {
                            pipe.WaitForConnection();
                            string line = new StreamReader(pipe, Encoding.UTF8).ReadLine();
                            onPath(line ?? "");
                        }
                    }
                    catch (IOException) { Thread.Sleep(200); }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>True when a running window took the path.</summary>
        public static bool Send(string channel, string path)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", channel, PipeDirection.Out))
                {
                    pipe.Connect(500);
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false));
                    writer.WriteLine(path ?? "");
                    writer.Flush();
                    return true;
                }
            }
            catch (Exception) { return false; }
        }
    }
}

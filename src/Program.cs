using System;
using System.IO;
using System.Windows.Forms;

namespace PicView
{
    static class Program
    {
        /// <summary>
        /// PicView.exe [folder|file]: hands the path to a running window, or opens a window of its
        /// own.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PicView");
            var settings = new Settings(Path.Combine(dataDir, "settings.json"));
            string path = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
            string channel = "PicView-" + Environment.UserName;
            if (SingleInstance.Send(channel, path)) return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(dataDir, settings, path, channel));
        }
    }
}

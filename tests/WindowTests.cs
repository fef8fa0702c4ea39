/*
 * Exercises the window's jobs: navigation, drop, the open dialog, delete, fullscreen and close,
 * the clipboard, served data addresses and language. Shown waits for the next show message and
 * returns its name. Answer and Run drive a native dialog through xdotool once the page has set its
 * title, and FromClipboard reads what copy commands left on the clipboard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PicView.Tests
{
    /// <summary>The window's own jobs, with the test playing the page.</summary>
    public class WindowTests
    {
        static string Shown(App app)
        {
            // Only the first "name" field of the show message is taken.
            return Regex.Match(app.WaitFor("\"type\":\"show\""), "\"name\":\"([^\"]*)\"").Groups[1].Value;
        }

        [Fact]
        public void Browse()
        {
            string dir = App.Folder("a.jpg", "b.jpg", "c.jpg");
            using (var app = App.Ready(dir))
            {
                Assert.Equal("a.jpg", Shown(app));
                app.Send("nav:1");
                Assert.Equal("b.jpg", Shown(app));
                app.Send("nav:-1");
                Assert.Equal("a.jpg", Shown(app));
                // With wrap off, stepping back from the first file gives an edge message with end
                // false and no show, while "nav:-1:wrap" wraps anyway to c.jpg; stepping on from
                // the last gives end true.
                app.Send("set:wrap=0");
                app.Send("nav:-1");
                app.WaitFor("^{\"type\":\"edge\",\"end\":false}$");
                app.Send("nav:-1:wrap");
                Assert.Equal("c.jpg", Shown(app));
                app.Send("nav:1");
                app.WaitFor("^{\"type\":\"edge\",\"end\":true}$");
                app.Send("first");
                Assert.Equal("a.jpg", Shown(app));
                app.Send("last");
                Assert.Equal("c.jpg", Shown(app));
                string current = "c.jpg";
                // Each of six random picks must differ from the file shown before it.
                for (int i = 0; i < 6; i++)
                {
                    app.Send("random");
                    string next = Shown(app);
                    Assert.NotEqual(current, next);
                    current = next;
                }
                app.Send("first");
                Shown(app);
                // b.jpg vanishes from disk behind the app, so the step from a.jpg must land on
                // c.jpg.
                File.Delete(Path.Combine(dir, "b.jpg"));
                app.Send("nav:1");
                Assert.Equal("c.jpg", Shown(app));
            }
        }

        [Fact]
        public void DropOpensTheFileAndItsFolder()
        {
            string other = App.Folder("x.jpg", "y.jpg");
            using (var app = App.Ready(App.Folder("a.jpg")))
            {
                Shown(app);
                app.Send("drop\t" + Path.Combine(other, "y.jpg"));
                Assert.Equal("y.jpg", Shown(app));
                // The drop also opens y.jpg's folder, where it sits at index 1 of 2.
                app.WaitFor("^{\"type\":\"meta\",\"seq\":2,\"index\":1,\"count\":2,");
            }
        }

        /// <summary>Types the text, if any, and Return into the window titled so, once it shows, with xdotool.</summary>
        static void Answer(string title, string text)
        {
            string window = "";
            // Polls up to 100 times, 100 ms apart, for a window whose name matches the title from
            // start to end, and takes the first id listed.
            for (int i = 0; i < 100 && window == ""; i++, Thread.Sleep(100))
                window = Run("search", "--name", "^" + title + "$").Split('\n')[0];
            Assert.NotEqual("", window);
            // --sync waits until the window has focus, so the typed text and Return reach the
            // dialog.
            Run("windowfocus", "--sync", window);
            if (text != null) Run("type", text);
            Run("key", "Return");
        }

        static string Run(params string[] args)
        {
            // Each argument is wrapped in double quotes and joined with spaces; standard output is
            // read to its end before waiting for exit.
            var info = new ProcessStartInfo("xdotool", string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void OpenDialogInThePagesLanguage()
        {
            string other = App.Folder("x.jpg", "y.jpg");
            using (var app = App.Ready(App.Folder("a.jpg")))
            {
                Shown(app);
                // The page sets the open dialog's title, which Answer then searches for.
                app.Send("text:hOpen=Pick a picture");
                app.Send("open");
                Answer("Pick a picture", Path.Combine(other, "x.jpg"));
                Assert.Equal("x.jpg", Shown(app));
            }
        }

        [Fact]
        public void DeleteShowsTheNextFileAndRemovesIt()
        {
            string dir = App.Folder("a.jpg", "b.jpg", "c.jpg");
            using (var app = App.Ready(dir))
            {
                Shown(app);
                // With confirmation off the delete happens at once and b.jpg becomes index 0 of 2.
                app.Send("set:confirmDelete=0");
                app.Send("delete");
                app.WaitFor("\"name\":\"b.jpg\",\"index\":0,\"count\":2,");
                app.WaitFor("\"type\":\"meta\".*\"count\":2,");
                Assert.False(File.Exists(Path.Combine(dir, "a.jpg")));

                app.Send("set:confirmDelete=1");
                app.Send("delete");
                // With confirmation on, a dialog titled PicView appears and Return accepts it.
                Answer("PicView", null);
                app.WaitFor("\"name\":\"c.jpg\",\"index\":0,\"count\":1,");
                app.WaitFor("\"type\":\"meta\".*\"count\":1,");
                Assert.False(File.Exists(Path.Combine(dir, "b.jpg")));
            }
        }

        [Fact]
        public void FullscreenEscapeAndClose()
        {
            string dir = App.Folder("a.jpg");
            using (var app = App.Ready(dir))
            {
                app.Send("fullscreen");
                app.WaitFor("^{\"type\":\"fullscreen\",\"on\":true}$");
                // The first escape leaves fullscreen; the second closes the window.
                app.Send("escape");
                app.WaitFor("^{\"type\":\"fullscreen\",\"on\":false}$");
                app.Send("escape");
                Assert.True(app.Exited());
                // window.txt holds five semicolon-separated fields: a 0 or 1, two integers that
                // may be negative and two that may not.
                Assert.Matches(@"^[01];-?\d+;-?\d+;\d+;\d+$", File.ReadAllText(Path.Combine(app.DataHome, "PicView", "window.txt")));
            }
            using (var app = App.Ready(dir))
            {
                // With rememberWindow off, closing leaves no window.txt.
                app.Send("set:rememberWindow=0");
                app.Send("close");
                Assert.True(app.Exited());
                Assert.False(File.Exists(Path.Combine(app.DataHome, "PicView", "window.txt")));
            }
        }

        /// <summary>Reads the clipboard in this process, on a thread of its own as WinForms wants.</summary>
        static T FromClipboard<T>(Func<T> read)
        {
            T value = default(T);
            // The value set on the STA thread is read only after Join.
            var thread = new Thread(delegate() { value = read(); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return value;
        }

        [Fact]
        public void CopyPathAndFile()
        {
            string dir = App.Folder("a.jpg");
            using (var app = App.Ready(dir))
            {
                Shown(app);
                app.Send("copypath");
                // The show after reload marks a point after the copy command, and only then is the
                // clipboard read.
                app.Send("reload");
                Shown(app);
                Assert.Equal(Path.Combine(dir, "a.jpg"), FromClipboard(Clipboard.GetText));
                app.Send("copyfile");
                app.Send("reload");
                Shown(app);
                Assert.True(FromClipboard(Clipboard.ContainsFileDropList));
            }
        }

        [Fact]
        public void ServedDataStaysInTheOpenFolder()
        {
            string dir = App.NewFolder();
            // The loop address answers with the bytes of Gif(0) while the raw address returns the
            // file's Gif(3) bytes unchanged.
            File.WriteAllBytes(Path.Combine(dir, "a.gif"), LoopPatcherTests.Gif(3));
            string sub = Path.Combine(dir, "sub", "b.gif");
            Directory.CreateDirectory(Path.GetDirectoryName(sub));
            File.WriteAllBytes(sub, LoopPatcherTests.Gif(3));
            // The folder is opened with a trailing slash.
            using (var app = App.Ready(dir + "/"))
            {
                string show = app.WaitFor("\"type\":\"show\"");
                app.Send(Regex.Match(show, "\"url\":\"(https://app.picview.invalid/loop[^\"]+)\"").Groups[1].Value);
                Assert.Equal("response 200 image/gif " + Convert.ToBase64String(LoopPatcherTests.Gif(0)), app.WaitFor("^response "));
                app.Send(Regex.Match(show, "\"raw\":\"(https://app.picview.invalid/raw[^\"]+)\"").Groups[1].Value);
                Assert.Equal("response 200 image/gif " + Convert.ToBase64String(LoopPatcherTests.Gif(3)), app.WaitFor("^response "));
                // A file in a subfolder of the open folder is served, but one from another folder
                // gets 404 with "-" as its type.
                app.Send("https://app.picview.invalid/raw?p=" + Uri.EscapeDataString(sub));
                Assert.Equal("response 200 image/gif " + Convert.ToBase64String(LoopPatcherTests.Gif(3)), app.WaitFor("^response "));
                app.Send("https://app.picview.invalid/raw?p=" + Uri.EscapeDataString(Path.Combine(App.Folder("x.gif"), "x.gif")));
                app.WaitFor("^response 404 - $");
            }
        }

        [Fact]
        public void LanguageReloadsThePage()
        {
            using (var app = App.Ready(null))
            {
                app.Send("set:lang=de");
                // Changing the language reloads the page with r=2 and a fragment starting with
                // "de;".
                app.WaitFor(@"^navigate file:///.*/web/viewer\.html\?r=2#de;");
            }
        }
    }
}

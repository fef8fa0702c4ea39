/*
 * Asks the running app to reveal the shown file, offer an open-with choice and show its
 * properties, and checks the command line each job writes.
 */
using System.IO;
using Xunit;

namespace PicView.Tests
{
    /// <summary>Shell jobs, answered by the stand-ins of stubs/shell on standard error.</summary>
    public class ShellTests
    {
        [Fact]
        public void RevealOpenWithAndProperties()
        {
            // The space in the name checks that the path reaches each command whole.
            string dir = App.Folder("a b.jpg");
            string file = Path.Combine(dir, "a b.jpg");
            using (var app = App.Ready(dir))
            {
                app.WaitFor("\"type\":\"show\"");
                app.Send("reveal");
                app.Send("openwith");
                app.Send("props");
                Assert.Equal("explorer.exe /select," + file, app.WaitForError("^explorer"));
                Assert.Equal("rundll32.exe shell32.dll,OpenAs_RunDLL " + file, app.WaitForError("^rundll32"));
                Assert.Equal("ShellExecuteEx properties " + file, app.WaitForError("^ShellExecuteEx"));
            }
        }
    }
}

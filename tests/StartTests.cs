/*
 * Covers start-up: the navigate line to the viewer page, the ready handshake that brings settings
 * and then a show, the welcome message when there is no usable path, settings kept in a data home
 * across restarts, and a second launch handing its file to the first. The tests that construct App
 * directly send "ready" themselves after seeing the navigate line.
 */
using System.IO;
using Xunit;

namespace PicView.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOnFolderShowsItsFirstFile()
        {
            string dir = App.Folder("b.jpg", "a.png", "notes.txt");
            using (var app = new App(dir))
            {
                // The first load carries r=1 and a fragment of a word plus three dot-separated
                // numbers; reset and a language change give r=2 elsewhere in these tests.
                app.WaitFor(@"^navigate file:///.*/web/viewer\.html\?r=1#\w+;\d+\.\d+\.\d+$");
                app.Send("ready");
                app.WaitFor("^{\"type\":\"settings\",\"values\":{}");
                string show = app.WaitFor("\"type\":\"show\"");
                // a.png sorts before b.jpg, and notes.txt is not counted, so the count is 2.
                Assert.Contains("\"name\":\"a.png\",\"index\":0,\"count\":2", show);
            }
        }

        [Fact]
        public void StartWithoutPathOrWithAMissingOneWelcomes()
        {
            using (var app = App.Ready(null))
                app.WaitFor("^{\"type\":\"welcome\"}$");
            using (var app = App.Ready(Path.Combine(App.NewFolder(), "gone.jpg")))
                app.WaitFor("^{\"type\":\"welcome\"}$");
        }

        [Fact]
        public void SettingsOutliveARestartAndResetEmptiesThem()
        {
            string dir = App.Folder("a.jpg");
            string dataHome;
            using (var app = App.Ready(dir))
            {
                // The data home is kept so the next instance reads the same stored settings.
                dataHome = app.DataHome;
                app.Send("set:wrap=0");
                app.Send("close");
                Assert.True(app.Exited());
            }
            using (var app = new App(dir, dataHome))
            {
                app.WaitFor("^navigate ");
                app.Send("ready");
                // The stored wrap value comes back as the string "0".
                app.WaitFor("^{\"type\":\"settings\",\"values\":{\"wrap\":\"0\"}");
                app.Send("reset");
                // Reset reloads the page as its second load, and the settings that follow are
                // empty.
                app.WaitFor(@"^navigate .*\?r=2#");
                app.Send("ready");
                app.WaitFor("^{\"type\":\"settings\",\"values\":{}");
            }
        }

        [Fact]
        public void ASecondLaunchHandsItsFileToTheRunningWindowAndBringsItToTheFront()
        {
            string dir = App.Folder("a.jpg", "b.jpg");
            using (var app = App.Ready(dir))
            {
                app.WaitFor("\"name\":\"a.jpg\"");
                // Sharing the data home lets the second instance reach the first; it must exit
                // within 10 seconds after handing over b.jpg.
                using (var second = App.Start(Path.Combine(dir, "b.jpg"), app.DataHome))
                    Assert.True(second.WaitForExit(10000));
                app.WaitFor("\"type\":\"show\".*\"name\":\"b.jpg\"");
                app.WaitForError("^SetForegroundWindow$");
            }
        }
    }
}

/*
 * Checks folder scanning, sorting and file URLs, partly through a running app driven by the App
 * helper and partly by calling Media.FileUrl and Media.Sort directly. The process tests send text
 * commands and wait for JSON messages matched by regular expressions, so each expected fragment
 * depends on the field order of those messages. Make builds files with a chosen size and write
 * time, and Sorted runs Media.Sort on a copy of a path list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PicView.Tests
{
    public class MediaTests
    {
        [Fact]
        public void ScanCountsImagesAndVideosAndFollowsItsSettings()
        {
            // A count of 3 at start means a.jpg, b.png and v.mp4 are counted while t.txt and
            // sub/c.jpg are not; turning videos off drops v.mp4 to 2, and recursion then adds
            // sub/c.jpg back to 3.
            string dir = App.Folder("a.jpg", "b.png", "v.mp4", "t.txt", "sub/c.jpg");
            using (var app = App.Ready(dir))
            {
                app.WaitFor("\"type\":\"show\".*\"index\":0,\"count\":3,");
                app.Send("set:includeVideos=0");
                app.WaitFor("\"type\":\"meta\".*\"count\":2,");
                app.Send("set:recursive=1");
                app.WaitFor("\"type\":\"meta\".*\"count\":3,");
            }
        }

        [Fact]
        public void SortBySizeMovesTheShownFile()
        {
            string dir = App.NewFolder();
            // The sizes are a 30 bytes, b 10 and c 20, so ascending size order is b, c, a and
            // moves a.jpg to index 2, while descending order is a, c, b and returns it to index 0.
            File.WriteAllText(Path.Combine(dir, "a.jpg"), "thirty bytes of a larger photo");
            File.WriteAllText(Path.Combine(dir, "b.jpg"), "ten bytes.");
            File.WriteAllText(Path.Combine(dir, "c.jpg"), "twenty bytes, middle");
            using (var app = App.Ready(dir))
            {
                app.WaitFor("\"name\":\"a.jpg\",\"index\":0");
                app.Send("set:sort=size");
                app.WaitFor("\"type\":\"meta\",\"seq\":1,\"index\":2,");
                app.Send("set:sortDesc=1");
                app.WaitFor("\"type\":\"meta\",\"seq\":1,\"index\":0,");
            }
        }

        [Fact]
        public void ShowEscapesTheFileUrl()
        {
            // The space and '#' must come out as %20 and %23; a bare '#' would start the URL
            // fragment.
            string dir = App.Folder("a b#1.jpg");
            using (var app = App.Ready(dir))
                Assert.Contains("\"url\":\"file://" + dir + "/a%20b%231.jpg\"", app.WaitFor("\"type\":\"show\""));
        }

        [Fact]
        public void FileUrlEscapesWhatAUrlNeedsEscaped()
        {
            // Backslashes become slashes and a third slash goes before the drive letter.
            Assert.Equal("file:///C:/Pics/a%20b.jpg", Media.FileUrl(@"C:\Pics\a b.jpg"));
            Assert.Equal("file:///tmp/a%23b%25c.jpg", Media.FileUrl("/tmp/a#b%c.jpg"));
            // Non-ASCII letters are escaped as UTF-8 bytes, while parentheses, underscore, hyphen
            // and tilde stay literal.
            Assert.Equal("file:///tmp/%C3%BCber(1)_x-y~.jpg", Media.FileUrl("/tmp/über(1)_x-y~.jpg"));
        }

        [Fact]
        public void SortKeysBreakTiesByName()
        {
            string dir = App.NewFolder();
            var time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // B and a are both 5 bytes, c is 1 byte, and a is written a day later than the other
            // two, so every key except name has a tie to break.
            string b = Make(dir, "B.jpg", 5, time), a = Make(dir, "a.jpg", 5, time.AddDays(1)), c = Make(dir, "c.jpg", 1, time);

            // Name order puts a before B, so the comparison ignores case; date gives B, c by name
            // and then the later a; size gives c, then a before B by name; descending size
            // reverses the tie too, giving B, a, c; an unknown key falls back to name order.
            Assert.Equal(new[] { a, b, c }, Sorted(new[] { c, b, a }, "name", false));
            Assert.Equal(new[] { b, c, a }, Sorted(new[] { a, c, b }, "date", false));
            Assert.Equal(new[] { c, a, b }, Sorted(new[] { b, a, c }, "size", false));
            Assert.Equal(new[] { b, a, c }, Sorted(new[] { c, a, b }, "size", true));
            Assert.Equal(new[] { a, b, c }, Sorted(new[] { b, c, a }, "other", false));
        }

        static string Make(string dir, string name, int bytes, DateTime written)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTimeUtc(path, written);
            return path;
        }

        /// <summary>
        /// The input is copied into a new list so the caller's array stays in its given order while
        /// Media.Sort reorders the list in place.
        /// </summary>
        static string[] Sorted(string[] files, string sort, bool descending)
        {
            var list = new List<string>(files);
            Media.Sort(list, new Media.ScanOptions { Sort = sort, Descending = descending });
            return list.ToArray();
        }
    }
}

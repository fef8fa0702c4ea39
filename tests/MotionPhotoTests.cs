/*
 * Checks how the app finds the video of a motion photo: a video appended after a JPEG and served
 * back through an app address, a sibling video file with the same base name, and a photo with
 * none. Photo is a minimal JPEG and Video the start of an MP4 with an ftyp box. MotionPhoto.Probe
 * and Extract are also called directly on files whose only ftyp box sits at the very start or is
 * cut short.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace PicView.Tests
{
    public class MotionPhotoTests
    {
        /// <summary>
        /// The bytes run from the JPEG start marker FF D8 through a JFIF APP0 segment to the end
        /// marker FF D9.
        /// </summary>
        static readonly byte[] Photo = { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 2, 3, 0xFF, 0xD9 };
        /// <summary>
        /// A big-endian box size of 24 precedes "ftyp", followed by the header of a moov box.
        /// </summary>
        static readonly byte[] Video = new byte[] { 0, 0, 0, 24 }.Concat(Encoding.ASCII.GetBytes("ftypmp42\0\0\0\0mp42isom\0\0\0\bmoov")).ToArray();

        [Fact]
        public void AnAppendedVideoIsServedAtTheMotionAddress()
        {
            string dir = App.NewFolder();
            // The video bytes start right after the photo's end marker.
            File.WriteAllBytes(Path.Combine(dir, "m.jpg"), Photo.Concat(Video).ToArray());
            using (var app = App.Ready(dir))
            {
                string motion = app.WaitFor("\"type\":\"motion\"");
                // An embedded video is reported with blob true; the capture takes the motion
                // address up to that field, and an empty capture fails the next assert.
                string url = Regex.Match(motion, "\"url\":\"(https://app\\.picview\\.invalid/motion\\?p=[^\"]+)\",\"blob\":true}$").Groups[1].Value;
                Assert.NotEqual("", url);
                app.Send(url);
                // The reply line holds status, MIME type and the base64 body, which must equal the
                // appended bytes exactly.
                Assert.Equal("response 200 video/mp4 " + Convert.ToBase64String(Video), app.WaitFor("^response "));
            }
        }

        [Fact]
        public void ASiblingVideoIsGivenByItsFileUrl()
        {
            // The sibling shares the base name IMG_1 and has an upper-case extension; it is given
            // by file URL with blob false.
            string dir = App.Folder("IMG_1.jpg", "IMG_1.MOV");
            using (var app = App.Ready(dir))
                app.WaitFor("^{\"type\":\"motion\",\"seq\":1,\"url\":\"file://" + Regex.Escape(dir) + "/IMG_1\\.MOV\",\"blob\":false}$");
        }

        [Fact]
        public void APlainPhotoHasNoMotion()
        {
            string dir = App.NewFolder();
            File.WriteAllBytes(Path.Combine(dir, "p.jpg"), Photo);
            using (var app = App.Ready(dir))
                app.WaitFor("^{\"type\":\"motion\",\"seq\":1,\"url\":null}$");
        }

        [Fact]
        public void OnlyAVideoAfterThePhotosOwnStartCounts()
        {
            string dir = App.NewFolder();
            string heic = Path.Combine(dir, "h.heic"), tiny = Path.Combine(dir, "t.jpg");
            // The HEIC file starts with an ftyp box at offset 0, which belongs to the photo
            // itself, and t.jpg is only an 8-byte box header that claims 24 bytes.
            File.WriteAllBytes(heic, new byte[] { 0, 0, 0, 24 }.Concat(Encoding.ASCII.GetBytes("ftypheic\0\0\0\0mif1heic\0\0\0\bmeta")).ToArray());
            File.WriteAllBytes(tiny, Encoding.ASCII.GetBytes("\0\0\0\x18" + "ftyp"));
            Assert.Null(MotionPhoto.Probe(heic));
            Assert.Null(MotionPhoto.Probe(tiny));
            // Where Probe gives null, Extract throws InvalidDataException instead.
            Assert.Throws<InvalidDataException>(delegate { MotionPhoto.Extract(heic); });
        }
    }
}

/*
 * Builds small animated GIF, WebP, APNG and AVIF files byte by byte, writes each into a fresh
 * temporary folder and runs it through LoopPatcher, checking the MIME type it reports, that a
 * finite loop or play count comes back as 0, that a GIF without a loop block gains one, and that
 * files it can't patch come back as they went in.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PicView.Tests
{
    public class LoopPatcherTests
    {
        static readonly byte[] Header = Bytes("GIF89a", 1, 0, 1, 0, 0x80, 0, 0, 0, 0, 0, 255, 255, 255);
        static readonly byte[] Frame = Bytes("", 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0);

        /// <summary>ASCII text followed by bytes.</summary>
        static byte[] Bytes(string text, params int[] bytes)
        {
            return Encoding.ASCII.GetBytes(text).Concat(bytes.Select(b => (byte)b)).ToArray();
        }

        static byte[] Loop(int count)
        {
            return Bytes("", 0x21, 0xFF, 11).Concat(Bytes("NETSCAPE2.0", 3, 1, count, 0, 0)).ToArray();
        }

        /// <summary>A one-frame GIF whose NETSCAPE block plays it count times (0: forever).</summary>
        internal static byte[] Gif(int count)
        {
            return Header.Concat(Loop(count)).Concat(Frame).Concat(Bytes(";")).ToArray();
        }

        static byte[] Patched(byte[] file, out string mime)
        {
            string path = Path.Combine(App.NewFolder(), "f");
            File.WriteAllBytes(path, file);
            return LoopPatcher.GetPatched(path, out mime);
        }

        [Fact]
        public void GifLoopCounts()
        {
            string mime;
            byte[] finite = Gif(3), patched = Patched(finite, out mime);
            Assert.Equal("image/gif", mime);
            // Sixteen bytes into the loop block (three of extension head, eleven of NETSCAPE2.0,
            // then 3 and 1) is the count's low byte, so this is Gif(3) with its count set to 0.
            finite[Header.Length + 16] = 0;
            Assert.Equal(finite, patched);

            Assert.Equal(Gif(0), Patched(Gif(0), out mime));

            byte[] twoFrames = Header.Concat(Frame).Concat(Frame).Concat(Bytes(";")).ToArray();
            // A GIF with no NETSCAPE block is expected to gain Loop(0) right after the header.
            Assert.Equal(Header.Concat(Loop(0)).Concat(Frame).Concat(Frame).Concat(Bytes(";")), Patched(twoFrames, out mime));
        }

        [Fact]
        public void WebPAnimLoopCountIsPatched()
        {
            // The 0x02 flag of the VP8X chunk marks the file as animated; the ANIM chunk's last
            // two bytes are its little-endian loop count, here 5.
            byte[] webp = Bytes("RIFF", 36, 0, 0, 0).Concat(Bytes("WEBPVP8X", 10, 0, 0, 0, 0x02, 0, 0, 0, 0, 0, 0, 0, 0, 0))
                .Concat(Bytes("ANIM", 6, 0, 0, 0, 1, 2, 3, 4, 5, 0)).ToArray();
            string mime;
            byte[] patched = Patched(webp, out mime);
            Assert.Equal("image/webp", mime);
            webp[webp.Length - 2] = 0;
            Assert.Equal(webp, patched);
        }

        [Fact]
        public void ApngPlayCountIsPatchedWithItsCrc()
        {
            byte[] head = Bytes("", 0x89).Concat(Bytes("PNG\r\n", 0x1A, 10, 0, 0, 0, 13)).Concat(Bytes("IHDR", 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0, 1, 2, 3, 4)).ToArray();
            byte[] actl = Bytes("", 0, 0, 0, 8).Concat(Bytes("acTL", 0, 0, 0, 2, 0, 0, 0, 1, 0x84, 0x8A, 0xA3, 0xE6)).ToArray();
            byte[] end = Bytes("", 0, 0, 0, 0).Concat(Bytes("IEND", 0xAE, 0x42, 0x60, 0x82)).ToArray();
            string mime;
            byte[] patched = Patched(head.Concat(actl).Concat(end).ToArray(), out mime);
            Assert.Equal("image/png", mime);
            // Only num_plays changes, from 1 to 0, and the four bytes after the chunk body, its
            // CRC, differ along with it.
            byte[] forever = Bytes("", 0, 0, 0, 8).Concat(Bytes("acTL", 0, 0, 0, 2, 0, 0, 0, 0, 0xF3, 0x8D, 0x93, 0x70)).ToArray();
            Assert.Equal(head.Concat(forever).Concat(end), patched);
        }

        [Fact]
        public void AnimatedAvifAndTruncatedFilesGetNoPatch()
        {
            // An ftyp box with major brand avis, an AVIF image sequence.
            byte[] avif = Bytes("", 0, 0, 0, 24).Concat(Bytes("ftypavis\0\0\0\0avifmif1")).ToArray();
            string path = Path.Combine(App.NewFolder(), "a.avif");
            File.WriteAllBytes(path, avif);
            LoopPatcher.Info info = LoopPatcher.Probe(path);
            Assert.True(info.Animated);
            Assert.False(info.NeedsPatch);
            Assert.Equal("image/avif", LoopPatcher.SniffMime(path));

            // Cut one byte short of the loop count, this GIF is expected back unpatched.
            byte[] truncated = Gif(3).Take(Header.Length + 15).ToArray();
            string mime;
            Assert.Equal(truncated, Patched(truncated, out mime));
        }
    }
}

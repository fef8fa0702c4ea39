using System;
using System.IO;

namespace PicView
{
    /// <summary>
    /// Finds the video of a motion photo: a .mov or .mp4 of the same name beside it, or an MP4
    /// appended to the photo.
    /// </summary>
    internal static class MotionPhoto
    {
        public sealed class Result
        {
            /// <summary>The video beside the photo, or null when the video is embedded.</summary>
            public string SiblingPath;
        }

        /// <summary>The photo's motion video, or null when it has none.</summary>
        public static Result Probe(string path)
        {
            foreach (string ext in new[] { ".mov", ".MOV", ".mp4", ".MP4" })
            {
                string sibling = Path.ChangeExtension(path, ext);
                if (File.Exists(sibling)) return new Result { SiblingPath = sibling };
            }
            return FindVideo(File.ReadAllBytes(path)) >= 0 ? new Result() : null;
        }

        /// <summary>The embedded MP4, from its ftyp box to the end of the file.</summary>
        public static byte[] Extract(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            int start = FindVideo(data);
            if (start < 0) throw new InvalidDataException("No embedded video: " + path);
            var video = new byte[data.Length - start];
            Buffer.BlockCopy(data, start, video, 0, video.Length);
            return video;
        }

        /// <summary>
        /// Start of the first ftyp box after the photo's own start: four bytes of box size, "ftyp",
        /// then a brand of letters, digits or spaces. -1 when there is none.
        /// </summary>
        static int FindVideo(byte[] d)
        {
            for (int i = 1; i + 16 <= d.Length; i++)
            {
                if (d[i + 4] != 'f' || d[i + 5] != 't' || d[i + 6] != 'y' || d[i + 7] != 'p') continue;
                long size = (long)d[i] << 24 | (long)d[i + 1] << 16 | (long)d[i + 2] << 8 | d[i + 3];
                if (size < 16 || size > 4096) continue;
                bool brand = true;
                for (int k = 8; k < 12; k++) brand &= char.IsLetterOrDigit((char)d[i + k]) || d[i + k] == ' ';
                if (brand) return i;
            }
            return -1;
        }
    }
}

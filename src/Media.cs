using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;

namespace PicView
{
    /// <summary>
    /// File kinds by extension, file URLs, the folder scan and its order, and the WIC decoder.
    /// </summary>
    internal static class Media
    {
        static readonly string[] BrowserImages = { ".jpg", ".jpeg", ".jfif", ".png", ".apng", ".gif", ".webp", ".avif", ".bmp", ".ico", ".svg" };
        static readonly string[] WicImages = { ".tif", ".tiff", ".heic", ".heif", ".jxr", ".wdp", ".dng", ".cr2", ".nef", ".arw" };
        static readonly string[] Videos = { ".mp4", ".m4v", ".webm", ".mov", ".mkv", ".ogv" };

        /// <summary>What the page plays in a video element.</summary>
        public static readonly HashSet<string> Video = Set(Videos);
        /// <summary>Images the browser can't show; they come decoded through the wic address.</summary>
        public static readonly HashSet<string> Wic = Set(WicImages);
        /// <summary>What LoopPatcher reads for animation and loop count.</summary>
        public static readonly HashSet<string> Animatable = Set(new[] { ".gif", ".png", ".apng", ".webp", ".avif" });
        /// <summary>Photos that may carry a motion video.</summary>
        public static readonly HashSet<string> MotionCapable = Set(new[] { ".jpg", ".jpeg", ".heic", ".heif" });
        static readonly HashSet<string> Images = Set(BrowserImages.Concat(WicImages));

        static HashSet<string> Set(IEnumerable<string> extensions)
        {
            return new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The file: URL of a full path, every character escaped that a URL needs escaped:
        /// C:\Pics\a b.jpg gives file:///C:/Pics/a%20b.jpg, /tmp/a#b.jpg gives file:///tmp/a%23b.jpg.
        /// </summary>
        public static string FileUrl(string path)
        {
            string p = path.Replace('\\', '/');
            var sb = new StringBuilder(p.StartsWith("/", StringComparison.Ordinal) ? "file://" : "file:///");
            foreach (byte b in Encoding.UTF8.GetBytes(p))
            {
                if (b < 0x80 && (char.IsLetterOrDigit((char)b) || "/:-._~!$&'()*+,;=@".IndexOf((char)b) >= 0))
                    sb.Append((char)b);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public sealed class ScanOptions
        {
            public bool Recursive;
            public bool IncludeVideos;
            /// <summary>"name", "date" or "size"; any other value sorts by name.</summary>
            public string Sort;
            public bool Descending;
        }

        /// <summary>The images in dir (and its subfolders when Recursive), plus videos when IncludeVideos, sorted.</summary>
        public static List<string> ScanFolder(string dir, ScanOptions options)
        {
            var list = Directory.EnumerateFiles(dir, "*", options.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(delegate(string f)
                {
                    string ext = Path.GetExtension(f);
                    return Images.Contains(ext) || (options.IncludeVideos && Video.Contains(ext));
                })
                .ToList();
            Sort(list, options);
            return list;
        }

        /// <summary>Sorts in place by name (full path, case-insensitive), date or size; ties by name.</summary>
        public static void Sort(List<string> list, ScanOptions options)
        {
            var keys = new Dictionary<string, long>();
            foreach (string f in list)
            {
                var fi = new FileInfo(f);
                keys[f] = options.Sort == "date" ? fi.LastWriteTimeUtc.Ticks : options.Sort == "size" && fi.Exists ? fi.Length : 0;
            }
            int sign = options.Descending ? -1 : 1;
            list.Sort(delegate(string a, string b)
            {
                int c = keys[a].CompareTo(keys[b]);
                if (c == 0) c = StringComparer.OrdinalIgnoreCase.Compare(a, b);
                return sign * c;
            });
        }

        /// <summary>"*.jpg;*.jpeg;…" of every listed image and video, for the Open dialog's filter.</summary>
        public static string OpenDialogPattern()
        {
            return string.Join(";", BrowserImages.Concat(WicImages).Concat(Videos).Select(delegate(string e) { return "*" + e; }));
        }

        /// <summary>
        /// The first frame decoded by the Windows Imaging Component, as PNG. Throws where WIC is
        /// missing (under Mono), which the caller answers with 404.
        /// </summary>
        public static byte[] DecodeWithWic(string path, out string mime)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                BitmapDecoder decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(decoder.Frames[0]));
                var png = new MemoryStream();
                encoder.Save(png);
                mime = "image/png";
                return png.ToArray();
            }
        }
    }
}

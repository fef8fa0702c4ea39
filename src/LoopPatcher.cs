/*
 * Sniffs an image's format from its first 12 bytes and walks its blocks or chunks to decide
 * whether it is animated and where its loop count is stored. Each public method opens its own
 * read-only stream and calls Inspect, which picks a format-specific scanner by signature. The
 * scanner fills one Result with the media type, an animated flag and at most one Patch. GetPatched
 * then reads the whole file into memory and applies that Patch to the copy, either overwriting
 * bytes in place or splicing new bytes in.
 */
using System;
using System.IO;
using System.Text;

namespace PicView
{
    /// <summary>
    /// Byte-level GIF / animated WebP / animated PNG loop-count patch.
    /// Animated files are detected from their headers and, when their loop
    /// count is finite, the returned bytes carry an infinite loop count
    /// instead; the original file is never modified.
    /// </summary>
    internal static class LoopPatcher
    {
        // NETSCAPE2.0 with loop count 0 = forever.
        private static readonly byte[] NetscapeLoopForever = {
            0x21, 0xFF, 0x0B, 0x4E, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50,
            0x45, 0x32, 0x2E, 0x30, 0x03, 0x01, 0x00, 0x00, 0x00   // ..., block term
        };

        /// <summary>
        /// NeedsPatch is true only when a scanner found a finite loop count, or a GIF with no loop
        /// extension.
        /// </summary>
        public struct Info { public bool Animated; public bool NeedsPatch; }
        public static Info Probe(string path)
        {
            // Any failure, such as a missing or locked file, yields a default Info with both flags
            // false rather than an exception.
            try
            {
                using (FileStream fs = Open(path))
                {
                    Result r = Inspect(fs);
                    return new Info { Animated = r.Animated, NeedsPatch = (r.Patch != null) };
                }
            }
            catch { return new Info(); }
        }
        public static string SniffMime(string path)
        {
            try
            {
                using (FileStream fs = Open(path))
                    return Inspect(fs).Mime;
            }
            catch { return "application/octet-stream"; }
        }

        /// <summary>Returns the file's bytes with the loop-count patch applied,
        /// or unmodified when no patch is needed or it does not fit.</summary>
        public static byte[] GetPatched(string path, out string mime)
        {
            Result r;
            using (FileStream fs = Open(path))
                r = Inspect(fs);
            // The file is read a second time in full, so the Patch offsets found by Inspect are
            // checked against the actual byte count below before use.
            byte[] b = File.ReadAllBytes(path);
            mime = r.Mime;
            Patch p = r.Patch;
            if (p == null) return b;
            if (!p.Insert)
            {
                // An overwrite that would run past the end leaves the bytes unchanged. A two-byte
                // GIF loop patch at offset 500 needs at least 502 bytes.
                if (p.Offset + p.Data.Length > b.Length) return b;
                Buffer.BlockCopy(p.Data, 0, b, (int)p.Offset, p.Data.Length);
                return b;
            }
            else
            {
                // Insertion at exactly b.Length is allowed and appends. Inserting the 19-byte
                // block at 781 into a 5000-byte file yields 5019 bytes, with the old tail shifted
                // right by 19.
                if (p.Offset > b.Length) return b;
                byte[] spliced = new byte[b.Length + p.Data.Length];
                Buffer.BlockCopy(b, 0, spliced, 0, (int)p.Offset);
                Buffer.BlockCopy(p.Data, 0, spliced, (int)p.Offset, p.Data.Length);
                Buffer.BlockCopy(b, (int)p.Offset, spliced, (int)p.Offset + p.Data.Length, b.Length - (int)p.Offset);
                return spliced;
            }
        }

        /// <summary>
        /// Insert chooses between overwriting Data.Length bytes at Offset and splicing Data in
        /// before Offset. Only the GIF path without a loop extension uses insertion.
        /// </summary>
        private sealed class Patch
        {
            public long Offset;
            public byte[] Data;
            public bool Insert;
        }

        private sealed class Result
        {
            /// <summary>
            /// Stays at the generic type when the file is shorter than 12 bytes or no signature
            /// matches.
            /// </summary>
            public string Mime = "application/octet-stream";
            public bool Animated;
            public Patch Patch;
        }

        private static FileStream Open(string path)
        {
            // Sharing ReadWrite and Delete lets other processes keep writing, renaming or deleting
            // the file while it is probed.
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024,
                FileOptions.SequentialScan);
        }

        private static Result Inspect(Stream s)
        {
            Result r = new Result();
            byte[] h = new byte[12];
            if (!ReadExact(s, h, 12)) return r;
            if (h[0] == 0x47 && h[1] == 0x49 && h[2] == 0x46 && h[3] == 0x38)
            { r.Mime = "image/gif"; InspectGif(s, r); }
            else if (h[0] == 0x52 && h[1] == 0x49 && h[2] == 0x46 && h[3] == 0x46
                     && h[8] == 0x57 && h[9] == 0x45 && h[10] == 0x42 && h[11] == 0x50)
            { r.Mime = "image/webp"; InspectWebP(s, r); }
            else if (h[0] == 0x89 && h[1] == 0x50 && h[2] == 0x4E && h[3] == 0x47)
            { r.Mime = "image/png"; InspectPng(s, r); }
            else if (h[4] == 0x66 && h[5] == 0x74 && h[6] == 0x79 && h[7] == 0x70)
            { // AVIF/HEIF ftyp brand scan
                // The first box size is big-endian. A 32-byte ftyp box gives brands bytes 8 to 31
                // as text, and sizes outside 16 to 512 skip the brand scan.
                long ftypSz = (long)h[0] << 24 | (long)h[1] << 16 | (long)h[2] << 8 | h[3];
                if (ftypSz >= 16 && ftypSz <= 512)
                {
                    byte[] brands = new byte[ftypSz];
                    s.Position = 0;
                    if (ReadExact(s, brands, (int)ftypSz))
                    {
                        string bs = Encoding.ASCII.GetString(brands, 8, (int)ftypSz - 8);
                        if (bs.Contains("avif") || bs.Contains("avis"))
                            r.Mime = "image/avif";
                        // Only the "avis" brand marks the file animated; AVIF files never receive
                        // a Patch.
                        r.Animated = bs.Contains("avis");
                    }
                }
            }
            return r;
        }

        private static void InspectGif(Stream s, Result r)
        {
            // Packed field of the logical screen descriptor; skip the global colour table.
            s.Position = 10;
            int packed = s.ReadByte();
            if (packed < 0) return;
            // The colour table holds 3 bytes per entry, with 2^(n+1) entries. Packed 0x87 gives 3
            // * 256 = 768 bytes, so scanning starts at 13 + 768 = 781.
            long pos = 13 + ((packed & 0x80) != 0 ? 3L * (1 << ((packed & 0x07) + 1)) : 0);
            // This position, just before the first block after the header, is where a loop block
            // is inserted when none exists.
            long firstBlockOff = pos;
            s.Position = pos;
            int frames = 0;
            byte[] tag = new byte[11];
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0 || b == 0x3B) return;
                if (b == 0x2C) // image descriptor
                {
                    frames++;
                    // Reaching a second image descriptor means no loop extension appeared before
                    // it, so the file counts as animated and gets the block inserted.
                    if (frames >= 2)
                    { r.Animated = true; r.Patch = new Patch { Offset = firstBlockOff, Data = NetscapeLoopForever, Insert = true }; return; }
                    byte[] d = new byte[9];
                    if (!ReadExact(s, d, 9)) return;
                    // Bit 0x80 of the descriptor's last packed byte flags a local colour table,
                    // sized like the global one.
                    if ((d[8] & 0x80) != 0)
                        s.Seek(3L * (1 << ((d[8] & 0x07) + 1)), SeekOrigin.Current);
                    if (s.ReadByte() < 0) return; // LZW min code size
                    if (!SkipSubBlocks(s)) return;
                    continue;
                }
                // Any byte other than an image descriptor, an extension or the trailer stops the
                // scan with whatever has been found.
                if (b != 0x21) return;          // '!' extension introducer required
                int label = s.ReadByte();
                if (label < 0) return;
                if (label == 0xFF)
                {
                    int blen = s.ReadByte();
                    if (blen < 0) return;
                    if (blen == 11)
                    {
                        if (!ReadExact(s, tag, 11)) return;
                        string app = Encoding.ASCII.GetString(tag);
                        if (app == "NETSCAPE2.0" || app == "ANIMEXTS1.0")
                        {
                            int subLen = s.ReadByte();
                            if (subLen < 0) return;
                            // A zero length is the block terminator, already consumed, so scanning
                            // resumes at the next block.
                            if (subLen == 0) { continue; }
                            int subId = s.ReadByte();
                            if (subId < 0) return;
                            if (subLen == 3 && subId == 0x01)
                            {
                                // The loop count is two little-endian bytes right after the
                                // sub-block id. A nonzero count such as 3 is overwritten with zero
                                // here.
                                long off = s.Position;
                                int lo = s.ReadByte();
                                int hi = s.ReadByte();
                                if (lo < 0 || hi < 0) return;       // truncated sub-block
                                r.Animated = true;
                                if (lo != 0 || hi != 0) r.Patch = new Patch { Offset = off, Data = new byte[] { 0x00, 0x00 } };
                                return; // remaining sub-blocks/trailer left untouched
                            }
                            // Other sub-blocks skip their remaining bytes (the id is already
                            // read), then the rest of the extension.
                            s.Seek(subLen - 1, SeekOrigin.Current);
                            if (!SkipSubBlocks(s)) return;
                            continue;
                        }
                    }
                    else
                    {
                        s.Seek(blen, SeekOrigin.Current);
                    }
                }
                // Covers extensions with other labels and application blocks with another
                // identifier, whose header bytes are already consumed. A graphic-control block's
                // size byte is treated as one sub-block length.
                if (!SkipSubBlocks(s)) return;
            }
        }

        // Skips data sub-blocks until the 0x00 terminator; false on EOF.
        private static bool SkipSubBlocks(Stream s)
        {
            do
            {
                int n = s.ReadByte();
                if (n < 0) return false;
                if (n == 0) return true;
                // Seeking past the end is allowed; the next ReadByte then returns -1, which ends
                // the skip.
                s.Seek(n, SeekOrigin.Current);
            } while (s.Position <= s.Length);
            return false;
        }

        private static void InspectWebP(Stream s, Result r)
        {
            long o = 12;
            byte[] h = new byte[8];
            while (o + 8 <= s.Length)
            {
                s.Position = o;
                if (!ReadExact(s, h, 8)) return;
                string id = Encoding.ASCII.GetString(h, 0, 4);
                // BitConverter reads in host byte order, matching RIFF's little-endian sizes on a
                // little-endian host.
                long sz = BitConverter.ToUInt32(h, 4);
                // A VP8X chunk without bit 0x02 in its first flags byte ends the scan as not
                // animated.
                if (id == "VP8X") { int b = s.ReadByte(); if (b < 0 || (b & 0x02) == 0) return; r.Animated = true; }
                else if (id == "ANIM")
                {
                    s.Seek(4, SeekOrigin.Current); // 4 bg colour
                    long off = s.Position;
                    int lo = s.ReadByte(), hi = s.ReadByte();
                    if (lo < 0 || hi < 0) return;     // truncated loop-count field
                    r.Animated = true;
                    // The two-byte loop count follows the 4-byte background colour. Zero already
                    // means forever, so only a nonzero count is patched.
                    if (lo != 0 || hi != 0) r.Patch = new Patch { Offset = off, Data = new byte[] { 0, 0 } };
                    return;
                }
                else if (id == "VP8 " || id == "VP8L" || id == "ANMF") return;
                // Chunks are padded to even length: size 10 advances 18 bytes, size 13 advances
                // 22.
                o += 8 + sz + (sz & 1);
            }
        }

        private static void InspectPng(Stream s, Result r)
        {
            long o = 8;
            byte[] h = new byte[8];
            // Each chunk needs 12 bytes: a big-endian length, a type, then the data and a 4-byte
            // CRC after it.
            while (o + 12 <= s.Length)
            {
                s.Position = o;
                if (!ReadExact(s, h, 8)) return;
                long len = (long)h[0] << 24 | (long)h[1] << 16 | (long)h[2] << 8 | h[3];
                string id = Encoding.ASCII.GetString(h, 4, 4);
                if (id == "IDAT" || id == "IEND") return;
                if (id == "acTL" && len == 8)
                {
                    // The CRC covers the type plus the 8 data bytes, so the buffer holds those 12
                    // bytes. Bytes 8 to 11 are the play count.
                    byte[] body = new byte[12];
                    Buffer.BlockCopy(h, 4, body, 0, 4);
                    if (!ReadExact(s, body, 4, 8)) return;
                    r.Animated = true;
                    if (body[8] == 0 && body[9] == 0 && body[10] == 0 && body[11] == 0) return;
                    body[8] = body[9] = body[10] = body[11] = 0;
                    uint crc = Crc32(body, 0, 12);
                    byte[] playCountAndCrc = new byte[] { 0, 0, 0, 0,
                        (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
                    // Offset skips the 8-byte chunk header and the 4-byte frame count. The 8 bytes
                    // written replace the play count and the CRC that directly follows it.
                    r.Patch = new Patch { Offset = o + 8 + 4, Data = playCountAndCrc };
                    return;
                }
                // Advances by header, data and CRC; a length of 8 moves 20 bytes.
                o += 12 + len;
            }
        }

        private static bool ReadExact(Stream s, byte[] buffer, int count)
        {
            return ReadExact(s, buffer, 0, count);
        }
        private static bool ReadExact(Stream s, byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                // until count is reached or the stream ends.
                int n = s.Read(buffer, offset + total, count - total);
                if (n <= 0) return false;
                total += n;
            }
            return true;
        }

        private static uint[] crcTable;
        private static uint Crc32(byte[] data, int offset, int count)
        {
            // The table is filled in a local and assigned only when complete, so a concurrent
            // first call at worst builds it twice.
            if (crcTable == null)
            {
                uint[] t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    // Uses the standard reflected CRC-32 polynomial, the CRC that PNG chunks
                    // carry.
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            // Starting from all ones and inverting at the end gives the usual CRC-32 value, which
            // InspectPng writes big-endian.
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < count; i++) crc = crcTable[(crc ^ data[offset + i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }
    }
}

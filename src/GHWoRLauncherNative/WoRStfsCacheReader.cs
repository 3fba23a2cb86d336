using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GHWoRLauncherNative
{
    /// <summary>
    /// Reads the file table of a CON/LIVE/PIRS (STFS) package and the cache metadata files in it.
    /// Data starts at the first 4 KiB boundary after the header, in 0x1000-byte blocks, with a
    /// level-0 hash table before every 170 data blocks and a level-1 table before every 170*170.
    /// Each hash table is stored once or twice, as bit 0 of the block separation says.
    /// </summary>
    sealed class WoRStfsCacheReader : IDisposable
    {
        const int BlockSize = 0x1000;
        const int PerTable = 0xAA;
        const int PerLevel1 = 0x70E4;

        sealed class Entry { public string Name; public bool Directory, Consecutive; public int Start, Size; }

        readonly FileStream stream;
        readonly long firstTable;
        readonly int shift, allocated, separation;
        readonly List<Entry> entries = new List<Entry>();

        public uint TitleId { get; private set; }

        public WoRStfsCacheReader(string path)
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                byte[] head = ReadAt(0, 0x3AD);
                string magic = Encoding.ASCII.GetString(head, 0, 4);
                if (magic != "CON " && magic != "LIVE" && magic != "PIRS") throw new InvalidDataException("Not a CON/LIVE/PIRS package: " + path);
                uint headerSize = BE(head, 0x340, 4);
                if (headerSize < 0x3AD || headerSize > 0x100000 || head[0x3A9] != 0) throw new InvalidDataException("Not an STFS package: " + path);
                TitleId = BE(head, 0x360, 4);
                separation = head[0x37B];
                shift = (separation & 1) != 0 ? 0 : 1;
                allocated = (int)BE(head, 0x395, 4);
                firstTable = (headerSize + 0xFFF) & ~0xFFFL;
                int tableBlocks = head[0x37C] | head[0x37D] << 8;
                int block = head[0x37E] | head[0x37F] << 8 | head[0x380] << 16;
                for (int i = 0; i < tableBlocks; i++)
                {
                    if (i > 0) block = NextBlock(block);
                    byte[] table = ReadAt(Data(block), BlockSize);
                    for (int e = 0; e < BlockSize; e += 0x40)
                    {
                        int flags = table[e + 0x28];
                        if ((flags & 0x3F) == 0) break;
                        entries.Add(new Entry
                        {
                            Name = Encoding.ASCII.GetString(table, e, Math.Min(0x28, flags & 0x3F)),
                            Directory = (flags & 0x80) != 0,
                            Consecutive = (flags & 0x40) != 0,
                            Start = table[e + 0x2F] | table[e + 0x30] << 8 | table[e + 0x31] << 16,
                            Size = (int)BE(table, e + 0x34, 4)
                        });
                    }
                }
            }
            catch { stream.Dispose(); throw; }
        }

        public void Dispose() { stream.Dispose(); }

        /// <summary>
        /// Every cache metadata file in the package, in any folder, keyed by file name.
        /// </summary>
        public Dictionary<string, byte[]> ExtractCacheMetadata()
        {
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry entry in entries)
            {
                if (entry.Directory || !IsCacheMetadataName(entry.Name)) continue;
                byte[] data = new byte[entry.Size];
                int block = entry.Start;
                for (int done = 0; done < entry.Size; )
                {
                    int count = Math.Min(BlockSize, entry.Size - done);
                    Array.Copy(ReadAt(Data(block), count), 0, data, done, count);
                    done += count;
                    if (done < entry.Size) block = entry.Consecutive ? block + 1 : NextBlock(block);
                }
                files[entry.Name] = data;
            }
            return files;
        }

        public static bool HasStfsMagic(string path)
        {
            try
            {
                byte[] magic = new byte[4];
                using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    if (s.Read(magic, 0, 4) != 4) return false;
                string text = Encoding.ASCII.GetString(magic);
                return text == "CON " || text == "LIVE" || text == "PIRS";
            }
            catch { return false; }
        }

        /// <summary>
        /// cmanifest_&lt;hex&gt;.pak.xen, cdl&lt;n&gt;.pak.xen and cdl&lt;n&gt;_text.pak.xen, in any
        /// case. Song PAKs such as cdl2000000000_song.pak.xen are not metadata.
        /// </summary>
        public static bool IsCacheMetadataName(string name)
        {
            return name != null && Regex.IsMatch(name, @"^(?:cmanifest_[0-9a-f]+|cdl[0-9]+(?:_text)?)\.pak\.xen$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public static bool HasCustomCdl(Dictionary<string, byte[]> metadata) { return LauncherForm.HasCustomCdlNames(metadata.Keys); }

        static uint BE(byte[] b, int at, int count)
        {
            uint value = 0;
            for (int i = 0; i < count; i++) value = value << 8 | b[at + i];
            return value;
        }

        byte[] ReadAt(long offset, int count)
        {
            byte[] buffer = new byte[count];
            stream.Position = offset;
            int done = 0;
            for (int read; done < count && (read = stream.Read(buffer, done, count - done)) > 0; ) done += read;
            if (done < count) throw new InvalidDataException("The STFS package is truncated.");
            return buffer;
        }

        /// <summary>
        /// Data block n lies after the hash tables stored before it: one level-0 table per 170
        /// blocks up to and including its own, one level-1 table from block 170 on, and the
        /// level-2 table from block 170*170 on. Each table takes 1 &lt;&lt; shift blocks.
        /// </summary>
        long Data(int n)
        {
            int block = ((n + PerTable) / PerTable << shift) + n;
            if (n >= PerTable) block += (n + PerLevel1) / PerLevel1 << shift;
            if (n >= PerLevel1) block += 1 << shift;
            return Table(block);
        }

        long Table(int backingBlock) { return firstTable + (long)backingBlock * BlockSize; }

        /// <summary>
        /// The next block of a chain, from the level-0 hash entry of block n. With two copies of
        /// each table, the top table's copy comes from bit 1 of the block separation and a
        /// level-0 table's copy from bit 6 of its level-1 entry.
        /// </summary>
        int NextBlock(int n)
        {
            int step0 = shift == 0 ? 0xAB : 0xAC, step1 = shift == 0 ? 0x718F : 0x723A;
            int level0 = n < PerTable ? 0 : n / PerTable * step0 + ((n / PerLevel1 + 1) << shift) + (n / PerLevel1 != 0 ? 1 << shift : 0);
            int top = (separation & 2) != 0 && shift == 1 ? 1 : 0;
            if (shift == 1 && allocated <= PerTable) level0 += top;
            else if (shift == 1 && allocated <= PerLevel1)
            {
                int level1 = n < PerLevel1 ? step0 : (1 << shift) + n / PerLevel1 * step1;
                if ((ReadAt(Table(level1 + top) + n / PerTable % PerTable * 0x18 + 0x14, 1)[0] & 0x40) != 0) level0++;
            }
            return (int)BE(ReadAt(Table(level0) + n % PerTable * 0x18 + 0x15, 3), 0, 3);
        }
    }
}

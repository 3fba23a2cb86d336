/*
 * Gathers cache metadata PAKs (cmanifest, cdl and cdl_text files) from STFS packages or loose
 * folders, merges each kind's PAK directories entry by entry, and writes the result as a new LIVE
 * package with a single hash table. Build drives the flow: ReadMetadata collects each source's
 * files, CdlNumbers counts custom song numbers, MergePaks joins one kind at a time in source
 * order, and WriteLivePackage lays out the file table, data blocks, hash table and header.
 * ReadStfsPackageTitle and the reader later parse that layout. The other helpers find the Missing
 * Exports base, run the bundled tools and quote their arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GHWoRLauncherNative
{
    /// <summary>
    /// Builds ghm_custom_cache: one LIVE package (title 41560830) holding a single cmanifest, cdl
    /// and cdl_text PAK merged from the registered customs and, when asked, the installed export
    /// base. The merge works on the PAK directory entries only; it is a plain stand-in for the
    /// game's own song-list merge, which no package offers.
    /// </summary>
    static class CustomCacheV31
    {
        /// <summary>
        /// Title ID written into the cache header and checked again on read-back; the same number
        /// names the content folder ExportBase searches.
        /// </summary>
        internal const uint CacheTitleId = 0x41560830u;
        const uint LastEntryKey = 0x2CB3EF3Bu; // QBKey(".last")

        /// <summary>
        /// Outcome of Build: Skipped when no source had custom cdl metadata, Built only after the
        /// written package read back and replaced outPath; Warnings collects per-source problems
        /// that did not stop the build.
        /// </summary>
        internal sealed class BuildResult
        {
            public bool Built, Skipped;
            public int MetadataPackages, Songs;
            public string Backend = "";
            public readonly List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Throws on a PAK collision, an unreadable export base package or a failed write; a source
        /// that fails to read or has no custom cdl only adds a warning. Custom sources go into
        /// pieces first and export base packages after them, so MergePaks keeps custom entries in
        /// front.
        /// </summary>
        public static BuildResult Build(string root, string userRoot, string outPath, IEnumerable<string> sources, bool includeExportBase)
        {
            BuildResult r = new BuildResult();
            var pieces = new List<KeyValuePair<string, Dictionary<string, byte[]>>>();
            // Distinct cdl numbers of 2000000000 or more; cdl2000000001.pak.xen and
            // cdl2000000001_text.pak.xen add one number, not two.
            var songs = new HashSet<long>();
            foreach (string source in sources)
            {
                Dictionary<string, byte[]> metadata;
                try { metadata = ReadMetadata(source); }
                catch (Exception ex) { r.Warnings.Add(Path.GetFileName(source) + ": " + ex.Message); continue; }
                if (!WoRStfsCacheReader.HasCustomCdl(metadata)) { r.Warnings.Add(Path.GetFileName(source) + ": no custom cdl metadata (official or empty)."); continue; }
                r.MetadataPackages++;
                pieces.Add(new KeyValuePair<string, Dictionary<string, byte[]>>(source, metadata));
                foreach (long number in CdlNumbers(metadata.Keys)) if (number >= 2000000000L) songs.Add(number);
            }
            // Returns before anything is written when no source qualified, so an existing cache
            // stays untouched.
            if (r.MetadataPackages == 0) { r.Skipped = true; return r; }
            if (includeExportBase)
                foreach (string support in ExportBase(userRoot)) pieces.Add(new KeyValuePair<string, Dictionary<string, byte[]>>(support, ReadMetadata(support)));

            var merged = new List<KeyValuePair<string, byte[]>>();
            // Three kinds, each becoming one merged file: manifests, cdl PAKs that are not text
            // PAKs, and the _text PAKs; cdl2000000001_text.pak.xen starts with cdl but goes only
            // to the third kind.
            foreach (Func<string, bool> kind in new Func<string, bool>[] {
                n => n.StartsWith("cmanifest_", StringComparison.OrdinalIgnoreCase),
                n => n.StartsWith("cdl", StringComparison.OrdinalIgnoreCase) && !n.EndsWith("_text.pak.xen", StringComparison.OrdinalIgnoreCase),
                n => n.EndsWith("_text.pak.xen", StringComparison.OrdinalIgnoreCase) })
            {
                // All files of this kind from every piece in source order, each tagged with its
                // source path for collision messages.
                var paks = pieces.SelectMany(p => p.Value.Where(f => kind(f.Key)).Select(f => Tuple.Create(p.Key, f.Key, f.Value))).ToList();
                // The merged file takes the first match's name in lower case, so sources holding
                // cdl2000000001 and cdl2000000002 yield only cdl2000000001.pak.xen; a kind with no
                // files is left out.
                if (paks.Count > 0) merged.Add(new KeyValuePair<string, byte[]>(paks[0].Item2.ToLowerInvariant(), MergePaks(paks)));
            }

            // The package is written and read back beside the cache, and replaces it only then,
            // so a failure leaves the old cache as it was.
            string temp = outPath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                // The display name written here is what ReadStfsPackageTitle later returns.
                WriteLivePackage(temp, CacheTitleId, "GH Metallica Custom Songs", merged);
                // Read-back compares title and file count with what was written; a mismatch throws
                // before outPath is touched.
                using (var check = new WoRStfsCacheReader(temp))
                    if (check.TitleId != CacheTitleId || check.ExtractCacheMetadata().Count != merged.Count) throw new InvalidDataException("The written custom cache did not read back.");
                // Delete first, because File.Move does not overwrite an existing file.
                if (File.Exists(outPath)) File.Delete(outPath);
                File.Move(temp, outPath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            r.Songs = songs.Count;
            r.Built = true;
            r.Backend = "launcher STFS writer + PAK entry merge";
            return r;
        }

        /// <summary>
        /// The seed is the installed export base, else the cache at cachePath. Songs counts the
        /// distinct cdl numbers in its metadata.
        /// </summary>
        public static bool CompatibilitySeedPreflight(string userRoot, string cachePath, out int songs, out string source)
        {
            songs = 0;
            source = "-";
            List<string> seed = ExportBase(userRoot);
            // The existing cache is used only when no export base package is installed.
            if (seed.Count == 0 && File.Exists(cachePath)) seed.Add(cachePath);
            if (seed.Count == 0) return false;
            try
            {
                // Unlike Build, every cdl number counts here, with no 2000000000 floor;
                // cdl101.pak.xen and cdl101_text.pak.xen still give one number.
                songs = seed.SelectMany(path => CdlNumbers(ReadMetadata(path).Keys)).Distinct().Count();
                source = string.Join("|", seed.ToArray());
            }
            catch { songs = 0; return false; }
            // A seed that reads but holds no cdl files also reports failure.
            return songs > 0;
        }

        /// <summary>
        /// Reads the display name WriteLivePackage stores: 0x80 bytes at 0x411, decoded as
        /// big-endian UTF-16, cut at the first NUL and trimmed. FileShare.ReadWrite lets the file
        /// open even while another handle has it open for writing.
        /// </summary>
        public static string ReadStfsPackageTitle(string path)
        {
            byte[] name = new byte[0x80];
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                s.Position = 0x411;
                if (s.Read(name, 0, name.Length) != name.Length) throw new InvalidDataException("The package has no display name.");
            }
            string text = Encoding.BigEndianUnicode.GetString(name);
            // The writer copies at most 0x7E title bytes, so for its packages the last UTF-16 unit
            // of this window is zero and a NUL is always found.
            int nul = text.IndexOf('\0');
            return (nul >= 0 ? text.Substring(0, nul) : text).Trim();
        }

        /// <summary>
        /// Both tools run through the same RunTool.
        /// </summary>
        public static string RunOnyx(string exe, string arguments, string workDir) { return RunTool(exe, arguments, workDir); }
        public static string RunHoneycomb(string exe, string arguments, string workDir) { return RunTool(exe, arguments, workDir); }
        /// <summary>
        /// Tools resolve under the application's Tools folder; a missing executable throws
        /// FileNotFoundException with the expected path.
        /// </summary>
        public static string PrepareInternalOnyx(string userRoot) { return ToolPath("Onyx", "onyx.exe"); }
        public static string PrepareInternalHoneycomb(string userRoot) { return ToolPath("Honeycomb", "Honeycomb.exe"); }

        /// <summary>
        /// Creates the folder under local application data on every call; CreateDirectory does
        /// nothing when it already exists.
        /// </summary>
        public static string LauncherLocalRoot(string name)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GH Metallica Launcher", name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// One argument for a Windows command line: quoted when it holds a space, tab or quote,
        /// with the backslashes before a quote doubled.
        /// </summary>
        public static string QuoteArg(string value)
        {
            // Returned unquoted only when non-empty and free of space, tab and quote; an empty
            // string becomes a pair of quotes so it still counts as one argument.
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                // Backslashes are held back until the next character shows whether they precede a
                // quote: for x\"y the one held backslash becomes three before the quote, while x\y
                // keeps its single backslash.
                if (c == '\\') { slashes++; continue; }
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled because the closing quote follows them: C:\a b\
            // ends with two backslashes before the final quote.
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }

        static string ToolPath(string folder, string exe)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", folder, exe);
            if (!File.Exists(path)) throw new FileNotFoundException("Missing launcher tool: " + path, path);
            return path;
        }

        static string RunTool(string exe, string arguments, string workDir)
        {
            // Runs without a window and captures both pipes; relative paths in the arguments
            // resolve against workDir.
            ProcessStartInfo info = new ProcessStartInfo(exe, arguments) { WorkingDirectory = workDir, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                // Stderr drains asynchronously while stdout is read to the end, so a tool that
                // fills its stderr pipe cannot stall the read; the output is stdout followed by
                // stderr.
                var errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                // A non-zero exit code throws with the combined output, so the caller sees the
                // tool's own messages.
                if (process.ExitCode != 0) throw new InvalidOperationException(Path.GetFileName(exe) + " failed with exit code " + process.ExitCode + ":\r\n" + output);
                return output;
            }
        }

        /// <summary>
        /// An STFS file through the reader; a folder through its loose metadata files.
        /// </summary>
        static Dictionary<string, byte[]> ReadMetadata(string source)
        {
            // Case-insensitive keys; a path that is neither a file nor a folder returns this
            // dictionary empty.
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(source))
                using (var reader = new WoRStfsCacheReader(source)) return reader.ExtractCacheMetadata();
            if (Directory.Exists(source))
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                    if (WoRStfsCacheReader.IsCacheMetadataName(Path.GetFileName(file))) files[Path.GetFileName(file)] = File.ReadAllBytes(file);
            return files;
        }

        /// <summary>
        /// The installed "Missing Exports" support packages, by the rule MissingExportsPresent uses.
        /// </summary>
        static List<string> ExportBase(string userRoot)
        {
            // Packages for the cache title sit under this fixed content path below userRoot; a
            // missing folder means no export base.
            string dir = Path.Combine(userRoot, "Content", "0000000000000000", "41560830", "00000002");
            if (!Directory.Exists(dir)) return new List<string>();
            // Files and folders both count when Missing Exports appears anywhere in the name;
            // sorting case-insensitively gives a stable merge order.
            return Directory.GetFileSystemEntries(dir).Where(p => Path.GetFileName(p).IndexOf("Missing Exports", StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }

        static IEnumerable<long> CdlNumbers(IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                // Matches only cdl<digits>.pak.xen and cdl<digits>_text.pak.xen in any case; _song
                // files, cmanifest names and digit runs too long for a long are skipped.
                Match m = Regex.Match(name, @"^cdl([0-9]+)(?:_text)?\.pak\.xen$", RegexOptions.IgnoreCase);
                long number;
                if (m.Success && long.TryParse(m.Groups[1].Value, out number)) yield return number;
            }
        }

        /// <summary>
        /// Big-endian 32-bit read and write, used for PAK directory fields and STFS header values.
        /// </summary>
        static uint BE(byte[] b, int at) { return (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]); }
        static void PutBE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        /// <summary>
        /// Joins the entries of PAK directories (32-byte big-endian entries: extension key, data
        /// offset from the entry's own start, size, asset context, full-name key, short-name key,
        /// parent, flags; ended by the .last entry) in source order. A full-name key seen before
        /// is kept once when its bytes are equal and refused when they differ.
        /// </summary>
        static byte[] MergePaks(List<Tuple<string, string, byte[]>> paks)
        {
            // entries and data stay parallel: entry i's eight fields and its body bytes.
            var entries = new List<uint[]>();
            var data = new List<byte[]>();
            // Full-name key mapped to the first source and body seen, across all PAKs of this
            // kind.
            var seen = new Dictionary<uint, Tuple<string, byte[]>>();
            // Only the first PAK's .last entry and data are kept. Every PAK must reach its .last
            // or the loop throws, so last is set before it is appended.
            uint[] last = null;
            byte[] lastData = null;
            foreach (var pak in paks)
            {
                byte[] bytes = pak.Item3;
                // Walks the directory 32 bytes at a time until the .last entry, since there is no
                // count field.
                for (int at = 0; ; at += 32)
                {
                    if (at + 32 > bytes.Length) throw new InvalidDataException(pak.Item2 + " in " + pak.Item1 + " has no .last entry.");
                    uint[] entry = Enumerable.Range(0, 8).Select(i => BE(bytes, at + i * 4)).ToArray();
                    // Widened to long so a large offset cannot wrap before the bounds check.
                    long start = at + (long)entry[1];
                    if (start + entry[2] > bytes.Length) throw new InvalidDataException(pak.Item2 + " in " + pak.Item1 + " has an entry past its end.");
                    byte[] body = bytes.Skip((int)start).Take((int)entry[2]).ToArray();
                    if (entry[0] == LastEntryKey)
                    {
                        if (last == null) { last = entry; lastData = body; }
                        break;
                    }
                    Tuple<string, byte[]> earlier;
                    // A repeated full-name key with equal bytes is dropped; different bytes abort
                    // the build with both sources named.
                    if (seen.TryGetValue(entry[4], out earlier))
                    {
                        if (!earlier.Item2.SequenceEqual(body))
                            throw new InvalidDataException("Custom metadata collision in " + pak.Item2 + ": " + earlier.Item1 + " and " + pak.Item1 + " hold different data under the same name.");
                        continue;
                    }
                    seen[entry[4]] = Tuple.Create(pak.Item1, body);
                    entries.Add(entry);
                    data.Add(body);
                }
            }
            entries.Add(last);
            data.Add(lastData);
            // The directory of entries.Count×32 bytes comes first, then each body at the next
            // 16-byte boundary. With three entries the directory is 96 bytes; a 5-byte body at 96
            // ends at 101, so the next starts at 112 and its entry offset is 112 − 32 = 80.
            int offset = entries.Count * 32;
            var output = new List<byte>(new byte[offset]);
            byte[] directory = new byte[offset];
            for (int i = 0; i < entries.Count; i++)
            {
                offset = (offset + 15) & ~15;
                while (output.Count < offset) output.Add(0);
                // Only the offset is rewritten, relative to this entry's own position; sizes, keys
                // and flags keep their source values.
                entries[i][1] = (uint)(offset - i * 32);
                for (int f = 0; f < 8; f++) PutBE(directory, i * 32 + f * 4, entries[i][f]);
                output.AddRange(data[i]);
                offset = output.Count;
            }
            byte[] result = output.ToArray();
            // The finished directory overwrites the zero placeholder reserved at the start of
            // output.
            Array.Copy(directory, result, directory.Length);
            return result;
        }

        /// <summary>
        /// Writes a LIVE package with one level-0 hash table, so at most 170 blocks of file table
        /// and data. Paths may hold folders ("songs/cdl1.pak.xen"); each file's blocks are
        /// consecutive and also chained through the hash entries.
        /// </summary>
        internal static void WriteLivePackage(string path, uint titleId, string displayName, IList<KeyValuePair<string, byte[]>> files)
        {
            // The output is the 0xA000-byte header, one 0x1000-byte hash table block, then the
            // body, whose first blocks hold the file table.
            const int headerSize = 0x971A, dataStart = 0xA000, block = 0x1000;
            // Parallel lists, one item per file-table entry: name, parent index (0xFFFF at the
            // root), and index into files or -1 for a folder.
            var names = new List<string>();
            var parents = new List<int>();
            // Folders are keyed by full path, case-insensitively, so songs/deep is created once
            // and reused by later files.
            var folderIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var fileIndex = new List<int>();
            foreach (var file in files)
            {
                string[] parts = file.Key.Split('/', '\\');
                int parent = 0xFFFF;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    string folder = string.Join("/", parts, 0, i + 1);
                    int index;
                    if (!folderIndex.TryGetValue(folder, out index)) { index = names.Count; folderIndex[folder] = index; names.Add(parts[i]); parents.Add(parent); fileIndex.Add(-1); }
                    parent = index;
                }
                // The count of non-negative indexes so far equals this file's position in files,
                // since each file adds exactly one.
                names.Add(parts[parts.Length - 1]); parents.Add(parent); fileIndex.Add(fileIndex.Count(x => x >= 0));
            }
            // Each table entry is 0x40 bytes, 64 per block. The test package has six entries
            // (cmanifest, songs, the cdl file, deep, the text file, the song file), so one table
            // block plus 1+3+1+1 data blocks gives 7 in total.
            int tableBlocks = Math.Max(1, (names.Count + 63) / 64);
            int total = tableBlocks + files.Sum(f => (f.Value.Length + block - 1) / block);
            // One 0x1000-byte hash table holds 170 entries of 0x18 bytes (170 × 24 = 4080), which
            // caps table plus data blocks.
            if (total > 170) throw new InvalidOperationException("The package needs more than 170 blocks, past one hash table.");

            byte[] body = new byte[total * block];
            // Blocks whose hash entry ends a chain: the last table block and the last block of
            // each non-empty file.
            var chainEnds = new HashSet<int> { tableBlocks - 1 };
            int next = tableBlocks;
            for (int e = 0; e < names.Count; e++)
            {
                int at = e * 0x40;
                byte[] name = Encoding.ASCII.GetBytes(names[e]);
                // Names are ASCII in a 0x28-byte field; an empty path part, such as one from a
                // leading slash, throws here.
                if (name.Length == 0 || name.Length > 0x28) throw new ArgumentException("STFS names take 1 to 40 bytes: " + names[e]);
                Array.Copy(name, 0, body, at, name.Length);
                int blocks = 0, start = 0, size = 0;
                if (fileIndex[e] >= 0)
                {
                    byte[] content = files[fileIndex[e]].Value;
                    size = content.Length;
                    blocks = (size + block - 1) / block;
                    // Files get consecutive blocks in file-table order; an empty file gets start 0
                    // and no blocks.
                    start = blocks > 0 ? next : 0;
                    Array.Copy(content, 0, body, start * block, size);
                    next += blocks;
                    if (blocks > 0) chainEnds.Add(next - 1);
                }
                // The low bits hold the name length; 0x80 marks a folder and 0x40 is the
                // consecutive-blocks flag the test clears.
                body[at + 0x28] = (byte)(name.Length | (fileIndex[e] < 0 ? 0x80 : 0x40));
                for (int i = 0; i < 3; i++)
                {
                    // Block count is written twice, and block numbers as 3-byte little-endian
                    // values, unlike the big-endian parent and size.
                    body[at + 0x29 + i] = body[at + 0x2C + i] = (byte)(blocks >> (8 * i));
                    body[at + 0x2F + i] = (byte)(start >> (8 * i));
                }
                body[at + 0x32] = (byte)(parents[e] >> 8); body[at + 0x33] = (byte)parents[e];
                PutBE(body, at + 0x34, (uint)size);
            }

            byte[] table = new byte[block];
            using (SHA1 sha = SHA1.Create())
            {
                // Each hash entry holds the SHA-1 of its block, 0x80 at 0x14, then the next block
                // number as 3 big-endian bytes, or 0xFFFFFF at a chain end.
                for (int b = 0; b < total; b++)
                {
                    Array.Copy(sha.ComputeHash(body, b * block, block), 0, table, b * 0x18, 20);
                    table[b * 0x18 + 0x14] = 0x80;
                    int following = chainEnds.Contains(b) ? 0xFFFFFF : b + 1;
                    table[b * 0x18 + 0x15] = (byte)(following >> 16); table[b * 0x18 + 0x16] = (byte)(following >> 8); table[b * 0x18 + 0x17] = (byte)following;
                }
                byte[] header = new byte[dataStart];
                Encoding.ASCII.GetBytes("LIVE").CopyTo(header, 0);
                PutBE(header, 0x340, headerSize);
                PutBE(header, 0x344, 2); // marketplace content
                // Counts the body blocks plus the hash table block.
                PutBE(header, 0x350, (uint)((total + 1) * block));
                PutBE(header, 0x360, titleId);
                header[0x379] = 0x24;
                header[0x37B] = 1; // one copy of each hash table
                header[0x37C] = (byte)tableBlocks; header[0x37D] = (byte)(tableBlocks >> 8);
                // The header holds the SHA-1 of the hash table, so every table entry must be
                // filled before this point.
                sha.ComputeHash(table).CopyTo(header, 0x381);
                PutBE(header, 0x395, (uint)total);
                byte[] title = Encoding.BigEndianUnicode.GetBytes(displayName ?? "");
                // At most 0x7E bytes go into the 0x80 window ReadStfsPackageTitle reads, so a
                // longer name is cut.
                Array.Copy(title, 0, header, 0x411, Math.Min(title.Length, 0x7E));
                // FileMode.Create truncates any file already at path.
                using (FileStream s = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    s.Write(header, 0, header.Length);
                    s.Write(table, 0, table.Length);
                    s.Write(body, 0, body.Length);
                }
            }
        }
    }
}

/*
 * Swaps one compressed region of the game's qb.pab.xen for a payload embedded in the launcher, but
 * only when every related file matches a known SHA-256 digest. Install checks the game root, then
 * the qb.pak.xen and compress.toc.xen digests, then the current pab digest. If the pab matches one
 * of three earlier known digests, Install starts from the saved backup instead. ReplaceChunk edits
 * the byte array in memory, and Hash produces the uppercase hex form the constants use. The result
 * is written through a temp file and File.Replace only when a backup holding the original digest
 * exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace GHWoRLauncherNative
{
    static class MetallicaDebugMenu
    {
        /// <summary>
        /// Expected SHA-256 digests as 64 uppercase hex characters, the same form Hash returns, so
        /// they compare with plain string equality.
        /// </summary>
        const string OriginalPak = "4F3A3A88B68E25C763CBDA63E1D81FD84093BA39102BC0A6DDB4045DB146D991";
        const string OriginalPab = "CA93028D5EC34893290C5612B6E13B126F608CE822F608D1A6D220CA21036B1A";
        const string PreviousTweaksPab = "7ACB2198AC2122DDB71E3552CB73555F7D5FAA61DB07C357DADD3FEDCD9A8B4D";
        const string PreviousPausePab = "3CAB2EAB1E7DF1E133D71C6C10E92A3ADFD0D0E2B8A65CE3684ABCA2A364CB62";
        const string PreviousMainMenuPab = "F8A49C721A84F384D271CF25CACDA35951CEFEABA7AF532C61C5D64326FC3484";
        const string PatchedPab = "BD3DFC5417E281C74F4E9E7397E234BE940BD0F4254CC44FEDC306E2321C7F04";
        const string OriginalToc = "591F14CF8215948EC791CE6D651DA768E59079248BA5FF42B898179DD863DEC2";

        /// <summary>
        /// Byte position and length of the region ReplaceChunk rewrites. Its first HeaderSize bytes
        /// are kept apart from the payload area, so the payload can hold at most 290816 - 128 =
        /// 290688 bytes.
        /// </summary>
        const int ChunkOffset = 1742848;
        const int ChunkSpan = 290816;
        const int HeaderSize = 128;

        internal static void Install(string gameRoot)
        {
            try
            {
                // Returns without doing anything unless the root is an absolute path that holds
                // default.xex.
                if (string.IsNullOrWhiteSpace(gameRoot) || !Path.IsPathRooted(gameRoot) || !File.Exists(Path.Combine(gameRoot, "default.xex"))) return;
                string data = Path.Combine(gameRoot, "DATA");
                string compressed = Path.Combine(data, "COMPRESSED");
                string pak = Path.Combine(compressed, "PAK", "qb.pak.xen");
                string pab = Path.Combine(compressed, "PAK", "qb.pab.xen");
                string toc = Path.Combine(compressed, "compress.toc.xen");
                // Stops if loose copies exist under DATA\PAK, if any compressed file is absent, or
                // if qb.pak.xen or compress.toc.xen differ from the expected digests, so only one
                // exact file set is touched.
                if (File.Exists(Path.Combine(data, "PAK", "qb.pak.xen")) ||
                    File.Exists(Path.Combine(data, "PAK", "qb.pab.xen")) ||
                    !File.Exists(pak) || !File.Exists(pab) || !File.Exists(toc) ||
                    Hash(File.ReadAllBytes(pak)) != OriginalPak ||
                    Hash(File.ReadAllBytes(toc)) != OriginalToc) return;
                byte[] patched = File.ReadAllBytes(pab);
                string current = Hash(patched);
                string backup = pab + ".antes_debug_menu.bak";
                // A pab that already has one of the three earlier known digests is rebuilt from
                // the backup, if one exists. Without a backup, the digest check on the next line
                // rejects it.
                if (current == PreviousTweaksPab || current == PreviousPausePab || current == PreviousMainMenuPab) { if (File.Exists(backup)) patched = File.ReadAllBytes(backup); }
                if (Hash(patched) != OriginalPab) return;
                ReplaceChunk(patched, ChunkOffset, ChunkSpan, "ghm_debug_chunk.deflate");
                // Checks the in-memory result before any write. InvalidDataException is not in the
                // catch filter, so this failure leaves Install as an exception.
                if (Hash(patched) != PatchedPab) throw new InvalidDataException("Unexpected Metallica QB checksum.");
                // The GUID-named temp sits beside the pab, which keeps it on the same volume, as
                // File.Replace needs.
                string temp = pab + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // The finally block removes the temp on every path. After a successful
                // File.Replace the temp no longer exists, and File.Delete then does nothing.
                try
                {
                    File.WriteAllBytes(temp, patched);
                    // Re-hashes the file on disk and goes on only if it still matches the digest
                    // read earlier, so a file changed in between is left alone.
                    if (Hash(File.ReadAllBytes(pab)) == current)
                    {
                        // The backup is copied from the untouched pab once and is never
                        // overwritten. Replacement happens only if that backup holds the original
                        // digest.
                        if (!File.Exists(backup)) File.Copy(pab, backup);
                        if (Hash(File.ReadAllBytes(backup)) == OriginalPab) File.Replace(temp, pab, null);
                    }
                }
                finally { File.Delete(temp); }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                // Common file-system and path failures are logged as warnings and otherwise
                // ignored.
                Trace.TraceWarning("Metallica QB: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Zeroes the payload area after the header and copies the embedded resource into it. It
        /// then stores the payload length big-endian at chunkOffset + 8; bytes past the payload
        /// stay zero.
        /// </summary>
        static void ReplaceChunk(byte[] bytes, int chunkOffset, int chunkSpan, string resourceName)
        {
            using (Stream replacement = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                int capacity = chunkSpan - HeaderSize;
                if (replacement == null || replacement.Length > capacity) throw new InvalidDataException("Invalid Metallica QB payload.");
                int length = (int)replacement.Length;
                int start = chunkOffset + HeaderSize;
                Array.Clear(bytes, start, capacity);
                int offset = 0;
                while (offset < length)
                {
                    // Stream.Read may return fewer bytes than asked, so it loops. A zero-byte read
                    // before length bytes means the resource ended early.
                    int read = replacement.Read(bytes, start + offset, length - offset);
                    if (read == 0) throw new EndOfStreamException();
                    offset += read;
                }
                // Subtraction binds tighter than >>, so the shifts are 24, 16, 8 and 0. A length
                // of 0x00012345 yields the bytes 00 01 23 45.
                for (int i = 0; i < 4; i++) bytes[chunkOffset + 8 + i] = (byte)(length >> 24 - i * 8);
            }
        }

        static string Hash(byte[] bytes)
        {
            // BitConverter yields text like "AB-CD-…", so removing the dashes gives the
            // 64-character uppercase form.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
    }
}

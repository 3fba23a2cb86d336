using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GHWoRLauncherNative;

namespace GHMetallicaLauncher.Tests
{
    /// <summary>
    /// Test data: PAK directories and LIVE packages made with the launcher's own STFS writer.
    /// </summary>
    static class Packages
    {
        static void Put(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        /// <summary>
        /// A PAK with one entry per full-name key, each holding its data, ended by .last.
        /// </summary>
        public static byte[] Pak(params KeyValuePair<uint, string>[] files)
        {
            int count = files.Length + 1, at = count * 32;
            var data = files.Select(f => System.Text.Encoding.ASCII.GetBytes(f.Value)).Concat(new[] { new byte[] { 0xAB, 0xAB, 0xAB, 0xAB } }).ToList();
            byte[] pak = new byte[at + data.Sum(d => d.Length)];
            for (int i = 0; i < count; i++)
            {
                Put(pak, i * 32, i < files.Length ? 0xA7F505C4u : 0x2CB3EF3Bu);
                Put(pak, i * 32 + 4, (uint)(at - i * 32));
                Put(pak, i * 32 + 8, (uint)data[i].Length);
                Put(pak, i * 32 + 16, i < files.Length ? files[i].Key : 0x897CE1FDu);
                data[i].CopyTo(pak, at);
                at += data[i].Length;
            }
            return pak;
        }

        public static KeyValuePair<uint, string> Entry(uint key, string text) { return new KeyValuePair<uint, string>(key, text); }

        /// <summary>
        /// A song's metadata: a cmanifest, cdl and cdl_text PAK for cdl number n, each with an
        /// entry of its own and one entry every song shares.
        /// </summary>
        public static KeyValuePair<string, byte[]>[] Song(long n, string cdlText = null)
        {
            return new[]
            {
                File("cmanifest_a6844ca7.pak.xen", Pak(Entry((uint)n, "manifest " + n), Entry(1, "shared"))),
                File("cdl" + n + ".pak.xen", Pak(Entry((uint)n, cdlText ?? "song " + n))),
                File("cdl" + n + "_text.pak.xen", Pak(Entry((uint)n, "text " + n))),
            };
        }

        public static KeyValuePair<string, byte[]> File(string name, byte[] data) { return new KeyValuePair<string, byte[]>(name, data); }

        public static string Write(string path, uint titleId, string name, params KeyValuePair<string, byte[]>[] files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            CustomCacheV31.WriteLivePackage(path, titleId, name, files);
            return path;
        }
    }
}

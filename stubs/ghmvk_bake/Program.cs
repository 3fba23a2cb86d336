// Stand-in for shaders/ghmvk_bake.exe, the renderer's shader-pack baker, which is not rebuilt
// here. It counts the records of the two joined caches by the launcher's own cache rules and
// writes a pack of that size with the header the launcher reads; the records stay zero.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 4) { Console.Error.WriteLine("usage: ghmvk_bake <shaders.xsh> <materials.xpso> <pack> <scale>"); return 1; }
        uint shaders = Count(File.ReadAllBytes(args[0]), 8, true), variants = Count(File.ReadAllBytes(args[1]), 12, false);
        uint scale = uint.Parse(args[3]);
        using (BinaryWriter w = new BinaryWriter(File.Create(args[2])))
        {
            foreach (uint value in new uint[] { 0x4B563547u, 1, scale, shaders, variants, 0 }) w.Write(value);
            w.Write(new byte[shaders * 80 + variants * 24]);
        }
        Console.WriteLine("ghmvk_bake: " + shaders + " shaders, " + variants + " variants, " + scale + "x");
        return 0;
    }

    /// <summary>
    /// A shader record is 12 bytes plus four per dword counted at +8 (top bit masked); a
    /// material record is 72 bytes.
    /// </summary>
    static uint Count(byte[] bytes, int header, bool shaders)
    {
        uint count = 0;
        for (int at = header; at + (shaders ? 12 : 72) <= bytes.Length; count++)
        {
            int size = shaders ? 12 + (int)(BitConverter.ToUInt32(bytes, at + 8) & 0x7fffffffu) * 4 : 72;
            if (at + size > bytes.Length) break;
            at += size;
        }
        return count;
    }
}

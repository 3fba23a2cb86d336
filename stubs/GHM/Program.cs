// Stand-in for GHM.exe, the recompiled game runtime, which is not rebuilt here. It does the two
// things the launcher hands it: the direct STFS installer and, in play mode, the runtime log.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

// The launcher looks for this ASCII marker in the runtime's bytes; an attribute keeps it ASCII.
[assembly: AssemblyDescription("GHWOR DIRECT NATIVE INSTALL")]

static class Program
{
    static int Main(string[] args)
    {
        string root = Directory.GetCurrentDirectory();
        if (Environment.GetEnvironmentVariable("GHWOR_DIRECT_INSTALL_ONLY") == "1")
        {
            foreach (string package in (Environment.GetEnvironmentVariable("GHWOR_DIRECT_INSTALL_STFS") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try { Install(root, package); }
                catch (Exception ex) { Console.Error.WriteLine("GHM direct install failed: " + package + ": " + ex.Message); return 2; }
            }
            return 0;
        }
        // Play mode: one "key = value" line per --key=value argument.
        StringBuilder log = new StringBuilder();
        foreach (string arg in args)
        {
            Match m = Regex.Match(arg, "^--([A-Za-z0-9_]+)=(.*)$");
            if (m.Success) log.AppendLine(m.Groups[1].Value + " = " + m.Groups[2].Value);
        }
        Directory.CreateDirectory(Path.Combine(root, "logs"));
        File.WriteAllText(Path.Combine(root, "logs", "guitar_hero_warriors_of_rock_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".log"), log.ToString());
        return 0;
    }

    /// <summary>
    /// Copies the package under its embedded title id and writes the small header the launcher
    /// reads its name from: 00 00 00 01 00 00 00 02, then the name as UTF-16BE in 256 bytes.
    /// </summary>
    static void Install(string root, string package)
    {
        byte[] head = new byte[0x491];
        using (FileStream s = File.OpenRead(package))
            if (s.Read(head, 0, head.Length) != head.Length) throw new InvalidDataException("too short for an STFS header");
        string magic = Encoding.ASCII.GetString(head, 0, 4);
        if (magic != "CON " && magic != "LIVE" && magic != "PIRS") throw new InvalidDataException("not a CON/LIVE/PIRS package");
        uint titleId = (uint)(head[0x360] << 24 | head[0x361] << 16 | head[0x362] << 8 | head[0x363]);
        if (titleId == 0) throw new InvalidDataException("the embedded title id is zero");
        string name = Encoding.BigEndianUnicode.GetString(head, 0x411, 0x80).Split('\0')[0];

        string titleRoot = Path.Combine(UserRoot(root), "Content", "0000000000000000", titleId.ToString("X8"));
        string file = Path.GetFileName(package);
        Directory.CreateDirectory(Path.Combine(titleRoot, "00000002"));
        File.Copy(package, Path.Combine(titleRoot, "00000002", file), true);
        byte[] header = new byte[328];
        header[3] = 1;
        header[7] = 2;
        byte[] text = Encoding.BigEndianUnicode.GetBytes(name);
        Array.Copy(text, 0, header, 8, Math.Min(text.Length, 254));
        Directory.CreateDirectory(Path.Combine(titleRoot, "Headers", "00000002"));
        File.WriteAllBytes(Path.Combine(titleRoot, "Headers", "00000002", file + ".header"), header);
    }

    /// <summary>
    /// user_data_root from the toml in the working directory, else the launcher's default.
    /// </summary>
    static string UserRoot(string root)
    {
        string toml = Path.Combine(root, "ghm-launcher.toml");
        Match m = Regex.Match(File.Exists(toml) ? File.ReadAllText(toml) : "", "(?m)^\\s*user_data_root\\s*=\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        string value = m.Success ? Regex.Replace(m.Groups[1].Value, "\\\\(.)", "$1") : "";
        if (value.Trim().Length == 0) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Guitar Hero - Metallica");
        return value.Replace('\\', Path.DirectorySeparatorChar);
    }
}

// Stand-in for Tools/NativeWTDECompiler/GHWoRNativeWTDECompiler.exe, an outside converter that
// is not rebuilt here. It records the root it was given and the folder it runs in.
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string alpha = null;
        foreach (string arg in args) if (arg.StartsWith("--alpha=", StringComparison.Ordinal)) alpha = arg.Substring(8).Trim('"');
        if (string.IsNullOrEmpty(alpha)) { Console.Error.WriteLine("missing --alpha=<root>"); return 1; }
        Directory.CreateDirectory(Path.Combine(alpha, "logs"));
        File.AppendAllText(Path.Combine(alpha, "logs", "GHWoRNativeWTDECompiler.log"), "root=" + alpha + Environment.NewLine + "cwd=" + Directory.GetCurrentDirectory() + Environment.NewLine);
        return 0;
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GHWoRLauncherNative;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GHMetallicaLauncher.Tests
{
    /// <summary>
    /// One UI thread for every test, with its own message loop. Message boxes shown on it are
    /// answered with Reply and recorded in Boxes, so no test waits on a dialog.
    /// </summary>
    static class Ui
    {
        static readonly Control marshal;
        public static DialogResult Reply = DialogResult.OK;
        public static readonly List<string> Boxes = new List<string>();

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Control control = null;
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                var answer = new System.Windows.Forms.Timer { Interval = 50 };
                answer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "WorBox" && f.Visible).ToArray())
                    {
                        lock (Boxes) Boxes.Add(box.Controls.OfType<TextBox>().First().Text);
                        box.DialogResult = box.Controls.OfType<Button>().Any(b => b.DialogResult == Reply) ? Reply : DialogResult.OK;
                    }
                };
                answer.Start();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!ready.Wait(30000)) throw new InvalidOperationException("The UI thread did not start: no X display.");
            marshal = control;
        }

        public static T Run<T>(Func<T> action) { return (T)marshal.Invoke(action); }
        public static void Run(Action action) { marshal.Invoke(action); }

        /// <summary>
        /// Lets the UI thread handle its messages (idle work included) for the given time.
        /// </summary>
        public static void Pump(int milliseconds) { Thread.Sleep(milliseconds); Run(() => Application.DoEvents()); }

        public static string LastBox { get { lock (Boxes) return Boxes.LastOrDefault() ?? ""; } }
    }

    /// <summary>
    /// A temporary install root with the launcher's toml, the GHM.exe stand-in and the
    /// placeholder renderer files, and a user data root beside it.
    /// </summary>
    sealed class Install : IDisposable
    {
        public readonly string Root, User;
        readonly List<Form> forms = new List<Form>();
        public static string Bin { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public Install(string toml = "", bool game = true)
        {
            Root = Path.Combine(Path.GetTempPath(), "ghm-test-" + Guid.NewGuid().ToString("N"));
            User = Path.Combine(Root, "user");
            Directory.CreateDirectory(User);
            if (toml != null) File.WriteAllText(TomlPath, "user_data_root = \"" + User.Replace("\\", "\\\\") + "\"\n" + toml);
            foreach (string f in new[] { "rexruntime.dll", "rexgpu-ghmvk.dll" }) File.WriteAllText(Path.Combine(Root, f), "placeholder");
            if (game) File.Copy(Path.Combine(Bin, "GHM.exe"), Path.Combine(Root, "GHM.exe"));
        }

        public string TomlPath { get { return Path.Combine(Root, "ghm-launcher.toml"); } }
        public string Toml { get { return File.ReadAllText(TomlPath); } }
        public string Content(params string[] parts) { return Path.Combine(new[] { User, "Content", "0000000000000000" }.Concat(parts).ToArray()); }

        /// <summary>
        /// A launcher window on this root, closed with the root, so that later tests find no
        /// stray window among the open forms.
        /// </summary>
        public LauncherForm Form() { return Ui.Run(() => { var f = new LauncherForm(Root); f.CreateControl(); forms.Add(f); return f; }); }

        /// <summary>
        /// Runs the launcher exe as a user would, and returns its exit code.
        /// </summary>
        public int Launcher(string args)
        {
            var info = new ProcessStartInfo(Path.Combine(Bin, "GH Metallica Launcher.exe"), "--root=\"" + Root + "\" " + args) { UseShellExecute = false };
            using (Process p = Process.Start(info)) { p.WaitForExit(60000); return p.ExitCode; }
        }

        public void Dispose()
        {
            Ui.Run(() => forms.ForEach(f => f.Dispose()));
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    static class Reflect
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(this object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }

        public static object Call(this object o, string name, params object[] args)
        {
            MethodInfo m = o.GetType().GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == args.Length);
            try { return Ui.Run(() => m.Invoke(o, args)); }
            catch (TargetInvocationException ex)
            {
                Exception inner = ex;
                while (inner is TargetInvocationException) inner = inner.InnerException;
                throw inner;
            }
        }

        public static object CallStatic(this Type type, string name, params object[] args)
        {
            try { return type.GetMethod(name, Any).Invoke(null, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }
    }
}

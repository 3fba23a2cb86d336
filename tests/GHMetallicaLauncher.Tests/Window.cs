using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GHWoRLauncherNative;
using Xunit;

namespace GHMetallicaLauncher.Tests
{
    /// <summary>
    /// The launcher window as Main opens it, skin attached and the profile extension's idle work
    /// done. The extension joins one window per process, and reads the toml beside the launcher
    /// exe, so the window's root is the test output folder.
    /// </summary>
    public sealed class Window : IDisposable
    {
        internal readonly LauncherForm Form;
        public readonly string User = Path.Combine(Path.GetTempPath(), "ghm-window-" + Guid.NewGuid().ToString("N"));
        public string TomlPath { get { return Path.Combine(Install.Bin, "ghm-launcher.toml"); } }

        public Window()
        {
            Directory.CreateDirectory(User);
            File.WriteAllText(TomlPath, "user_data_root = \"" + User + "\"\n");
            foreach (string f in new[] { "rexruntime.dll", "rexgpu-ghmvk.dll" }) File.WriteAllText(Path.Combine(Install.Bin, f), "placeholder");
            Form = Ui.Run(() =>
            {
                GHWoRProfileR3.ProfileExtension.Bootstrap();
                var form = new LauncherForm(Install.Bin);
                GHWoRWarriorsLauncher.Skin.Attach(form);
                form.Show();
                return form;
            });
            for (int i = 0; i < 100 && (!Tabs.Contains("Perfil") || Tabs.Any(t => t.Trim().Length == 0)); i++) Ui.Pump(100);
        }

        public string[] Tabs { get { return Ui.Run(() => Form.Get<TabControl>("tabs").TabPages.Cast<TabPage>().Select(p => p.Text).ToArray()); } }

        /// <summary>
        /// Selects the tab, so its controls are visible and take clicks.
        /// </summary>
        public TabPage Page(string text)
        {
            return Ui.Run(() =>
            {
                TabControl tabs = Form.Get<TabControl>("tabs");
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(p => p.Text == text);
                return tabs.SelectedTab;
            });
        }

        public void Dispose()
        {
            Ui.Run(() => Form.Dispose());
            try { Directory.Delete(User, true); } catch { }
        }
    }

    [CollectionDefinition("window")]
    public class WindowCollection : ICollectionFixture<Window> { }
}

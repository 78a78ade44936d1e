/*
 * Installs a game executable embedded in this program into a per-user folder under local
 * application data, adds a Start menu shortcut and an optional desktop shortcut, and registers a
 * per-user uninstall entry that runs a copy of this setup with /uninstall. Main picks the
 * interface language, then either runs the uninstall path or shows the install dialog. Both paths
 * end any running Puzzle process first, so the executable is not locked when it is overwritten or
 * deleted. The install folder, executable and shortcut paths are shared static fields, so install
 * and uninstall touch the same locations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Norreto {
internal static class Setup {

    /// <summary>
    /// Registry path under the current user; DoInstall creates and fills it, and Uninstall deletes
    /// it.
    /// </summary>
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Norreto";

    /// <summary>
    /// Main must set this before the form is built, because the SetupForm constructor already calls
    /// T.
    /// </summary>
    private static string Lang = "cs";
    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Puzzle");
    private static readonly string ExePath = Path.Combine(InstallDir, "Puzzle.exe");
    private static readonly string StartMenuLink = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Puzzle.lnk");
    private static readonly string DesktopLink = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Puzzle.lnk");

    /// <summary>
    /// Looks up the key in the current language, then in the English table, and finally returns the
    /// key itself; for example, a key missing from both tables is shown as its raw name, such as
    /// setupDone.
    /// </summary>
    private static string T(string key) {
        string v;
        Dictionary<string, string> d;
        if (I18nTexts.All.TryGetValue(Lang, out d) && d.TryGetValue(key, out v)) return v;
        return I18nTexts.All["en"].TryGetValue(key, out v) ? v : key;
    }

    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Reduces the UI culture to two letters (en-US gives en); a language with no table falls
        // back to cs.
        string c = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Lang = I18nTexts.All.ContainsKey(c) ? c : "cs";

        // Only the first argument is checked, and the check ignores case, so /UNINSTALL works too;
        // uninstalling shows no form and returns before any message loop.
        if (args.Length > 0 && args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) {
            Uninstall();
            return;
        }
        Application.Run(new SetupForm());
    }

    /// <summary>
    /// Creates the shortcut through late-bound COM calls made by reflection: the working directory
    /// is the target's folder, the icon is index 0 of the target, and nothing is written to disk
    /// until Save.
    /// </summary>
    private static void CreateShortcut(string link, string target) {
        // Zástupce vytváří přes WScript.Shell (COM).
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell,
            new object[] { link });
        Type st = sc.GetType();
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc,
            new object[] { Path.GetDirectoryName(target) });
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc,
            new object[] { target + ",0" });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, sc,
            new object[] { "Puzzle – puzzle.example" });
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }

    private static void Uninstall() {
        // Waits up to three seconds for each process to exit; errors are ignored so the rest of
        // the removal still runs.
        foreach (Process p in Process.GetProcessesByName("Puzzle")) {
            try { p.Kill(); p.WaitForExit(3000); } catch {}
        }
        string[] paths = { StartMenuLink, DesktopLink, ExePath };
        // Each file is deleted in its own try, so one failure does not stop the others.
        foreach (string p in paths) {
            try { if (File.Exists(p)) File.Delete(p); } catch {}
        }
        // Passing false means a missing key raises no error.
        try { Registry.CurrentUser.DeleteSubKey(UninstallKey, false); } catch {}
        MessageBox.Show(T("setupUninstalled"), "Puzzle", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        // Složku nelze smazat, dokud v ní běží tento modul – až po „zavření" odinstalátoru.
        try {
            // The folder path is quoted so a path with spaces still works; cmd runs detached, so
            // this process can exit first.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 >nul & rmdir /s /q \"" + InstallDir + "\"");
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.CreateNoWindow = true;
            Process.Start(psi);
        } catch {}
    }

    /// <summary>
    /// Fixed-size dialog whose single button runs the whole install.
    /// </summary>
    private class SetupForm : Form {
        private readonly CheckBox desktop;
        private readonly Button install;
        private readonly Label status;

        public SetupForm() {
            Text = "Puzzle";
            Width = 560; Height = 360;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 12F);
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            Label title = new Label();
            title.Text = "🧩  " + T("name");
            title.AutoSize = false;
            title.Dock = DockStyle.Top;
            title.Height = 80;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.Font = new Font("Segoe UI", 22F, FontStyle.Bold);

            desktop = new CheckBox();
            desktop.Text = T("setupDesktopIcon");
            desktop.Checked = true;
            desktop.AutoSize = true;
            desktop.Location = new Point(60, 110);

            install = new Button();
            install.Text = T("setupInstall");
            install.Location = new Point(60, 160);
            install.Size = new Size(420, 60);
            install.FlatStyle = FlatStyle.Flat;
            install.BackColor = Color.FromArgb(67, 56, 202);
            install.ForeColor = Color.White;
            install.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            install.Cursor = Cursors.Hand;
            // DoInstall runs on the UI thread, so the window does not respond while files are
            // copied.
            install.Click += delegate { DoInstall(); };

            status = new Label();
            status.AutoSize = false;
            status.Location = new Point(20, 235);
            status.Size = new Size(500, 60);
            status.TextAlign = ContentAlignment.MiddleCenter;

            Controls.AddRange(new Control[] { title, desktop, install, status });
        }

        /// <summary>
        /// Disables the button to block a second run; on any exception it shows the message and
        /// enables the button again for a retry. Steps that already finished are not undone.
        /// </summary>
        private void DoInstall() {
            install.Enabled = false;
            try {
                foreach (Process p in Process.GetProcessesByName("Puzzle")) {
                    try { p.Kill(); p.WaitForExit(3000); } catch {}
                }
                Directory.CreateDirectory(InstallDir);

                // File.Create truncates an existing executable; if no resource has this name, the
                // stream is null and CopyTo throws, and the catch reports it.
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("Norreto.Puzzle.exe"))
                using (FileStream dst = File.Create(ExePath)) {
                    src.CopyTo(dst);
                }
                // Kopie setupu jako odinstalátor; the installed copy run again is that copy already.
                string setupCopy = Path.Combine(InstallDir, "Puzzle-Setup.exe");
                // When setup is run from the install folder it is already the uninstaller copy;
                // copying a file onto itself would fail.
                if (!string.Equals(Application.ExecutablePath, setupCopy, StringComparison.OrdinalIgnoreCase))
                    File.Copy(Application.ExecutablePath, setupCopy, true);

                CreateShortcut(StartMenuLink, ExePath);
                if (desktop.Checked) CreateShortcut(DesktopLink, ExePath);

                // CreateSubKey also opens an existing key, so a reinstall overwrites the same
                // values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                    key.SetValue("DisplayName", "Puzzle");
                    key.SetValue("Publisher", "games.example");
                    key.SetValue("DisplayIcon", ExePath);
                    key.SetValue("InstallLocation", InstallDir);
                    key.SetValue("URLInfoAbout", "https://puzzle.example");
                    // The quoted path plus /uninstall matches the argument that Main checks.
                    key.SetValue("UninstallString", "\"" + setupCopy + "\" /uninstall");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }

                status.ForeColor = Color.FromArgb(21, 128, 61);
                status.Text = T("setupDone");
                // Starts the game, then a UI-thread timer closes the dialog after 2.5 seconds so
                // the success message stays visible.
                Process.Start(ExePath);
                Timer close = new Timer();
                close.Interval = 2500;
                close.Tick += delegate { Close(); };
                close.Start();
            } catch (Exception ex) {
                status.ForeColor = Color.FromArgb(185, 28, 28);
                status.Text = ex.Message;
                install.Enabled = true;
            }
        }
    }
}

} // namespace Norreto

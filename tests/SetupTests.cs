/*
 * Tests the Puzzle-Setup assembly: that it embeds the built Puzzle.exe, that running it from the
 * install folder writes the game there and leaves its own file as it was, and that /uninstall
 * removes the game, the desktop shortcut and the uninstall registry key before the folder. The
 * tests work on the real per-user folders and HKCU key, and the install test drives the setup's
 * window from outside with xdotool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Norreto.Tests
{
    public class SetupTests
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Norreto";
        /// <summary>
        /// Loaded by name, so Puzzle-Setup must sit next to the test assembly.
        /// </summary>
        private static readonly Assembly SetupAssembly = Assembly.Load("Puzzle-Setup");
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Puzzle");

        [Fact]
        public void TheSetupCarriesTheBuiltGame()
        {
            // The resource is copied out whole and compared byte for byte with the Puzzle.exe
            // built beside the tests.
            using (Stream s = SetupAssembly.GetManifestResourceStream("Norreto.Puzzle.exe"))
            using (var carried = new MemoryStream())
            {
                s.CopyTo(carried);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Dir, "Puzzle.exe")), carried.ToArray());
            }
        }

        [Fact]
        public void InstallRunFromTheInstalledCopyWritesTheGameAndKeepsThatCopy()
        {
            string exe = Path.Combine(InstallDir, "Puzzle.exe");
            string setup = Path.Combine(InstallDir, "Puzzle-Setup.exe");
            Directory.CreateDirectory(InstallDir);
            File.Delete(exe);
            // Copying the setup into the install folder first makes the run start from the
            // installed copy.
            File.Copy(Path.Combine(Dir, "Puzzle-Setup.exe"), setup, true);
            using (Process run = Process.Start("mono", "\"" + setup + "\""))
            {
                try
                {
                    // Clicks the install button's middle in the setup's window, as a person would.
                    Process.Start("xdotool", "search --sync --onlyvisible --name ^Puzzle$ sleep 1 mousemove --window %1 270 190 click 1").WaitForExit();
                    // Waits until the game file has its full length, then one more second before
                    // checking that the setup's own file is unchanged.
                    Assert.True(Ui.WaitFor(() => File.Exists(exe) && new FileInfo(exe).Length == new FileInfo(Path.Combine(Dir, "Puzzle.exe")).Length));
                    System.Threading.Thread.Sleep(1000);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Dir, "Puzzle-Setup.exe")), File.ReadAllBytes(setup));
                }
                finally
                {
                    // Killed in finally so the setup process does not outlive a failing assertion.
                    run.Kill();
                }
            }
        }

        [Fact]
        public void UninstallRemovesTheGameTheShortcutAndTheKeyThenTheFolder()
        {
            string exe = Path.Combine(InstallDir, "Puzzle.exe");
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Puzzle.lnk");
            Directory.CreateDirectory(InstallDir);
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            File.Copy(Path.Combine(Dir, "Puzzle.exe"), exe, true);
            File.Copy(Path.Combine(Dir, "Puzzle-Setup.exe"), Path.Combine(InstallDir, "Puzzle-Setup.exe"), true);
            File.WriteAllText(link, "shortcut");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) key.SetValue("DisplayName", "Puzzle");
            // Programs started by name are looked up first in the stubs folder; the colon
            // separator is the Unix form of PATH, as under Mono.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Dir, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));

            // The message box is modal; the timer closes it and notes its caption.
            string shown = null;
            var closer = new Timer { Interval = 500 };
            closer.Tick += delegate
            {
                // Every open form is closed on each tick, and the caption of the last one closed
                // is kept.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) { shown = f.Text; f.Close(); }
            };
            closer.Start();
            // Main is private and static, so reflection finds it and runs it in this process,
            // where the timer can see its forms.
            SetupAssembly.GetType("Norreto.Setup").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new[] { "/uninstall" } });
            closer.Stop();

            Assert.Equal("Puzzle", shown);
            Assert.False(File.Exists(exe));
            Assert.False(File.Exists(link));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            // The folder still exists when Main returns and must disappear within 10 seconds, so
            // its removal happens after Main has finished.
            Assert.True(Directory.Exists(InstallDir));
            Assert.True(Ui.WaitFor(() => !Directory.Exists(InstallDir), 10));
        }
    }
}

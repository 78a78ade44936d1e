/*
 * Checks that MainForm opens in the language saved in language.txt, and that choosing another in
 * its one combo box retranslates the form at once and writes the new code to that file.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Norreto.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void OpensInTheSavedLanguageAndTheBoxSwitchesAndSavesIt()
        {
            Directory.CreateDirectory(App.DataDir);
            File.WriteAllText(Path.Combine(App.DataDir, "language.txt"), "en");
            MainForm.LoadLanguage();
            using (var form = new MainForm())
            {
                Assert.NotNull(Ui.Find<Label>(form, "Puzzles for Fun"));
                ComboBox box = Ui.All<ComboBox>(form).Single();
                Assert.Equal("English", box.Text);
                box.SelectedIndex = box.Items.IndexOf("Deutsch");
                Assert.NotNull(Ui.Find<Label>(form, "Puzzles zum Spaß"));
                Assert.NotNull(Ui.Find<Button>(form, I18nTexts.All["de"]["login"]));
                Assert.Equal("de", File.ReadAllText(Path.Combine(App.DataDir, "language.txt")));
                // Switching back to English disposes this German label, so a switch builds new
                // controls instead of only changing this one's text.
                Label title = Ui.Find<Label>(form, I18nTexts.All["de"]["chooseImage"]);
                box.SelectedIndex = box.Items.IndexOf("English");
                Assert.True(title.IsDisposed);
            }
        }
    }
}

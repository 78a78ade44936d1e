/*
 * Runs MainForm in English with no session and checks the gallery: card titles from the stub's
 * catalog, the piece-count buttons of each picture, the game view, the status text when no server
 * answers, and sign-in under a daily limit that pauses the game until sign-out.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Norreto.Tests
{
    public class GalleryTests
    {
        public GalleryTests() { App.Lang = "en"; Account.Token = null; }

        private static string[] PieceButtons(Form form)
        {
            // Only visible buttons are taken, in control order.
            return Ui.All<Button>(form).Where(b => b.Visible && b.Text.EndsWith(" pieces")).Select(b => b.Text).ToArray();
        }

        [Fact]
        public void CardsShowTheirTitlesAndOpenTheCatalogsCountsThenAGame()
        {
            using (new StubServer())
            using (var form = new MainForm())
            {
                form.Show();
                Assert.True(Ui.WaitFor(() => Ui.Find<Label>(form, "Colourful shapes") != null));
                Ui.Click(Ui.Find<Label>(form, "Sunset"));
                // Each picture has its own counts in the catalog, so the second card shows a
                // different set.
                Assert.Equal(new[] { "4 pieces", "16 pieces", "36 pieces" }, PieceButtons(form));
                Button sixteen = Ui.Find<Button>(form, "16 pieces");
                Ui.Click(sixteen);
                Assert.True(Ui.All<Board>(form).Single().Visible);
                Assert.Contains(Ui.All<Label>(form), l => l.Text.EndsWith("/16"));
                Ui.Click(Ui.Find<Button>(form, "← " + App.T("back")));
                Ui.Click(Ui.Find<Label>(form, "Colourful shapes"));
                Assert.Equal(new[] { "16 pieces", "36 pieces", "64 pieces", "100 pieces" }, PieceButtons(form));
                // By the time the other picture's buttons show, the earlier ones are disposed
                // rather than kept.
                Assert.True(sixteen.IsDisposed);
            }
        }

        [Fact]
        public void WithoutTheServerTheStatusLineShowsTheDatabaseText()
        {
            // No StubServer runs here, so the catalog request fails.
            using (var form = new MainForm())
            {
                form.Show();
                Assert.True(Ui.WaitFor(() => Ui.Find<Label>(form, App.T("database")) != null));
            }
        }

        [Fact]
        public void SigningInShowsTheNameAndTheDailyLimitPausesTheGameUntilSignOut()
        {
            // A limit of 0 blocks at the first heartbeat: the stub's total starts at 0, and 0 is
            // not under 0.
            using (new StubServer("--daily-limit 0"))
            using (var form = new MainForm())
            {
                form.Show();
                Assert.True(Ui.WaitFor(() => Ui.Find<Label>(form, "Sunset") != null));
                Ui.Click(Ui.Find<Label>(form, "Sunset"));
                Ui.Click(Ui.Find<Button>(form, "4 pieces"));
                // Sign-in goes through the stub's /authorize, which grants at once.
                Ui.Click(Ui.Find<Button>(form, App.T("login")));
                Assert.True(Ui.WaitFor(() => Ui.Find<Label>(form, App.T("r_daily"))?.Visible ?? false));
                Assert.True(Ui.Find<Label>(form, App.T("signedIn") + " Jana Nováková").Visible);
                // The time text is kept while the game is paused; after sign-out play resumes, so
                // the text must change within 5 seconds.
                Label info = Ui.All<Label>(form).Single(l => l.Text.StartsWith(App.T("time") + " "));
                string stopped = info.Text;
                Ui.Click(Ui.Find<Button>(form, App.T("logout")));
                Assert.False(Ui.Find<Label>(form, App.T("r_default")).Visible);
                Assert.True(Ui.Find<Button>(form, App.T("login")).Visible);
                Assert.True(Ui.WaitFor(() => info.Text != stopped, 5));
            }
        }
    }
}

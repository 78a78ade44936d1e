/*
 * Checks Account's sign-in, its error codes, sign-out and the heartbeat against PuzzleServer,
 * which StubServer starts for a test and stops when disposed. Account keeps its token and name in
 * static fields and the session in session.bin under App.DataDir, so every test begins from a
 * cleared token and name.
 */
using System.IO;
using Xunit;

namespace Norreto.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// The file that a successful sign-in must leave behind and that SignOut must delete.
        /// </summary>
        private static readonly string SessionFile = Path.Combine(App.DataDir, "session.bin");

        /// <summary>
        /// xUnit builds a new instance for each test, so this constructor clears the shared session
        /// before every one of them.
        /// </summary>
        public AccountTests() { Account.Token = null; Account.Name = null; }

        [Fact]
        public void SignInSavesTheSessionThatLoadReadsBack()
        {
            using (new StubServer())
                Assert.Null(Account.SignIn(false));
            string token = Account.Token;
            Assert.NotNull(token);
            Assert.True(File.Exists(SessionFile));
            // Clearing both fields leaves the next assertions depending only on what Load reads
            // from the file.
            Account.Token = null; Account.Name = null;
            Account.Load();
            Assert.Equal(token, Account.Token);
            Assert.Equal("Jana Nováková", Account.Name);
        }

        [Theory]
        [InlineData("--deny parent_approval_pending", "ceka")]
        [InlineData("--disabled", "nenastaveno")]
        [InlineData(null, "nedostupne")]
        public void SignInNamesWhatWentWrong(string option, string error)
        {
            // With no option no server is started: a using over null disposes nothing, and SignIn
            // finds nobody listening.
            using (option == null ? null : new StubServer(option))
                Assert.Equal(error, Account.SignIn(false));
            Assert.Null(Account.Token);
        }

        [Fact]
        public void SignOutForgetsTheSessionHereAndOnTheServer()
        {
            using (new StubServer())
            {
                Assert.Null(Account.SignIn(true));
                string token = Account.Token;
                Account.SignOut();
                Assert.Null(Account.Token);
                Assert.False(File.Exists(SessionFile));
                // The server's logout runs in the background; once it has, the token is unknown
                // there and a heartbeat with it drops the session.
                Assert.True(Ui.WaitFor(() => { Account.Token = token; return Account.Heartbeat(0) == "" && Account.Token == null; }));
            }
        }

        [Fact]
        public void HeartbeatGivesTheBlockReasonPastTheLimitAndDropsAnUnknownSession()
        {
            using (new StubServer("--daily-limit 60"))
            {
                Assert.Null(Account.SignIn(false));
                // With --daily-limit 60 the stub adds up the seconds sent: 30 is under 60, so play
                // is allowed and the reason is empty; the next 30 make 60, which is not under 60,
                // so the reason comes back.
                Assert.Equal("", Account.Heartbeat(30));
                Assert.Equal("daily_limit_reached", Account.Heartbeat(30));
                Account.Token = "unknown";
                Assert.Equal("", Account.Heartbeat(30));
                Assert.Null(Account.Token);
            }
            // With the server stopped the heartbeat gives null, unlike the empty string of a
            // server that answered.
            Account.Token = "offline";
            Assert.Null(Account.Heartbeat(30));
        }
    }
}

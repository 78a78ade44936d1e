/*
 * Runs a jigsaw puzzle game window. On first show it loads an image catalog over HTTP and lists
 * the images in a gallery, then offers piece counts and plays a Board with a seconds clock. The
 * gallery, difficulty and gamePanel panels are switched by ShowGallery, ShowDifficulty and
 * StartGame. ApplyTexts redraws every translated text and the account state after any change of
 * language, sign-in or pause. Catalog loading, sign-in and heartbeats run on thread pool threads
 * and return their results through BeginInvoke. A heartbeat each minute reports play time to
 * Account and may set a pause reason, which covers the window and stops the clock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Norreto
{
    public class MainForm : Form
    {
        /// <summary>
        /// Language code and display name pairs. The combo box lists the names in this order, so a
        /// selected index maps straight back to its code through element 0.
        /// </summary>
        private static readonly string[][] LanguageNames = new string[][] {
            new string[] { "cs", "Čeština" },
            new string[] { "en", "English" },
            new string[] { "uk", "Українська" },
            new string[] { "de", "Deutsch" },
            new string[] { "fr", "Français" },
            new string[] { "es", "Español" },
            new string[] { "it", "Italiano" },
            new string[] { "pl", "Polski" },
            new string[] { "sk", "Slovenčina" },
            new string[] { "hu", "Magyar" },
            new string[] { "ro", "Română" },
            new string[] { "pt", "Português" },
            new string[] { "sv", "Svenska" },
            new string[] { "nl", "Nederlands" },
            new string[] { "el", "Ελληνικά" },
            new string[] { "bg", "Български" },
            new string[] { "hr", "Hrvatski" },
            new string[] { "da", "Dansk" },
            new string[] { "et", "Eesti" },
            new string[] { "fi", "Suomi" },
            new string[] { "ga", "Gaeilge" },
            new string[] { "lv", "Latviešu" },
            new string[] { "lt", "Lietuvių" },
            new string[] { "mt", "Malti" },
            new string[] { "sl", "Slovenščina" }
        };

        /// <summary>
        /// Catalog entries with downloaded pictures. The list is replaced only inside the
        /// BeginInvoke callback of LoadCatalog.
        /// </summary>
        private readonly List<ImageInfo> images = new List<ImageInfo>();
        /// <summary>
        /// Image chosen in the gallery, used by StartGame and by the change-difficulty button.
        /// </summary>
        private ImageInfo current;
        private int currentPieces;
        /// <summary>
        /// Seconds counted by clock for the running game, reset to zero by StartGame.
        /// </summary>
        private int seconds;
        /// <summary>
        /// Empty means not paused; any other value is the reason last returned by a heartbeat.
        /// </summary>
        private string pauseReason = "";
        /// <summary>
        /// Start of the interval that the next heartbeat reports as play time.
        /// </summary>
        private DateTime lastBeat = DateTime.Now;

        // Páska a galerie
        private FlowLayoutPanel topBar;
        private Label lblTitle;
        private ComboBox cbLang;
        private Label lblAccount;
        private Button btnLogin, btnCreate, btnLogout, btnDeleteAccount;
        private FlowLayoutPanel gallery;

        // Volba obtížnosti
        private FlowLayoutPanel difficulty;

        // Hlavička hry a deska
        private FlowLayoutPanel gameBar;
        private Button btnBack, btnPreview, btnShuffle, btnDifficulty;
        private Label lblInfo;
        private Board board;

        // Panel pauzy (čas dovolené Bezpečného sklepu)
        private Panel pausePanel;
        private Panel gamePanel;
        private Label pauseTitle, pauseText;

        private Label lblStatus;
        /// <summary>
        /// Ticks once a second to advance seconds; stopped while paused, solved or away from the
        /// game.
        /// </summary>
        private readonly System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Fires Beat once a minute after the form is shown.
        /// </summary>
        private readonly System.Windows.Forms.Timer beatTimer = new System.Windows.Forms.Timer { Interval = 60000 };

        public MainForm()
        {
            Text = "Puzzle";
            Width = 1100;
            Height = 800;
            MinimumSize = new Size(700, 520);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = App.UiFont(12);
            // Falls back to the default form icon if the executable's icon cannot be read.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            topBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(12, 10, 12, 6), BackColor = Color.FromArgb(248, 250, 252), WrapContents = false };
            lblTitle = new Label { AutoSize = true, Font = App.UiFont(18, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), Margin = new Padding(0, 4, 24, 0) };
            cbLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170, Margin = new Padding(0, 6, 16, 0) };
            foreach (string[] l in LanguageNames)
                cbLang.Items.Add(l[1]);
            lblAccount = new Label { AutoSize = true, Margin = new Padding(0, 10, 8, 0) };
            btnLogin = MakeButton(true);
            btnCreate = MakeButton(false);
            btnLogout = MakeButton(false);
            btnDeleteAccount = MakeButton(false);
            topBar.Controls.AddRange(new Control[] { lblTitle, cbLang, lblAccount, btnLogin, btnCreate, btnLogout, btnDeleteAccount });

            gallery = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16) };

            difficulty = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24), Visible = false };

            gamePanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            gameBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(12, 8, 12, 4), WrapContents = false };
            btnBack = MakeButton(false);
            btnDifficulty = MakeButton(false);
            btnShuffle = MakeButton(false);
            btnPreview = MakeButton(false);
            lblInfo = new Label { AutoSize = true, Margin = new Padding(16, 10, 0, 0), Font = App.UiFont(13, FontStyle.Bold) };
            gameBar.Controls.AddRange(new Control[] { btnBack, btnDifficulty, btnShuffle, btnPreview, lblInfo });
            board = new Board { Dock = DockStyle.Fill };
            gamePanel.Controls.Add(board);
            gamePanel.Controls.Add(gameBar);

            lblStatus = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 34,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(51, 65, 85)
            };

            // Panel pauzy
            pausePanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(255, 247, 230), Visible = false };
            pauseTitle = new Label { Dock = DockStyle.Top, Height = 140, TextAlign = ContentAlignment.BottomCenter, Font = App.UiFont(26, FontStyle.Bold), ForeColor = Color.FromArgb(120, 53, 15) };
            pauseText = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopCenter, Font = App.UiFont(16), ForeColor = Color.FromArgb(120, 53, 15), Padding = new Padding(40, 20, 40, 0) };
            pausePanel.Controls.Add(pauseText);
            pausePanel.Controls.Add(pauseTitle);

            // WinForms docks from the last added control back to the first, so topBar and
            // lblStatus claim the top and bottom edges before the Fill panels take the rest; the
            // same applies to board and gameBar inside gamePanel.
            Controls.Add(pausePanel);
            Controls.Add(gamePanel);
            Controls.Add(difficulty);
            Controls.Add(gallery);
            Controls.Add(lblStatus);
            Controls.Add(topBar);

            // Changing the selection saves the language and rebuilds the gallery so card headings
            // are translated too. This handler is attached before the initial SelectedIndex is set
            // below, so that first assignment also runs it.
            cbLang.SelectedIndexChanged += delegate { App.Lang = LanguageNames[cbLang.SelectedIndex][0]; SaveLanguage(); ApplyTexts(); RebuildGallery(); };
            btnLogin.Click += delegate { SignIn(false); };
            btnCreate.Click += delegate { SignIn(true); };
            btnDeleteAccount.Click += delegate
            {
                // Opens the account deletion page in the default browser; a failure to launch is
                // ignored.
                try { Process.Start(new ProcessStartInfo("https://account.example/delete") { UseShellExecute = true }); } catch { }
            };
            // Signing out clears any pause, since the allowance belongs to the signed-in account;
            // a lifted pause restarts the clock of a shown game, as in Beat.
            btnLogout.Click += delegate
            {
                // Captured before SignOut so the clock can be restarted if this sign-out lifts a
                // pause.
                bool wasPaused = pauseReason != "";
                Account.SignOut();
                pauseReason = "";
                ApplyTexts();
                if (wasPaused && gamePanel.Visible)
                    clock.Start();
            };
            btnBack.Click += delegate { ShowGallery(); };
            // Reopens the piece-count choice for the image already in play.
            btnDifficulty.Click += delegate { ShowDifficulty(current); };
            // Restarts the same image with the same piece count, which reshuffles and resets time
            // and moves.
            btnShuffle.Click += delegate { StartGame(currentPieces); };
            // ApplyTexts refreshes the button caption to match the new preview state.
            btnPreview.Click += delegate { board.ShowPreview = !board.ShowPreview; board.Invalidate(); ApplyTexts(); };
            board.Moved += delegate { UpdateInfo(); };
            board.Solved += delegate
            {
                // Stopping first freezes the time shown in the info line and in the win message.
                clock.Stop();
                UpdateInfo();
                // Fills {time} and {moves} in the translated stats text; for example 125 seconds
                // and 40 moves give 2:05 and 40.
                MessageBox.Show(this, App.T("won") + "\n\n" + App.T("wonStats").Replace("{time}", FormatTime(seconds)).Replace("{moves}", board.Moves.ToString()), "Puzzle", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            clock.Tick += delegate { seconds++; UpdateInfo(); };
            beatTimer.Tick += delegate { Beat(); };

            // App.Lang was set by LoadLanguage in Main before the form is built. A code missing
            // from LanguageNames selects index 0, and the handler then switches App.Lang to that
            // first code and saves it.
            int i = Array.FindIndex(LanguageNames, l => l[0] == App.Lang);
            cbLang.SelectedIndex = i < 0 ? 0 : i;
            ApplyTexts();
            // The catalog and the first heartbeat wait until the window is visible, so their
            // BeginInvoke calls have a window handle to run on.
            Shown += delegate { LoadCatalog(); Beat(); beatTimer.Start(); };
        }

        /// <summary>
        /// Builds a top-bar or game-bar button: primary is filled with white bold text, otherwise
        /// white with coloured text, both with the same flat border.
        /// </summary>
        private Button MakeButton(bool primary)
        {
            Button b = new Button
            {
                AutoSize = true,
                Height = 40,
                Padding = new Padding(10, 2, 10, 2),
                Margin = new Padding(0, 2, 8, 0),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(67, 56, 202);
            if (primary)
            {
                b.BackColor = Color.FromArgb(67, 56, 202);
                b.ForeColor = Color.White;
                b.Font = App.UiFont(12, FontStyle.Bold);
            }
            else
            {
                b.BackColor = Color.White;
                b.ForeColor = Color.FromArgb(55, 48, 163);
            }
            return b;
        }

        /// <summary>
        /// Minutes and zero-padded seconds, e.g. 125 gives 2:05 and 3605 gives 60:05; minutes do
        /// not roll over into hours.
        /// </summary>
        private static string FormatTime(int s)
        {
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        // ---- Jazyk ----

        private static string LanguageFile
        {
            get { return Path.Combine(App.DataDir, "language.txt"); }
        }

        /// <summary>
        /// Write errors are ignored, so a failed save only means the choice is not remembered next
        /// time.
        /// </summary>
        private static void SaveLanguage()
        {
            try
            {
                Directory.CreateDirectory(App.DataDir);
                File.WriteAllText(LanguageFile, App.Lang);
            }
            catch { }
        }

        /// <summary>
        /// The saved code is used only if I18nTexts.All has texts for it. Otherwise the UI
        /// culture's two-letter code is tried, and "cs" is the last fallback. A read error falls
        /// through to the same culture check.
        /// </summary>
        public static void LoadLanguage()
        {
            try
            {
                if (File.Exists(LanguageFile))
                {
                    string saved = File.ReadAllText(LanguageFile).Trim();
                    if (I18nTexts.All.ContainsKey(saved))
                    {
                        App.Lang = saved;
                        return;
                    }
                }
            }
            catch { }
            string code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            App.Lang = I18nTexts.All.ContainsKey(code) ? code : "cs";
        }

        // ---- Zobrazení ----

        private void ApplyTexts()
        {
            lblTitle.Text = App.T("name");

            // A non-null token counts as signed in; it switches which account buttons show.
            bool signedIn = (Account.Token != null);
            lblAccount.Text = signedIn ? App.T("signedIn") + " " + Account.Name : "";
            lblAccount.Visible = signedIn;
            btnLogout.Visible = signedIn;
            btnDeleteAccount.Visible = signedIn;
            btnLogin.Visible = !signedIn;
            btnCreate.Visible = !signedIn;
            btnLogin.Text = App.T("login");
            btnCreate.Text = App.T("createAccount");
            btnLogout.Text = App.T("logout");
            btnDeleteAccount.Text = App.T("deleteAccount");

            btnBack.Text = "← " + App.T("back");
            btnDifficulty.Text = App.T("changeDifficulty");
            btnShuffle.Text = App.T("shuffle");
            btnPreview.Text = board.ShowPreview ? App.T("hidePreview") : App.T("showPreview");

            // Panel pauzy
            pauseTitle.Text = "⏰  " + App.T("pauseTitle");
            // Maps known heartbeat reasons to text keys; any other non-empty reason gets the
            // generic r_default text.
            string key = pauseReason == "daily_limit_reached" ? "r_daily" :
                         pauseReason == "outside_allowed_hours" ? "r_hours" :
                         pauseReason == "parent_approval" ? "r_parent" :
                         pauseReason == "bs_unavailable" ? "r_bs" : "r_default";
            pauseText.Text = App.T(key);
            // BringToFront puts the pause panel above the Fill panels docked in the same area, and
            // the clock is stopped so paused time is not counted.
            pausePanel.Visible = pauseReason != "";
            if (pausePanel.Visible)
            {
                pausePanel.BringToFront();
                clock.Stop();
            }

            // The bottom hint depends on whether a game is showing.
            lblStatus.Text = gamePanel.Visible ? App.T("howTo") : App.T("galleryHint");
            UpdateInfo();
            // Rebuilding the difficulty panel re-translates its title and piece-count buttons
            // after a language change.
            if (difficulty.Visible && current != null)
                ShowDifficulty(current);
        }

        private void UpdateInfo()
        {
            // Does nothing outside a game, so the timer and Moved events are harmless while the
            // gallery is showing.
            if (current == null || !gamePanel.Visible)
                return;
            // For example 125 seconds, 14 moves and 10 of 16 pieces placed give "time 2:05 · moves
            // 14 · placed 10/16" in the chosen language.
            lblInfo.Text = App.T("time") + " " + FormatTime(seconds)
                + "   ·   " + App.T("moves") + " " + board.Moves
                + "   ·   " + App.T("placed") + " " + board.Placed + "/" + currentPieces;
        }

        // ---- Data ----

        private void SignIn(bool create)
        {
            // Both buttons stay disabled while sign-in runs so it cannot be started twice.
            btnLogin.Enabled = btnCreate.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Runs off the UI thread because it waits for the sign-in to finish; a non-null
                // result is an error code.
                string err = Account.SignIn(create);
                BeginInvoke((MethodInvoker)delegate
                {
                    btnLogin.Enabled = btnCreate.Enabled = true;
                    // Brings the window forward again once sign-in returns.
                    Activate();
                    if (err != null)
                    {
                        string key = "e_" + err;
                        // Error texts are looked up as e_ plus the code. When the lookup returns
                        // the key unchanged, e_default is shown instead.
                        string text = App.T(key);
                        MessageBox.Show(this,
                            text == key ? App.T("e_default") : text,
                            App.T("signInTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    ApplyTexts();
                    // An immediate heartbeat picks up the new account's pause state without
                    // waiting for the minute timer.
                    Beat();
                });
            });
        }

        // ---- Čas dovolené Bezpečného sklepu ----

        private void Beat()
        {
            // Counts time only while a game is showing and the clock runs, capped at 120 seconds.
            // For example, a beat 60 seconds after the last one reports 60, and a gap of 300
            // seconds reports 120.
            int played = (gamePanel.Visible && clock.Enabled)
                ? (int)Math.Min(120, (DateTime.Now - lastBeat).TotalSeconds)
                : 0;
            // Reset on every call, even when nothing was counted, so idle or paused time is never
            // reported later.
            lastBeat = DateTime.Now;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string reason = Account.Heartbeat(played);
                // A null reply leaves the pause state untouched.
                if (reason == null)
                    return;
                BeginInvoke((MethodInvoker)delegate
                {
                    // True only when a pause is being lifted: the old reason was set and the new
                    // reply is empty.
                    bool wasPaused = pauseReason != "" && reason == "";
                    pauseReason = reason;
                    ApplyTexts();
                    if (wasPaused && gamePanel.Visible)
                        clock.Start();
                });
            });
        }

        /// <summary>
        /// Downloads the catalog and every picture on a worker thread, then swaps the list in on
        /// the UI thread.
        /// </summary>
        private void LoadCatalog()
        {
            lblStatus.Text = "…";
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<ImageInfo> list = new List<ImageInfo>();
                try
                {
                    int status;
                    // Expects an object with an images array. Entries that are not objects are
                    // skipped, and a missing pieceCounts gives an empty array, which
                    // ShowDifficulty replaces with defaults.
                    Dictionary<string, object> obj = App.ParseObject(App.Http("GET", App.CatalogUrl + "/api/images", null, null, out status));
                    System.Collections.IEnumerable arr = obj != null && obj.ContainsKey("images") ? obj["images"] as System.Collections.IEnumerable : null;
                    if (arr != null)
                    {
                        foreach (object item in arr)
                        {
                            Dictionary<string, object> o = item as Dictionary<string, object>;
                            if (o == null)
                                continue;
                            List<int> counts = new List<int>();
                            System.Collections.IEnumerable pc = o.ContainsKey("pieceCounts") ? o["pieceCounts"] as System.Collections.IEnumerable : null;
                            if (pc != null)
                                foreach (object c in pc)
                                    counts.Add(Convert.ToInt32(c));
                            ImageInfo info = new ImageInfo
                            {
                                Id = App.Str(o, "id"),
                                TitleRecord = o.ContainsKey("title") ? o["title"] : null,
                                PieceCounts = counts.ToArray()
                            };
                            info.Picture = Download(App.CatalogUrl + "/api/images/" + info.Id + "/file");
                            // Images whose picture cannot be downloaded are left out of the
                            // gallery.
                            if (info.Picture != null)
                                list.Add(info);
                        }
                    }
                }
                catch { }
                BeginInvoke((MethodInvoker)delegate
                {
                    images.Clear();
                    images.AddRange(list);
                    RebuildGallery();
                    // An empty catalog shows the database text in the status bar instead of the
                    // gallery hint.
                    lblStatus.Text = images.Count == 0 ? App.T("database") : App.T("galleryHint");
                });
            });
        }

        /// <summary>
        /// Returns null on a timeout after 20 seconds, an HTTP error or undecodable data.
        /// </summary>
        private static Image Download(string url)
        {
            try
            {
                System.Net.HttpWebRequest r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                r.Timeout = 20000;
                r.UserAgent = "Puzzle-Windows";
                using (System.Net.WebResponse resp = r.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    ms.Position = 0;
                    // The image is copied into a new Bitmap so it no longer depends on the memory
                    // stream disposed right after; the decoded original is disposed once copied.
                    using (Image decoded = Image.FromStream(ms))
                        return new Bitmap(decoded);
                }
            }
            catch
            {
                return null;
            }
        }

        // ---- Galerie ----

        private void RebuildGallery()
        {
            // Layout is suspended so removing and adding many cards does not relayout the panel
            // after each one.
            gallery.SuspendLayout();
            // Disposing each old card also takes it out of the panel, which Clear would leave
            // undisposed.
            for (int i = gallery.Controls.Count - 1; i >= 0; i--)
                gallery.Controls[i].Dispose();
            // The heading spans the panel width less 60, at least 300, and the flow break puts the
            // cards on the rows below it.
            Label title = new Label { Text = App.T("chooseImage"), AutoSize = false, Width = Math.Max(300, gallery.ClientSize.Width - 60), Height = 48, Font = App.UiFont(20, FontStyle.Bold), Margin = new Padding(8, 0, 8, 8) };
            gallery.Controls.Add(title);
            gallery.SetFlowBreak(title, true);
            foreach (ImageInfo img in images)
            {
                Panel card = new Panel { Width = 300, Height = 280, Margin = new Padding(10), Cursor = Cursors.Hand, BackColor = Color.FromArgb(248, 250, 252) };
                PictureBox pic = new PictureBox { Image = img.Picture, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, Cursor = Cursors.Hand };
                Label lab = new Label { Text = img.Title, Dock = DockStyle.Bottom, Height = 44, TextAlign = ContentAlignment.MiddleCenter, Font = App.UiFont(13, FontStyle.Bold) };
                card.Controls.Add(pic);
                card.Controls.Add(lab);
                // Each card keeps its own image, so clicking the card, picture or label opens that
                // image's difficulty choice.
                ImageInfo chosen = img;
                EventHandler open = delegate { ShowDifficulty(chosen); };
                card.Click += open;
                pic.Click += open;
                lab.Click += open;
                gallery.Controls.Add(card);
            }
            gallery.ResumeLayout();
        }

        private void ShowGallery()
        {
            // Leaving the game stops the clock; the board keeps its state until the next
            // StartGame.
            clock.Stop();
            gamePanel.Visible = false;
            difficulty.Visible = false;
            gallery.Visible = true;
            ApplyTexts();
        }

        private void ShowDifficulty(ImageInfo img)
        {
            // Guards the change-difficulty button before any image has been chosen.
            if (img == null)
                return;
            current = img;
            clock.Stop();
            difficulty.SuspendLayout();
            // Disposing each old button and label also takes it out of the panel.
            for (int i = difficulty.Controls.Count - 1; i >= 0; i--)
                difficulty.Controls[i].Dispose();
            Button back = MakeButton(false);
            back.Text = "← " + App.T("back");
            back.Click += delegate { ShowGallery(); };
            difficulty.Controls.Add(back);
            difficulty.SetFlowBreak(back, true);
            Label title = new Label { Text = img.Title + " – " + App.T("chooseDifficulty"), AutoSize = true, Font = App.UiFont(20, FontStyle.Bold), Margin = new Padding(0, 16, 0, 16) };
            difficulty.Controls.Add(title);
            difficulty.SetFlowBreak(title, true);
            // Copied into a new list so sorting does not reorder the catalog entry's array; with
            // no counts from the catalog, 16, 36, 64 and 100 are offered.
            List<int> counts = new List<int>(img.PieceCounts.Length > 0 ? img.PieceCounts : new int[] { 16, 36, 64, 100 });
            counts.Sort();
            foreach (int pieces in counts)
            {
                Button b = MakeButton(true);
                b.Text = App.T("pieces", "n", pieces);
                b.Font = App.UiFont(16, FontStyle.Bold);
                b.Height = 64;
                b.MinimumSize = new Size(180, 64);
                // Each button captures its own piece count for its click handler.
                int p = pieces;
                b.Click += delegate { StartGame(p); };
                difficulty.Controls.Add(b);
            }
            difficulty.ResumeLayout();
            gallery.Visible = false;
            gamePanel.Visible = false;
            difficulty.Visible = true;
        }

        /// <summary>
        /// Uses current, so ShowDifficulty must have set it first.
        /// </summary>
        private void StartGame(int pieces)
        {
            currentPieces = pieces;
            seconds = 0;
            board.ShowPreview = false;
            board.Start(current.Picture, pieces);
            gallery.Visible = false;
            difficulty.Visible = false;
            gamePanel.Visible = true;
            // Resetting lastBeat means time spent before the game started is not reported by the
            // next heartbeat.
            lastBeat = DateTime.Now;
            // While a pause is active the board is shown but the clock stays stopped until a
            // heartbeat or sign-out lifts it.
            if (pauseReason == "")
                clock.Start();
            ApplyTexts();
        }

        [STAThread]
        private static void Main()
        {
            // Enables TLS 1.2 for the HttpWebRequest calls made by Download and the catalog
            // request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The language and saved account are loaded before the form is built, because its
            // constructor picks the combo entry and applies texts from them.
            LoadLanguage();
            Account.Load();
            Application.Run(new MainForm());
        }
    }
}

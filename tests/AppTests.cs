/*
 * Checks App's text lookup, its JSON helpers, the choice of a localized title and how
 * MainForm.LoadLanguage picks the language. App.Lang is static, so the constructor sets Czech
 * before each test, and tests that switch the thread's culture show that numbers come out
 * invariant.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace Norreto.Tests
{
    public class AppTests
    {
        public AppTests() { App.Lang = "cs"; }

        [Fact]
        public void TFallsBackToEnglishThenToTheKey()
        {
            Assert.Equal("Puzzle pro radost", App.T("name"));
            // xx has no texts, so the English one is used; a key with no text anywhere comes back
            // as itself.
            App.Lang = "xx";
            Assert.Equal("Puzzles for Fun", App.T("name"));
            Assert.Equal("noSuchKey", App.T("noSuchKey"));
        }

        [Fact]
        public void TReplacesTheNameWithTheInvariantCulture()
        {
            // Czech culture writes 1.5 as 1,5, so the point in the result proves the invariant
            // culture is used.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("cs-CZ");
            Assert.Equal("1.5 dílků", App.T("pieces", "n", 1.5));
        }

        [Fact]
        public void ParseObjectTakesOnlyAnObject()
        {
            // The object has one key, images, so the count is 1.
            Assert.Equal(1, App.ParseObject("{\"images\": []}").Count);
            Assert.Null(App.ParseObject("[1, 2]"));
            Assert.Null(App.ParseObject("5"));
            Assert.Null(App.ParseObject("{not json"));
        }

        [Fact]
        public void StrFormatsNumbersInvariantlyAndGivesNullForNothing()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("cs-CZ");
            var d = App.ParseObject("{\"id\": 7, \"scale\": 1.5, \"title\": null}");
            Assert.Equal("7", App.Str(d, "id"));
            Assert.Equal("1.5", App.Str(d, "scale"));
            Assert.Null(App.Str(d, "title"));
            Assert.Null(App.Str(d, "missing"));
            Assert.Null(App.Str(null, "id"));
        }

        [Fact]
        public void LocalizeTakesTheLanguageThenEnglishThenCzech()
        {
            // German is present but empty, so with Lang de it is passed over for English; Czech is
            // taken when it is the only entry, and the default when none of these languages is
            // present or the value is no object.
            var title = App.ParseObject("{\"title\": {\"de\": \"\", \"en\": \"Cat\", \"cs\": \"Kočka\", \"fr\": \"Chat\"}}")["title"];
            App.Lang = "fr";
            Assert.Equal("Chat", App.Localize(title, "Puzzle"));
            App.Lang = "de";
            Assert.Equal("Cat", App.Localize(title, "Puzzle"));
            Assert.Equal("Kočka", App.Localize(App.ParseObject("{\"cs\": \"Kočka\"}"), "Puzzle"));
            Assert.Equal("Puzzle", App.Localize(App.ParseObject("{\"it\": \"Gatto\"}"), "Puzzle"));
            Assert.Equal("Puzzle", App.Localize("Cat", "Puzzle"));
        }

        [Theory]
        [InlineData("en", "en")]
        [InlineData("xx", "de")]
        [InlineData(null, "de")]
        public void LoadLanguageTakesTheSavedCodeElseTheSystemLanguage(string saved, string expected)
        {
            string file = Path.Combine(App.DataDir, "language.txt");
            Directory.CreateDirectory(App.DataDir);
            // No saved code and the unknown code xx both end in the UI culture, set next to de-DE.
            if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
            MainForm.LoadLanguage();
            Assert.Equal(expected, App.Lang);
        }
    }
}

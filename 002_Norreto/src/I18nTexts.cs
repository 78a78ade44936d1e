using System.Collections.Generic;
using System.Windows.Forms;

namespace Norreto
{
    public static partial class I18nTexts
    {
        /// <summary>
        /// Codes the wizard can offer. Each must also be a key of All, or looking up its texts
        /// throws KeyNotFoundException.
        /// </summary>
        public static readonly string[] Languages = { "en", "cs", "es" };
        /// <summary>
        /// Outer key is a language code from Languages, inner key a text id such as "HELLO".
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, string>> All = new Dictionary<string, Dictionary<string, string>>
        {
            {
                "en", new Dictionary<string, string>
                {
                    { "HELLO", "Puzzle 1k1m Setup Wizard" }
                }
            },
            {
                "cs", new Dictionary<string, string>
                {
                    { "HELLO", "Puzzle 1k1m Setup Asistent" }
                }
            },
            {
                "es", new Dictionary<string, string>
                {
                    { "HELLO", "Puzzle 1k1m Setup Asistente" }
                }
            }
        };
    }
}

using System.Collections.Generic;

namespace Utilities
{
    /// <summary>
    /// Gives the library's texts in the language whose strings were loaded into lang_strings with
    /// FileHandler.LoadLangStrings.
    /// </summary>
    public static class Aapp
    {
        public static Dictionary<string, string> lang_strings = new Dictionary<string, string>();

        /// <summary>
        /// Returns the loaded text for the given one, or the text itself when there is none.
        /// </summary>
        public static string Translate(string text)
        {
            return lang_strings.TryGetValue(text, out var s) ? s : text;
        }
    }
}

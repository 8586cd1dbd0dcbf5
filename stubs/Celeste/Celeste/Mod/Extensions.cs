// Stand-in for Everest's extension methods the mod calls (Celeste.Mod.Extensions).
using System.Text;
using System.Text.RegularExpressions;

namespace Celeste.Mod {
    public static partial class Extensions {
        /// <summary>The cleaned dialog text of the key, or null when the language has no such key.</summary>
        public static string DialogCleanOrNull(this string input, Language language = null) =>
            Dialog.Has(input, language) ? Dialog.Clean(input, language) : null;

        /// <summary>"SomeAreaName_2" → "Some Area Name 2".</summary>
        public static string SpacedPascalCase(this string input) {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < input.Length; i++) {
                char c = input[i];
                if (c == '_' || c == '-' || c == ' ') {
                    builder.Append(' ');
                    continue;
                }
                if (i > 0 && (char.IsUpper(c) && !char.IsUpper(input[i - 1]) || char.IsDigit(c) && !char.IsDigit(input[i - 1])) && builder[^1] != ' ')
                    builder.Append(' ');
                builder.Append(c);
            }
            return Regex.Replace(builder.ToString(), " +", " ").Trim();
        }

        public static string GetSID(this AreaKey self) => self.SID;
    }
}

// Stand-in for the MultiLangLib library mod (stubs/): a small working replacement, not its code. A
// registered mod's language files are <root>/Lang/<language>.json, each one flat object of text ids
// to texts; texts come in the current language, falling back to English, then to the text id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MultiLangLib {
	public static class Lang {
		private const string FormatKeyPrefix = "multilanglib.";
		private const string FallbackLanguage = "en";
		private static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> s_texts =
			new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

		public static string CurrentLanguage { get; set; } = FallbackLanguage;

		public static void RegisterMod(string modId, string rootDirectoryPath) {
			var languages = new Dictionary<string, Dictionary<string, string>>();
			string directory = Path.Combine(rootDirectoryPath, "Lang");
			if (Directory.Exists(directory)) {
				foreach (string file in Directory.GetFiles(directory, "*.json")) {
					languages[Path.GetFileNameWithoutExtension(file)] =
						JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
				}
			}
			s_texts[modId] = languages;
		}

		public static string Get(string modId, string textId) {
			if (s_texts.TryGetValue(modId, out var languages)) {
				foreach (string language in new[] { CurrentLanguage, FallbackLanguage }) {
					if (languages.TryGetValue(language, out var texts) && texts.TryGetValue(textId, out string text)) {
						return text;
					}
				}
			}
			return textId;
		}

		/// <summary>Formats the text behind a key of the form "multilanglib.&lt;modId&gt;.&lt;textId&gt;".</summary>
		public static string Format(string key, params object[] arguments) {
			int modIdEnd = key.StartsWith(FormatKeyPrefix, StringComparison.Ordinal) ? key.IndexOf('.', FormatKeyPrefix.Length) : -1;
			if (modIdEnd < 0) {
				return key;
			}
			string text = Get(key.Substring(FormatKeyPrefix.Length, modIdEnd - FormatKeyPrefix.Length), key.Substring(modIdEnd + 1));
			return string.Format(CultureInfo.InvariantCulture, text, arguments);
		}
	}
}

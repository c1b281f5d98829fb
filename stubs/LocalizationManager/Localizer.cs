// Stand-in for the LocalizationManager library: loads the calling plug-in's embedded
// "translations.<Language>.yml" ("key: value" lines) into the game's Localization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace LocalizationManager
{
    public static class Localizer
    {
        private const string DefaultLanguage = "English";
        private static readonly List<Assembly> Loaded = new List<Assembly>();

        /// <summary>
        /// Adds the calling assembly's words for the selected language (English first, so a key the
        /// language lacks keeps its English text) and again after every language change.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            if (Loaded.Contains(assembly)) return;
            Loaded.Add(assembly);
            if (Loaded.Count == 1) global::Localization.OnLanguageChange += () => Loaded.ForEach(AddWords);
            AddWords(assembly);
        }

        private static void AddWords(Assembly assembly)
        {
            var localization = global::Localization.instance;
            if (localization == null) return;
            string language = localization.GetSelectedLanguage();
            var words = new Dictionary<string, string>();
            Read(assembly, DefaultLanguage, words);
            if (!string.IsNullOrEmpty(language) && language != DefaultLanguage) Read(assembly, language, words);
            foreach (var word in words) localization.AddWord(word.Key, word.Value);
        }

        private static void Read(Assembly assembly, string language, Dictionary<string, string> words)
        {
            using Stream stream = assembly.GetManifestResourceStream($"translations.{language}.yml");
            if (stream == null) return;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#")) continue;
                int colon = text.IndexOf(':');
                if (colon <= 0) continue;
                words[text.Substring(0, colon).Trim()] = Unquote(text.Substring(colon + 1).Trim());
            }
        }

        // "..." knows \n, \t, \" and \\; '...' doubles its quote; a bare value is taken as written.
        private static string Unquote(string value)
        {
            if (value.Length >= 2 && value[0] == '\'' && value[value.Length - 1] == '\'')
                return value.Substring(1, value.Length - 2).Replace("''", "'");
            if (value.Length < 2 || value[0] != '"' || value[value.Length - 1] != '"') return value;

            var sb = new StringBuilder();
            for (int i = 1; i < value.Length - 1; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length - 1)
                {
                    c = value[++i];
                    sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

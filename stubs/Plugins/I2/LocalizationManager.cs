// Stand-in for I2 Localization's LocalizationManager: a term table read from Resources/I2Languages (CSV: Key,<language>...); no right-to-left reshaping.
using System.Collections.Generic;
using UnityEngine;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        static readonly Dictionary<string, string> CodeToName = new Dictionary<string, string>
        {
            {"en", "English"}, {"pt-BR", "Portuguese (Brazil)"}, {"fr", "French"}, {"de", "German"}, {"nl", "Dutch"},
            {"it", "Italian"}, {"es", "Spanish"}, {"zh", "Chinese (Simplified)"}, {"ja", "Japanese"}, {"ko", "Korean"},
            {"ru", "Russian"}, {"th", "Thai"}, {"id", "Indonesian"}, {"ar", "Arabic"}, {"he", "Hebrew"}, {"fa", "Persian"}, {"ur", "Urdu"}
        };
        static readonly string[] RtlLanguages = { "Arabic", "Hebrew", "Persian", "Urdu" };

        static List<string> languages;
        static Dictionary<string, string[]> terms;
        static string currentLanguage;

        public static string CurrentLanguage
        {
            get { Load(); return currentLanguage; }
            set
            {
                Load();
                if (value != null && languages.Contains(value))
                {
                    currentLanguage = value;
                    PlayerPrefs.SetString("I2 Language", value);
                }
            }
        }

        public static bool IsRight2Left
        {
            get { string language = CurrentLanguage; return language != null && System.Array.IndexOf(RtlLanguages, BaseName(language)) >= 0; }
        }

        // Returns null when the term or its translation for the current language is missing.
        public static string GetTermTranslation(string Term, bool FixForRTL, int maxLineLengthForRTL, bool ignoreRTLnumbers)
        {
            Load();
            string[] row;
            int col = languages.IndexOf(currentLanguage);
            if (Term == null || col < 0 || !terms.TryGetValue(Term, out row) || col >= row.Length || row[col] == "")
                return null;
            return row[col];
        }

        public static string GetLanguageFromCode(string Code, bool exactMatch = true)
        {
            Load();
            foreach (KeyValuePair<string, string> kv in CodeToName)
            {
                bool match = exactMatch ? string.Equals(kv.Key, Code, System.StringComparison.OrdinalIgnoreCase)
                    : Code != null && string.Equals(kv.Key.Split('-')[0], Code.Split('-')[0], System.StringComparison.OrdinalIgnoreCase);
                if (match && languages.Contains(kv.Value))
                    return kv.Value;
            }
            return null;
        }

        public static bool HasLanguage(string Language, bool AllowDiscartingRegion = true, bool Initialize = true, bool SkipDisabled = true)
        {
            Load();
            if (Language == null) return false;
            if (languages.Contains(Language)) return true;
            return AllowDiscartingRegion && languages.Exists(l => BaseName(l) == BaseName(Language));
        }

        static string BaseName(string language)
        {
            int i = language.IndexOf(" (");
            return i < 0 ? language : language.Substring(0, i);
        }

        static void Load()
        {
            if (terms != null) return;
            languages = new List<string>();
            terms = new Dictionary<string, string[]>();
            TextAsset asset = Resources.Load<TextAsset>("I2Languages");
            if (asset == null)
            {
                Debug.LogWarning("I2Languages not found in Resources; terms show as their keys");
                return;
            }
            List<List<string>> rows = ParseCsv(asset.text);
            if (rows.Count == 0) return;
            for (int i = 1; i < rows[0].Count; i++)
                languages.Add(rows[0][i]);
            for (int r = 1; r < rows.Count; r++)
                if (rows[r].Count > 1 && rows[r][0] != "")
                    terms[rows[r][0]] = rows[r].GetRange(1, rows[r].Count - 1).ToArray();
            string saved = PlayerPrefs.GetString("I2 Language", "");
            currentLanguage = languages.Contains(saved) ? saved : (languages.Count > 0 ? languages[0] : null);
        }

        // RFC 4180 style: fields may be quoted, "" inside quotes is a quote, quoted fields may hold commas and line breaks.
        static List<List<string>> ParseCsv(string text)
        {
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            System.Text.StringBuilder field = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString()); field.Clear();
                    rows.Add(row); row = new List<string>();
                }
                else field.Append(c);
            }
            if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
            return rows;
        }
    }
}

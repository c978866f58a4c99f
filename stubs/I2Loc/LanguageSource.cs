// Stand-in for I2 Localization's LanguageSource: a data asset holding the languages and the terms with one
// translation a language, and the import of a spreadsheet web service's answer (CSV) into that data.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace I2.Loc
{
    /// <summary>
    /// One language of a source. Its index in the source's mLanguages list is the index of its
    /// translation in every term's Languages array.
    /// </summary>
    [Serializable]
    public class LanguageData
    {
        public string Name;
        public string Code;
    }

    /// <summary>
    /// One term: its key, what kind of value it holds (text, or the name of an asset) and one
    /// translation per language of its source.
    /// </summary>
    [Serializable]
    public class TermData
    {
        public string Term;
        public eTermType TermType = eTermType.Text;
        public string[] Languages = new string[0];

        /// <summary>The translation in the source's language at languageIndex, or null when there is none.</summary>
        public string GetTranslation(int languageIndex)
        {
            if (Languages == null || languageIndex < 0 || languageIndex >= Languages.Length)
            {
                return null;
            }

            return Languages[languageIndex];
        }

        internal void SetTranslation(int languageIndex, string translation)
        {
            if (languageIndex < 0)
            {
                return;
            }

            if (Languages == null)
            {
                Languages = new string[0];
            }

            if (languageIndex >= Languages.Length)
            {
                Array.Resize(ref Languages, languageIndex + 1);
            }

            Languages[languageIndex] = translation;
        }
    }

    /// <summary>
    /// The game's localization data. The one the game ships is loaded from Resources ("I2Languages");
    /// the spreadsheet web service can refresh it at run time through Import_Google_CreateWWWcall and
    /// Import_Google_Result.
    /// </summary>
    public class LanguageSource : ScriptableObject
    {
        const string UP_TO_DATE = "LanguageSource is up-to-date";

        #region Data

        public List<TermData> mTerms = new List<TermData>();
        public List<LanguageData> mLanguages = new List<LanguageData>();

        /// <summary>Assets that terms of an asset type name (fonts, sprites...). Looked up by name.</summary>
        public List<UnityEngine.Object> Assets = new List<UnityEngine.Object>();

        public string Google_WebServiceURL;
        public string Google_SpreadsheetKey;
        public int Google_LastUpdatedVersion;

        Dictionary<string, TermData> mDictionary;

        #endregion

        #region Lookups

        internal TermData GetTermData(string term)
        {
            if (string.IsNullOrEmpty(term))
            {
                return null;
            }

            // mTerms is public data: rebuild the index when the list was changed behind its back.
            if (mDictionary == null || mDictionary.Count != mTerms.Count)
            {
                UpdateDictionary();
            }

            TermData data;
            return mDictionary.TryGetValue(term, out data) ? data : null;
        }

        /// <summary>
        /// Index of the language named language (exact name first; with AllowDiscartingRegion, the name
        /// without its region, "Chinese" for "Chinese (Simplified)"); -1 when the source lacks it.
        /// </summary>
        internal int GetLanguageIndex(string language, bool AllowDiscartingRegion = true)
        {
            if (string.IsNullOrEmpty(language) || mLanguages == null)
            {
                return -1;
            }

            for (int i = 0; i < mLanguages.Count; ++i)
            {
                if (mLanguages[i] != null && string.Equals(mLanguages[i].Name, language, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            if (AllowDiscartingRegion)
            {
                string baseName = RemoveRegion(language);
                for (int i = 0; i < mLanguages.Count; ++i)
                {
                    if (mLanguages[i] != null && string.Equals(RemoveRegion(mLanguages[i].Name), baseName, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>"Chinese (Simplified)" gives "Chinese".</summary>
        internal static string RemoveRegion(string language)
        {
            if (string.IsNullOrEmpty(language))
            {
                return string.Empty;
            }

            int index = language.IndexOf('(');
            return index < 0 ? language.Trim() : language.Substring(0, index).Trim();
        }

        internal UnityEngine.Object FindAsset(string name)
        {
            if (string.IsNullOrEmpty(name) || Assets == null)
            {
                return null;
            }

            for (int i = 0; i < Assets.Count; ++i)
            {
                if (Assets[i] != null && Assets[i].name == name)
                {
                    return Assets[i];
                }
            }

            return null;
        }

        internal void UpdateDictionary()
        {
            mDictionary = new Dictionary<string, TermData>(StringComparer.Ordinal);
            for (int i = 0; i < mTerms.Count; ++i)
            {
                var term = mTerms[i];
                if (term != null && !string.IsNullOrEmpty(term.Term))
                {
                    // The first of two terms with the same key wins, as the list is read in order.
                    if (!mDictionary.ContainsKey(term.Term))
                    {
                        mDictionary.Add(term.Term, term);
                    }
                }
            }
        }

        #endregion

        #region Google spreadsheet import

        /// <summary>
        /// The request for this source's spreadsheet, asking only for a version newer than the last one
        /// imported unless ForceUpdate. Null when the source names no web service or spreadsheet.
        /// </summary>
        public WWW Import_Google_CreateWWWcall(bool ForceUpdate = false)
        {
            if (string.IsNullOrEmpty(Google_WebServiceURL) || string.IsNullOrEmpty(Google_SpreadsheetKey))
            {
                return null;
            }

            int version = ForceUpdate ? 0 : Google_LastUpdatedVersion;
            string url = string.Format("{0}?key={1}&action=GetLanguageSource&version={2}",
                Google_WebServiceURL, Uri.EscapeDataString(Google_SpreadsheetKey), version);
            return new WWW(url);
        }

        /// <summary>
        /// Reads the web service's answer, {"version":N,"spreadsheet":"CSV"}, into this source. The CSV's
        /// header is "Key,Type,Desc,English [en],French [fr]...". An answer without a sheet means the source
        /// is current. Returns "" on success, else the error (or UP_TO_DATE).
        /// saveInPlayerPrefs is not honoured: the project never asks to keep the answer.
        /// </summary>
        public string Import_Google_Result(string JsonString, eSpreadsheetUpdateMode UpdateMode, bool saveInPlayerPrefs = false)
        {
            if (string.IsNullOrEmpty(JsonString))
            {
                return "Empty response from the spreadsheet web service";
            }

            int version = 0;
            string csv = null;
            try
            {
                using (var doc = JsonDocument.Parse(JsonString))
                {
                    var root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object)
                    {
                        return "Invalid response from the spreadsheet web service";
                    }

                    JsonElement element;
                    if (root.TryGetProperty("version", out element))
                    {
                        if (element.ValueKind == JsonValueKind.Number)
                        {
                            element.TryGetInt32(out version);
                        }
                        else if (element.ValueKind == JsonValueKind.String)
                        {
                            int.TryParse(element.GetString(), out version);
                        }
                    }

                    if (root.TryGetProperty("spreadsheet", out element) && element.ValueKind == JsonValueKind.String)
                    {
                        csv = element.GetString();
                    }
                }
            }
            catch (JsonException e)
            {
                return "Invalid response from the spreadsheet web service: " + e.Message;
            }

            if (string.IsNullOrEmpty(csv))
            {
                return UP_TO_DATE;
            }

            if (UpdateMode == eSpreadsheetUpdateMode.None)
            {
                return string.Empty;
            }

            string error = Import_CSV(csv, UpdateMode);
            if (!string.IsNullOrEmpty(error))
            {
                return error;
            }

            Google_LastUpdatedVersion = version;
            LocalizationManager.LocalizeAll(true);
            return string.Empty;
        }

        string Import_CSV(string csv, eSpreadsheetUpdateMode UpdateMode)
        {
            List<string[]> rows = ReadCSV(csv);
            if (rows.Count < 1)
            {
                return "The spreadsheet is empty";
            }

            // Header: which column is the key, the type, and which language each other column holds.
            string[] header = rows[0];
            int keyColumn = -1, typeColumn = -1;
            var languageOfColumn = new int[header.Length];

            if (UpdateMode == eSpreadsheetUpdateMode.Replace)
            {
                mTerms.Clear();
            }

            for (int c = 0; c < header.Length; ++c)
            {
                languageOfColumn[c] = -1;
                string title = header[c].Trim();
                if (string.Equals(title, "Key", StringComparison.OrdinalIgnoreCase))
                {
                    keyColumn = c;
                }
                else if (string.Equals(title, "Type", StringComparison.OrdinalIgnoreCase))
                {
                    typeColumn = c;
                }
                else if (title.Length > 0 && !string.Equals(title, "Desc", StringComparison.OrdinalIgnoreCase))
                {
                    languageOfColumn[c] = GetOrAddLanguage(title);
                }
            }

            if (keyColumn < 0)
            {
                return "The spreadsheet has no Key column";
            }

            UpdateDictionary();

            for (int r = 1; r < rows.Count; ++r)
            {
                string[] row = rows[r];
                string key = keyColumn < row.Length ? row[keyColumn].Trim() : string.Empty;
                if (key.Length == 0)
                {
                    continue;
                }

                TermData term = GetTermData(key);
                if (term != null && UpdateMode == eSpreadsheetUpdateMode.AddNewTerms)
                {
                    continue;
                }

                if (term == null)
                {
                    term = new TermData { Term = key, Languages = new string[mLanguages.Count] };
                    mTerms.Add(term);
                    mDictionary[key] = term;
                }

                eTermType type;
                if (typeColumn >= 0 && typeColumn < row.Length && Enum.TryParse(row[typeColumn].Trim(), true, out type))
                {
                    term.TermType = type;
                }

                for (int c = 0; c < row.Length && c < languageOfColumn.Length; ++c)
                {
                    if (languageOfColumn[c] >= 0)
                    {
                        term.SetTranslation(languageOfColumn[c], row[c]);
                    }
                }
            }

            UpdateDictionary();
            return string.Empty;
        }

        /// <summary>"French [fr]" or "French": the index of that language, added when new.</summary>
        int GetOrAddLanguage(string title)
        {
            string name = title, code = null;
            int open = title.LastIndexOf('[');
            int close = title.LastIndexOf(']');
            if (open >= 0 && close > open)
            {
                name = title.Substring(0, open).Trim();
                code = title.Substring(open + 1, close - open - 1).Trim();
            }

            int index = GetLanguageIndex(name, false);
            if (index < 0)
            {
                mLanguages.Add(new LanguageData { Name = name, Code = code ?? string.Empty });
                return mLanguages.Count - 1;
            }

            if (!string.IsNullOrEmpty(code))
            {
                mLanguages[index].Code = code;
            }

            return index;
        }

        /// <summary>Rows of a CSV text: fields split at commas, quoted fields may hold commas, quotes ("") and line breaks.</summary>
        static List<string[]> ReadCSV(string csv)
        {
            var rows = new List<string[]>();
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;

            for (int i = 0; i < csv.Length; ++i)
            {
                char ch = csv[i];
                if (quoted)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < csv.Length && csv[i + 1] == '"')
                        {
                            field.Append('"');
                            ++i;
                        }
                        else
                        {
                            quoted = false;
                        }
                    }
                    else
                    {
                        field.Append(ch);
                    }
                }
                else if (ch == '"')
                {
                    quoted = true;
                }
                else if (ch == ',')
                {
                    fields.Add(field.ToString());
                    field.Length = 0;
                }
                else if (ch == '\n' || ch == '\r')
                {
                    if (ch == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n')
                    {
                        ++i;
                    }
                    fields.Add(field.ToString());
                    field.Length = 0;
                    AddRow(rows, fields);
                }
                else
                {
                    field.Append(ch);
                }
            }

            fields.Add(field.ToString());
            AddRow(rows, fields);
            return rows;
        }

        static void AddRow(List<string[]> rows, List<string> fields)
        {
            // A blank line (one empty field) is no row.
            if (fields.Count > 1 || (fields.Count == 1 && fields[0].Length > 0))
            {
                rows.Add(fields.ToArray());
            }
            fields.Clear();
        }

        #endregion
    }
}

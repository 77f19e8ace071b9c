/*
 * Turns per-language text files and optional imported spreadsheet data into a generated C# source
 * file holding every language's strings. GenerateLocFile builds one LangParse per language, which
 * parses the lines and applies the text replacements. It then unions and sorts all keys, drops
 * forbidden ones, and has each LangParse emit an array body in that shared order. It writes a
 * class with the arrays, a key-to-index dictionary, lookup methods and a property per
 * identifier-safe key, so index i names the same key in every array.
 */
using UnityEngine;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System;
namespace Melvorio
{
	[CreateAssetMenu(fileName = "LocalizeFiles", menuName = "ScriptableObjects/Editor/LocalizeFiles", order = 1000)]
	public class LocalizeFiles : ScriptableObject
	{
		[Serializable]
		public class Language
		{
			public LocalizationLanguage lang;
			/// <summary>
			/// Used verbatim as this language's array name in the generated class, so it must be a
			/// valid identifier distinct across languages; the first language's array becomes the
			/// default.
			/// </summary>
			public string scriptName;
			public TextAsset[] langFiles;
			public ParsedTextData importedXLSXLang = null;
		}
		[Serializable]
		public class Replacement
		{
			public string replaceThis;
			public string withThis;
		}
		public Language[] languages;
		/// <summary>
		/// Each pair is applied with string.Replace to every occurrence, in array order, so a later
		/// pair also sees text produced by earlier ones.
		/// </summary>
		public Replacement[] replacements;
        /// <summary>
        /// Values of keys listed here are kept exactly as written, with no replacements.
        /// </summary>
        public string[] ignoreReplacementsOnKeys;
		/// <summary>
		/// Concatenated directly between Application.dataPath and the file name, so it needs
		/// leading and trailing slashes: "/Scripts/" writes Assets/Scripts/Localization.cs.
		/// </summary>
		public string createFileInFolder;

		/// <summary>
		/// The generated static constructor spells this name out in its own text rather than using
		/// this constant.
		/// </summary>
		const string className = "Localization";

		/// <summary>
		/// Members the generated class defines or inherits; a key equal to any of them is removed,
		/// since a same-named property would clash.
		/// </summary>
		static readonly string[] SpecialNames = {
			"GetText",
			"SetLangCode",
			"currentLanguage",
			"languages",
			"idIndexes",
			"AllKeys",
			"GetType",
			"ToString",
			"Equals",
			"GetHashCode"
		};

		const string ClassDef = "public class <name>";
		const string ArrayDef = "private static readonly string[] <name> = {<contents>};";
		const string GetterDef = "public static string <name> { get { return currentLanguage[<index>]; } }";
		const string KeyDictDef = "{\"<name>\", <index>},";

		public class LangParse
		{
			/// <summary>
			/// Every key with its final default value; a later line or file with the same key
			/// overwrites the earlier one.
			/// </summary>
			public Dictionary<string, string> locs = new Dictionary<string, string>();
			public List<LocOptions> parsedLocalization = new List<LocOptions>();
			// ONCE DONE
			public string contents = string.Empty;

			public class LocOptions
			{
				public string key;
				public Dictionary<string, string> flagOverrides = new Dictionary<string, string>();
				public string valueDefault;
            }
			public string langCode;
			public string scriptName;

			public bool TryGetLoc(string key, out LocOptions loc)
			{
				loc = this.parsedLocalization.Find(lo=>lo.key==key);
				return loc != null;
			}
            string RunReplacements(string s, string key, Replacement[] r, string[] ign)
            {
                if (ArrayUtility.ArrayContains(key, ign))
                {
                    return s;
                }
                for (int i = 0; i < r.Length; i++)
                {
                    Replacement rr = r[i];
                    s = s.Replace(rr.replaceThis, rr.withThis);
                }
                return s;
            }

			/// <summary>
			/// Parses each text file in order, then the spreadsheet data, which overwrites text
			/// values for shared keys. Blank lines and '#' lines are skipped; other lines split at
			/// the first ':' only, so "HELLO: Hi: there" gives key HELLO and value "Hi: there". A
			/// line such as "!DEMO: Demo hi" stores a DEMO override for the latest key of the same
			/// file, and a repeated flag replaces the earlier one.
			/// </summary>
			public LangParse(Language l, Replacement[] r, string[] ign)
			{
				char[] splitOn = new char[] { ':' };
				langCode = l.lang.Code;
				scriptName = l.scriptName;
				this.parsedLocalization.Clear();
				for (int j = 0; j < l.langFiles.Length; j++) {
					TextAsset ta = l.langFiles [j];
					// Reset per file, so a '!' line before a file's first key is ignored instead
					// of attaching to a key from the previous file.
					string latestLocId = string.Empty;
					if (ta != null) {
						// Split on '\n' only; a trailing '\r' is removed later by the Trim on key
						// and value.
						string[] lines = ta.text.Split ('\n');
						for (int i = 0; i < lines.Length; i++) {
							string s = lines [i];
							if (!string.IsNullOrWhiteSpace (s) && !s.StartsWith ("#")) {
								if (s.StartsWith ("!")) {
                                    if (!string.IsNullOrWhiteSpace(latestLocId))
                                    {
                                        string[] kvP = s.Split(splitOn, 2);
                                        if (kvP.Length == 2)
                                        {
                                            kvP[0] = kvP[0].Trim(new char[] { '!' });
                                            LocOptions loc;
                                            if (!string.IsNullOrWhiteSpace(kvP[0]) && !string.IsNullOrWhiteSpace(kvP[1])
                                                && TryGetLoc(latestLocId, out loc))
                                            {
                                                loc.flagOverrides[kvP[0].Trim()] = RunReplacements(kvP[1], latestLocId, r, ign).Trim();
                                            }
                                        }
                                    }
                                    
								} else {
									string[] kvP = s.Split (splitOn, 2);
									if (kvP.Length == 2) {
										if (!string.IsNullOrWhiteSpace (kvP [0]) && !string.IsNullOrWhiteSpace (kvP [1])) {
											string theKey = kvP [0].Trim ();
											string theVal = RunReplacements (kvP[1], theKey, r, ign).Trim ();
											locs [theKey] = theVal;
											latestLocId = theKey;
                                            LocOptions loc;
                                            // Redefining a key replaces only its default value;
                                            // flag overrides attached earlier are kept.
                                            if(this.TryGetLoc(theKey, out loc))
                                            {
                                                loc.valueDefault = theVal;
                                            }
                                            else
                                            {
                                                LocOptions l2 = new LocOptions();
                                                l2.key = theKey;
                                                l2.valueDefault = theVal;
                                                this.parsedLocalization.Add(l2);
                                            }
										}
									}
								}
							}
						}
					}
				}
                if(l.importedXLSXLang != null)
                {
                    Dictionary<string, Smash.Localization.Strings.StringMatch> smatches = l.importedXLSXLang.GetAllData();
                    foreach (KeyValuePair<string, Smash.Localization.Strings.StringMatch> item in smatches)
                    {
                        string theKey = item.Key.Trim();
                        string theVal = RunReplacements(item.Value.GetStringValue(theKey, null), theKey, r, ign).Trim();
                        // Real line breaks become '|', which BuildContentString emits as \n, so a
                        // value stays on one line of the generated file.
                        theVal = theVal.Replace("\n", "|");
                        locs[theKey] = theVal;
                        LocOptions loc;
                        if (this.TryGetLoc(theKey, out loc))
                        {
                            loc.valueDefault = theVal;
                        }
                        else
                        {
                            LocOptions l2 = new LocOptions();
                            l2.key = theKey;
                            l2.valueDefault = theVal;
                            this.parsedLocalization.Add(l2);
                        }
                    }
                }
            }
			
            /// <summary>
            /// Builds this language's array body with one element per entry of keys, in that order,
            /// so indexes line up across languages; a key this language lacks becomes the
            /// expression string.Empty. A key with flag overrides becomes a #if/#elif/#else/#endif
            /// block holding one complete element per branch, each with its own comma, so exactly
            /// one element survives compilation.
            /// </summary>
            public void BuildContentString(List<string> keys)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(Environment.NewLine);
                int count = keys.Count;
                for (int i = 0; i < count; i++)
                {
                    LocOptions loc;
                    if (TryGetLoc(keys[i], out loc))
                    {
                        if (loc.flagOverrides.Count > 0)
                        {
                            int countFlags = 0;
                            foreach (KeyValuePair<string, string> item in loc.flagOverrides)
                            {
                                // Flags are emitted in dictionary enumeration order, and the first
                                // defined symbol in that order wins.
                                if (countFlags == 0)
                                {
                                    sb.Append("#if ");
                                }
                                else
                                {
                                    sb.Append("#elif ");
                                }
                                sb.Append(item.Key + Environment.NewLine);
                                sb.Append("\"");
                                // Escaping order matters: backslashes are doubled first so later
                                // escapes are not doubled again, then '|' becomes the \n escape,
                                // and only then does <bar> become a literal '|'. Example: Say
                                // "hi"|x<bar>y becomes Say \"hi\"\nx|y.
                                sb.Append(item.Value.Replace("\\", "\\\\")
                                    .Replace("\"", "\\\"")
                                    .Replace("|", "\\n").Replace("<bar>", "|"));
                                sb.Append("\"");
                                if(i<count-1)
                                    sb.Append("," + Environment.NewLine);
                                else
                                    sb.Append(Environment.NewLine);
                                countFlags++;
                            }
                            sb.Append("#else\n");
                            sb.Append("\"");
                            sb.Append(loc.valueDefault.Replace("\\", "\\\\")
                                .Replace("\"", "\\\"")
                                .Replace("|", "\\n").Replace("<bar>", "|"));
                            sb.Append("\"");
                            if (i < count - 1)
                                sb.Append("," + Environment.NewLine);
                            else
                                sb.Append(Environment.NewLine);
                            sb.Append("#endif\n");
                        }
                        else
                        {
                            sb.Append("\"");
                            sb.Append(loc.valueDefault.Replace("\\", "\\\\")
                                .Replace("\"", "\\\"")
                                .Replace("|", "\\n").Replace("<bar>", "|"));
                            sb.Append("\"");
                            if (i < count - 1)
                                sb.Append("," + Environment.NewLine);
                        }
                    }
                    else
                    {
                        string val;
                        if (locs.TryGetValue(keys[i], out val))
                        {
                            sb.Append("\"");
                            sb.Append(val.Replace("\\", "\\\\")
                                .Replace("\"", "\\\"")
                                .Replace("|", "\\n").Replace("<bar>", "|"));
                            sb.Append("\"");
                            if (i < count - 1)
                                sb.Append("," + Environment.NewLine);
                        }
                        else
                        {
                            sb.Append("string.Empty");
                            if (i < count - 1)
                                sb.Append("," + Environment.NewLine);
                        }
                    }
                }
                sb.Append(Environment.NewLine);

                this.contents = sb.ToString();
            }
		}

		/// <summary>
		/// Parses all languages, builds the shared key list and writes Assets plus
		/// createFileInFolder plus Localization.cs. An existing file is deleted first; on an
		/// exception the error is logged and the partial file deleted.
		/// </summary>
		public void GenerateLocFile()
		{
			//c# class
			int langs = 0;

			// Keyed by language code, so two languages with the same code leave only the later
			// parse, though langs counts both.
			Dictionary<string,LangParse> parsedLanguages = new Dictionary<string, LangParse>();
			List<string> keys = new List<string>();
			// first pass build keys uniquely
			string defaultKey = string.Empty;
			for (int i = 0; i < this.languages.Length; i++) {
				LangParse parse = new LangParse(this.languages [i], this.replacements,this.ignoreReplacementsOnKeys);
				if (i == 0) {
					// The first language's array is assigned to currentLanguage in the generated
					// static constructor.
					defaultKey = parse.scriptName;
				}
				parsedLanguages[this.languages[i].lang.Code] = parse;
				foreach(string k in parse.locs.Keys)
				{
					if (!keys.Contains (k))
						keys.Add (k);
				}
				langs++;
			}
			// This sort fixes the index order shared by AllKeys, idIndexes, the getters and every
			// language array.
			keys.Sort ();
            // Keys that would collide with a language array name, a reserved member or the class
            // name are logged and dropped, so no text is generated for them.
            foreach(LangParse p in parsedLanguages.Values)
            {
                if (keys.Contains(p.scriptName))
                {
                    Debug.LogError("a loc key has the id of a language scriptname, this is forbidden: " + p.scriptName);
                    keys.Remove(p.scriptName);
                }
            }
            for (int i = 0; i < SpecialNames.Length; i++)
            {
                if (keys.Contains(SpecialNames[i]))
                {
                    Debug.LogError("a loc key has the id of a special name, this is forbidden: " + SpecialNames[i]);
                    keys.Remove(SpecialNames[i]);
                }
            }
            if (keys.Contains(className))
            {
                Debug.LogError("a loc key has the id of the class name, this is forbidden: " + className);
                keys.Remove(className);
            }
			//second pass build locale and string overrides
			foreach (LangParse parse in parsedLanguages.Values) {
				parse.BuildContentString (keys);
			}
			// With no languages there is no default array to assign, so no file is written.
			if (langs == 0)
				return;


			string writePath = Application.dataPath + createFileInFolder + className + ".cs";
			Debug.Log ("Creating localization script file at " + writePath);
			try{
				// The old file is deleted because FileMode.OpenOrCreate does not truncate, and a
				// shorter new text would leave old bytes behind.
				if (File.Exists (writePath)) {
					File.Delete (writePath);
				}
				using (FileStream fs = File.Open (writePath, FileMode.OpenOrCreate, FileAccess.Write)) {
					using (StreamWriter sw = new StreamWriter(fs)) {
						StringBuilder sb = new StringBuilder ();
						sb.AppendLine ("// ----- AUTO GENERATED CODE ----- //");
						sb.AppendLine ("using System.Collections.Generic;");
						sb.AppendLine ("namespace Melvorio");
						sb.AppendLine ("{");
                        sb.AppendLine(ClassDef.Replace("<name>", className));
                        sb.AppendLine("{");
						sb.Append(Environment.NewLine);
						// Editor builds return MISSID_ or MISSINDEX markers for unknown ids or
						// indexes so gaps show up; other builds return an empty string.
						// GetTextIndex returns -1 for an unknown id.
						sb.AppendLine("#if UNITY_EDITOR");
                        sb.AppendLine("public static string GetText(string id) { if (idIndexes.TryGetValue(id, out int i)) { return currentLanguage[i]; } else { return \"MISSID_\" + id; } }");
                        sb.AppendLine("public static int GetTextIndex(string id) { if (idIndexes.TryGetValue(id, out int i)) { return i; } else { return -1; } }");
                        sb.AppendLine("public static string GetText(int index) { if (index >= 0 && index < currentLanguage.Length) { return currentLanguage[index]; } else { return \"MISSINDEX\" + index.ToString(); } }");
                        sb.AppendLine("#else");
                        sb.AppendLine("public static string GetText(string id) { if (idIndexes.TryGetValue(id, out int i)) { return currentLanguage[i]; } else { return string.Empty; } }");
						sb.AppendLine("public static int GetTextIndex(string id) { if (idIndexes.TryGetValue(id, out int i)) { return i; } else { return -1; } }");
						sb.AppendLine("public static string GetText(int index) { if (index >= 0 && index < currentLanguage.Length) { return currentLanguage[index]; } else { return string.Empty; } }");
						sb.AppendLine("#endif");
						sb.AppendLine ("public static void SetLangCode(string langCode) { if (languages.TryGetValue(langCode, out string[] language)) { currentLanguage = language; } }");
						sb.AppendLine ("public static string[] GetAvaiableLangs() { return new List<string>(languages.Keys).ToArray(); }");
						sb.AppendLine ("private static string[] currentLanguage;");
						sb.AppendLine ("private static Dictionary<string, string[]> languages;");
						sb.AppendLine ("static Localization()");
						sb.AppendLine ("{");
						sb.AppendLine ("currentLanguage = <default>;".Replace("<default>",defaultKey));
						sb.AppendLine ("languages = new Dictionary<string, string[]>();");
						foreach(KeyValuePair<string,LangParse> kvp in parsedLanguages)
						{
							sb.AppendLine ("languages[\"<langcode>\"] = <lang>;".Replace("<langcode>",kvp.Value.langCode).Replace("<lang>",kvp.Value.scriptName));
						}
						sb.AppendLine ("}");
						int count = keys.Count;
						// AllKeys lists keys in index order, so AllKeys[i] names element i of
						// every language array.
						sb.AppendLine ("public static readonly string[] AllKeys = {");
						for(int i = 0; i < count;i++)
						{
							sb.Append ('"');
							sb.Append(keys[i]);
							sb.Append ('"');
							if (i < count-1) {
								sb.Append (","); 
							}
							sb.Append (Environment.NewLine);
						}
						sb.AppendLine ("};");
						// Maps each key to its position, such as {"HELLO", 0}; GetText(string) and
						// GetTextIndex search this dictionary.
						sb.AppendLine ("private static readonly Dictionary<string, int> idIndexes = new Dictionary<string, int>(){");
						for (int i = 0; i < count; i++) {
							sb.AppendLine (KeyDictDef.Replace ("<name>", keys[i]).Replace ("<index>", i.ToString ()));
						}
						sb.AppendLine ("};");
                        for (int i = 0; i < count;i++)
                        {
                            // A property is generated only for keys made of letters, digits and
                            // underscores that do not start with a digit; the '@' prefix lets
                            // keywords such as class serve as names. Skipped keys stay reachable
                            // through GetText by id.
                            if (System.Text.RegularExpressions.Regex.IsMatch(keys[i], @"[^A-Za-z0-9_]")
                                || System.Text.RegularExpressions.Regex.IsMatch(keys[i], @"^\d"))
                            {
                                //skip
                                Debug.Log("Skipped key: " + keys[i]);
                            }
                            else {
                                sb.AppendLine(GetterDef.Replace("<name>", "@" + keys[i]).Replace("<index>", i.ToString()));
                            }


                        }
						foreach (LangParse parse in parsedLanguages.Values) {
							sb.Append (Environment.NewLine);
							sb.Append(ArrayDef.Replace("<name>",parse.scriptName).Replace("<contents>",parse.contents));
						}
						sb.Append (Environment.NewLine);
						sb.AppendLine ("}");
						sb.AppendLine ("}");

						sw.Write(sb.ToString());
					}
				}
			} catch (System.Exception e) {
				// The partial file is removed so no broken script is left for Unity to compile.
				Debug.LogException (e);
				if (File.Exists (writePath)) {
					File.Delete (writePath);
				}
			}
		}
	}
}

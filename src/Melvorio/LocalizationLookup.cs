/*
 * Turns the languages of a resource asset into lookup tables shared by all callers, with one index
 * per text key across every language. LoadLanguages builds the key-to-index map and one array per
 * language, and currentLanguage points at the array in use. GetText and the properties read that
 * array by key or index. The static constructor sets up an all-empty table before loading, so
 * lookups still work when the asset is absent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// The lookup half of the generated class. Each language of the LocalizeFiles asset in Resources
	/// becomes one table, parsed from its "key: value" files as LocalizeFiles parses them; the keys of
	/// the other half keep their fixed indices, the others take the free indices in sorted order.
	/// </summary>
	public partial class Localization
	{
		/// <summary>
		/// The name passed to Resources.Load, so the asset must sit in a Resources folder under
		/// this name.
		/// </summary>
		const string LanguagesResource = "LocalizeFiles";
		/// <summary>
		/// FixedKeys take indices from here upward. The sorted free keys fill from 0 up to just
		/// below this and then continue from TableSize.
		/// </summary>
		const int FixedKeysStart = 1751;
		const int TableSize = 1847;

		/// <summary>
		/// The keys the other half reads at FixedKeysStart onwards, in index order.
		/// </summary>
		static readonly string[] FixedKeys = (
			"star_arc_script_2,star_arc_script_3,star_arc_script_4,star_arc_script_5,star_arc_script_6," +
			"star_arc_script_7,star_arc_script_8,star_arcade_line1,star_arcade_line2,star_arcade_line3," +
			"star_arcade_line4,star_arcade_line5,star_arcade_line6,star_arcade_line7,star_arcade_line8," +
			"stat_goals,stat_kod,stat_kos,stat_own_goals,stat_results,stat_sds,third_placement,time_waited," +
			"titlescreen_copyright,titlescreen_info,tooltip_arcade,tooltip_battle,tooltip_battle_sports," +
			"tooltip_battle_stock,tooltip_battle_timed,tooltip_battle_training,tooltip_battle_tutorial," +
			"tooltip_exit,tooltip_gallery,tooltip_gallery_jukebox,tooltip_gallery_moves," +
			"tooltip_gallery_replays,tooltip_online,tooltip_online_change_badge,tooltip_online_competitive," +
			"tooltip_online_competitive_brawl,tooltip_online_competitive_lobbies,tooltip_online_crossplay," +
			"tooltip_online_lobbies,tooltip_online_lobbies_automatch,tooltip_online_lobbies_block," +
			"tooltip_online_lobbies_challenge,tooltip_online_lobbies_creategame," +
			"tooltip_online_lobbies_createlobby,tooltip_online_lobbies_invitefriend," +
			"tooltip_online_lobbies_invites,tooltip_online_lobbies_kick,tooltip_online_lobbies_password," +
			"tooltip_online_lobbies_report,tooltip_online_lobbies_viewpassword,tooltip_online_profile," +
			"tooltip_online_quickplay,tooltip_online_region,tooltip_options,tooltip_options_credits," +
			"tooltip_options_graphics,tooltip_options_graphics_fullscreen,tooltip_options_graphics_general," +
			"tooltip_options_graphics_internal,tooltip_options_graphics_resolution," +
			"tooltip_options_graphics_vsync,tooltip_options_language,tooltip_options_sound,tooltip_rules," +
			"tooltip_rules_basket,tooltip_rules_critkos,tooltip_rules_dodge,tooltip_rules_friendlyfire," +
			"tooltip_rules_item,tooltip_rules_lobbyclosed,tooltip_rules_lobbyopen,tooltip_rules_maxplayer," +
			"tooltip_rules_medicine,tooltip_rules_numberstocks,tooltip_rules_numbertime,tooltip_rules_rugby," +
			"tooltip_rules_soccer,tooltip_rules_spectator,tooltip_rules_sports,tooltip_rules_stocks," +
			"tooltip_rules_teams,tooltip_rules_timed,tooltip_shop,wait_opponent_reply," +
			"wait_opponent_reply_alt,wait_other_players,xbox_arcade,xbox_change_profile,xbox_local,xbox_menu," +
			"xbox_online"
			).Split(',');

		/// <summary>
		/// Shared by all languages, so a key has the same index in every table.
		/// </summary>
		private static Dictionary<string, int> idIndexes = new Dictionary<string, int>();
		private static Dictionary<string, string[]> languages = new Dictionary<string, string[]>();
		/// <summary>
		/// Compared by reference, so a rebuild happens only when Resources.Load returns a different
		/// asset instance.
		/// </summary>
		private static LocalizeFiles loadedFiles;

		static Localization()
		{
			// Sized TableSize and filled with empty strings, so index lookups before or without a
			// load return empty text instead of null.
			currentLanguage = NewTable(TableSize);
			LoadLanguages();
		}

		/// <summary>
		/// An unknown key gives an empty string, never null.
		/// </summary>
		public static string GetText(string id) { if (idIndexes.TryGetValue(id, out int i)) { return currentLanguage[i]; } else { return string.Empty; } }
		/// <summary>
		/// Returns -1 for an unknown key, which GetText(int) maps to an empty string.
		/// </summary>
		public static int GetTextIndex(string id) { if (idIndexes.TryGetValue(id, out int i)) { return i; } else { return -1; } }
		/// <summary>
		/// Any out-of-range index gives an empty string.
		/// </summary>
		public static string GetText(int index) { if (index >= 0 && index < currentLanguage.Length) { return currentLanguage[index]; } else { return string.Empty; } }

		/// <summary>
		/// An unknown code keeps the current language. If a new asset is loaded first, the current
		/// language has already been reset to that asset's first language.
		/// </summary>
		public static void SetLangCode(string langCode)
		{
			LoadLanguages();
			if (languages.TryGetValue(langCode, out string[] language))
			{
				currentLanguage = language;
			}
		}

		/// <summary>
		/// Returns a copy of the codes in the dictionary's enumeration order.
		/// </summary>
		public static string[] GetAvaiableLangs()
		{
			LoadLanguages();
			return new List<string>(languages.Keys).ToArray();
		}

		/// <summary>
		/// The entry as a text asset, for lists kept one item per line ('|' in the file).
		/// </summary>
		public static TextAsset Get(string id)
		{
			return new TextAsset(GetText(id));
		}

		static string[] NewTable(int size)
		{
			var table = new string[size];
			System.Array.Fill(table, string.Empty);
			return table;
		}

		/// <summary>
		/// Builds the tables once per asset; the first language is the one in use after a load, as
		/// in the generated class. Without the asset there are no languages and every text is empty.
		/// </summary>
		static void LoadLanguages()
		{
			LocalizeFiles files = Resources.Load<LocalizeFiles>(LanguagesResource);
			// Without the asset, the existing tables and current language are kept; on the first
			// call that is the empty table.
			if (files == null || files == loadedFiles)
			{
				return;
			}
			loadedFiles = files;
			languages.Clear();
			idIndexes.Clear();
			// Fixed keys are indexed first so the collection pass below can exclude them with
			// ContainsKey.
			for (int i = 0; i < FixedKeys.Length; i++)
			{
				idIndexes[FixedKeys[i]] = FixedKeysStart + i;
			}
			var parsed = new List<LocalizeFiles.LangParse>();
			var keys = new List<string>();
			// Keys are gathered from every language, so a key found in only one language still
			// gets an index and stays empty in the others.
			foreach (LocalizeFiles.Language l in files.languages)
			{
				var parse = new LocalizeFiles.LangParse(l, files.replacements, files.ignoreReplacementsOnKeys);
				parsed.Add(parse);
				foreach (string k in parse.locs.Keys)
				{
					// Skipping duplicates keeps exactly one index per key.
					if (!idIndexes.ContainsKey(k) && !keys.Contains(k))
					{
						keys.Add(k);
					}
				}
			}
			// An ordinal sort makes the indices independent of the current culture.
			keys.Sort(System.StringComparer.Ordinal);
			int next = 0;
			foreach (string k in keys)
			{
				// Jumps over the fixed block. With 1760 free keys, the first 1751 take 0 to 1750,
				// the rest take 1847 to 1855, and next ends at 1856.
				if (next == FixedKeysStart)
				{
					next = TableSize;
				}
				idIndexes[k] = next++;
			}
			foreach (LocalizeFiles.LangParse parse in parsed)
			{
				// Sized to the larger of TableSize and next so that both the fixed block and any
				// keys past it fit; that is 1856 in the example above.
				string[] table = NewTable(Mathf.Max(TableSize, next));
				foreach (KeyValuePair<string, string> kv in parse.locs)
				{
					// '|' becomes a newline before "<bar>" becomes '|', so an escaped bar is not
					// turned into a newline by the first replace.
					table[idIndexes[kv.Key]] = kv.Value.Replace("|", "\n").Replace("<bar>", "|");
				}
				// A repeated language code replaces the earlier table.
				languages[parse.langCode] = table;
			}
			if (parsed.Count > 0)
			{
				currentLanguage = languages[parsed[0].langCode];
			}
		}

		/// <summary>
		/// Each property looks its key up on every read, so it follows SetLangCode; a key absent
		/// from the asset reads as empty.
		/// </summary>
		public static string abbr_player { get { return GetText("abbr_player"); } }
		public static string controller_reconnect { get { return GetText("controller_reconnect"); } }
		public static string crumb_how_to_play { get { return GetText("crumb_how_to_play"); } }
		public static string gfx_antialiasing { get { return GetText("gfx_antialiasing"); } }
		public static string gfx_borderless { get { return GetText("gfx_borderless"); } }
		public static string gfx_fullscreen { get { return GetText("gfx_fullscreen"); } }
		public static string gfx_quality { get { return GetText("gfx_quality"); } }
		public static string gfx_quality_format { get { return GetText("gfx_quality_format"); } }
		public static string gfx_res { get { return GetText("gfx_res"); } }
		public static string gfx_res_format { get { return GetText("gfx_res_format"); } }
		public static string gfx_res_settings { get { return GetText("gfx_res_settings"); } }
		public static string gfx_res_settings_confirm { get { return GetText("gfx_res_settings_confirm"); } }
		public static string gfx_screen_mode { get { return GetText("gfx_screen_mode"); } }
		public static string gfx_windowed { get { return GetText("gfx_windowed"); } }
		public static string loading { get { return GetText("loading"); } }
		public static string lobbies_privacy_closed_alt { get { return GetText("lobbies_privacy_closed_alt"); } }
		public static string lobbies_privacy_open_alt { get { return GetText("lobbies_privacy_open_alt"); } }
		public static string menu_arcade_difficulty_title { get { return GetText("menu_arcade_difficulty_title"); } }
		public static string menu_arcade_stage { get { return GetText("menu_arcade_stage"); } }
		public static string menu_arcade_tries { get { return GetText("menu_arcade_tries"); } }
		public static string menu_cancel { get { return GetText("menu_cancel"); } }
		public static string menu_confirm { get { return GetText("menu_confirm"); } }
		public static string menu_error_controller { get { return GetText("menu_error_controller"); } }
		public static string menu_header_arcade { get { return GetText("menu_header_arcade"); } }
		public static string menu_header_language { get { return GetText("menu_header_language"); } }
		public static string menu_header_main { get { return GetText("menu_header_main"); } }
		public static string menu_header_match { get { return GetText("menu_header_match"); } }
		public static string menu_off { get { return GetText("menu_off"); } }
		public static string menu_player_comp_stat { get { return GetText("menu_player_comp_stat"); } }
		public static string menu_players { get { return GetText("menu_players"); } }
		public static string menu_popup_quit { get { return GetText("menu_popup_quit"); } }
		public static string menu_quit { get { return GetText("menu_quit"); } }
		public static string mode_training { get { return GetText("mode_training"); } }
		public static string online_competitive { get { return GetText("online_competitive"); } }
		public static string online_lobbies_enter_lobby_id { get { return GetText("online_lobbies_enter_lobby_id"); } }
		public static string online_lobbies_in_character_select { get { return GetText("online_lobbies_in_character_select"); } }
		public static string online_lobbies_list_header { get { return GetText("online_lobbies_list_header"); } }
		public static string online_lobbies_password_error { get { return GetText("online_lobbies_password_error"); } }
		public static string online_lobby_id { get { return GetText("online_lobby_id"); } }
		public static string online_menu_title2 { get { return GetText("online_menu_title2"); } }
		public static string online_quick { get { return GetText("online_quick"); } }
		public static string online_ranking { get { return GetText("online_ranking"); } }
		public static string online_rating { get { return GetText("online_rating"); } }
		public static string online_searching { get { return GetText("online_searching"); } }
		public static string rules_freeforall { get { return GetText("rules_freeforall"); } }
		public static string rules_teams { get { return GetText("rules_teams"); } }
		public static string save_saving { get { return GetText("save_saving"); } }
		public static string save_warning_pc { get { return GetText("save_warning_pc"); } }
		public static string slot_ready { get { return GetText("slot_ready"); } }
		public static string stage_select_header { get { return GetText("stage_select_header"); } }
	}
}

/*
 * Static accessors that return localized strings by fixed position in the shared currentLanguage
 * array. Each property name maps to one index, covering 1751 to 1846 here. Replacing the array
 * switches every text at once, since each getter indexes it on every read and nothing caches a
 * string.
 */
namespace Melvorio
{
	public partial class Localization
	{
		/// <summary>
		/// Holds the active language's texts by key position. While it is null every getter throws
		/// NullReferenceException, and an array with fewer than 1847 entries makes the later
		/// getters throw IndexOutOfRangeException.
		/// </summary>
		private static string[] currentLanguage;

		/// <summary>
		/// star_arc_script_N reads index 1749 + N, so _2 reads 1751 and _8 reads 1757.
		/// </summary>
		public static string star_arc_script_2
		{
			get
			{
				return Localization.currentLanguage[1751];
			}
		}

		/// <summary>
		/// Indexing happens on every access, so a language change shows up at the next read with no
		/// refresh step.
		/// </summary>
		public static string star_arc_script_3
		{
			get
			{
				return Localization.currentLanguage[1752];
			}
		}

		public static string star_arc_script_4
		{
			get
			{
				return Localization.currentLanguage[1753];
			}
		}

		public static string star_arc_script_5
		{
			get
			{
				return Localization.currentLanguage[1754];
			}
		}

		public static string star_arc_script_6
		{
			get
			{
				return Localization.currentLanguage[1755];
			}
		}

		public static string star_arc_script_7
		{
			get
			{
				return Localization.currentLanguage[1756];
			}
		}

		public static string star_arc_script_8
		{
			get
			{
				return Localization.currentLanguage[1757];
			}
		}

		/// <summary>
		/// star_arcade_lineN reads 1757 + N, so line1 reads 1758 and line8 reads 1765, directly
		/// after the last script entry.
		/// </summary>
		public static string star_arcade_line1
		{
			get
			{
				return Localization.currentLanguage[1758];
			}
		}

		public static string star_arcade_line2
		{
			get
			{
				return Localization.currentLanguage[1759];
			}
		}

		public static string star_arcade_line3
		{
			get
			{
				return Localization.currentLanguage[1760];
			}
		}

		public static string star_arcade_line4
		{
			get
			{
				return Localization.currentLanguage[1761];
			}
		}

		public static string star_arcade_line5
		{
			get
			{
				return Localization.currentLanguage[1762];
			}
		}

		public static string star_arcade_line6
		{
			get
			{
				return Localization.currentLanguage[1763];
			}
		}

		public static string star_arcade_line7
		{
			get
			{
				return Localization.currentLanguage[1764];
			}
		}

		public static string star_arcade_line8
		{
			get
			{
				return Localization.currentLanguage[1765];
			}
		}

		/// <summary>
		/// The stat_ entries run from 1766 to 1771 in the alphabetical order of their suffixes.
		/// </summary>
		public static string stat_goals
		{
			get
			{
				return Localization.currentLanguage[1766];
			}
		}

		public static string stat_kod
		{
			get
			{
				return Localization.currentLanguage[1767];
			}
		}

		public static string stat_kos
		{
			get
			{
				return Localization.currentLanguage[1768];
			}
		}

		public static string stat_own_goals
		{
			get
			{
				return Localization.currentLanguage[1769];
			}
		}

		public static string stat_results
		{
			get
			{
				return Localization.currentLanguage[1770];
			}
		}

		public static string stat_sds
		{
			get
			{
				return Localization.currentLanguage[1771];
			}
		}

		/// <summary>
		/// Indices rise by one per property, following the alphabetical order of the names. Each
		/// text's position in currentLanguage must match the number used here, or a getter returns
		/// a neighbour's text.
		/// </summary>
		public static string third_placement
		{
			get
			{
				return Localization.currentLanguage[1772];
			}
		}

		public static string time_waited
		{
			get
			{
				return Localization.currentLanguage[1773];
			}
		}

		public static string titlescreen_copyright
		{
			get
			{
				return Localization.currentLanguage[1774];
			}
		}

		public static string titlescreen_info
		{
			get
			{
				return Localization.currentLanguage[1775];
			}
		}

		/// <summary>
		/// The tooltip_ entries form one contiguous block from 1776 to 1838.
		/// </summary>
		public static string tooltip_arcade
		{
			get
			{
				return Localization.currentLanguage[1776];
			}
		}

		public static string tooltip_battle
		{
			get
			{
				return Localization.currentLanguage[1777];
			}
		}

		public static string tooltip_battle_sports
		{
			get
			{
				return Localization.currentLanguage[1778];
			}
		}

		public static string tooltip_battle_stock
		{
			get
			{
				return Localization.currentLanguage[1779];
			}
		}

		public static string tooltip_battle_timed
		{
			get
			{
				return Localization.currentLanguage[1780];
			}
		}

		public static string tooltip_battle_training
		{
			get
			{
				return Localization.currentLanguage[1781];
			}
		}

		public static string tooltip_battle_tutorial
		{
			get
			{
				return Localization.currentLanguage[1782];
			}
		}

		public static string tooltip_exit
		{
			get
			{
				return Localization.currentLanguage[1783];
			}
		}

		public static string tooltip_gallery
		{
			get
			{
				return Localization.currentLanguage[1784];
			}
		}

		public static string tooltip_gallery_jukebox
		{
			get
			{
				return Localization.currentLanguage[1785];
			}
		}

		public static string tooltip_gallery_moves
		{
			get
			{
				return Localization.currentLanguage[1786];
			}
		}

		public static string tooltip_gallery_replays
		{
			get
			{
				return Localization.currentLanguage[1787];
			}
		}

		public static string tooltip_online
		{
			get
			{
				return Localization.currentLanguage[1788];
			}
		}

		/// <summary>
		/// A nested name such as tooltip_online_change_badge sorts after its parent tooltip_online.
		/// That is why the parent takes 1788 and this entry takes 1789.
		/// </summary>
		public static string tooltip_online_change_badge
		{
			get
			{
				return Localization.currentLanguage[1789];
			}
		}

		public static string tooltip_online_competitive
		{
			get
			{
				return Localization.currentLanguage[1790];
			}
		}

		/// <summary>
		/// tooltip_online_competitive_brawl at 1791 and _lobbies at 1792 follow their parent
		/// tooltip_online_competitive at 1790.
		/// </summary>
		public static string tooltip_online_competitive_brawl
		{
			get
			{
				return Localization.currentLanguage[1791];
			}
		}

		public static string tooltip_online_competitive_lobbies
		{
			get
			{
				return Localization.currentLanguage[1792];
			}
		}

		public static string tooltip_online_crossplay
		{
			get
			{
				return Localization.currentLanguage[1793];
			}
		}

		/// <summary>
		/// tooltip_online_lobbies at 1794 comes before its nine sub-entries, 1795 to 1803 and 1805,
		/// with tooltip_online_lobbies_report at 1804 between them in alphabetical order.
		/// </summary>
		public static string tooltip_online_lobbies
		{
			get
			{
				return Localization.currentLanguage[1794];
			}
		}

		public static string tooltip_online_lobbies_automatch
		{
			get
			{
				return Localization.currentLanguage[1795];
			}
		}

		public static string tooltip_online_lobbies_block
		{
			get
			{
				return Localization.currentLanguage[1796];
			}
		}

		public static string tooltip_online_lobbies_challenge
		{
			get
			{
				return Localization.currentLanguage[1797];
			}
		}

		public static string tooltip_online_lobbies_creategame
		{
			get
			{
				return Localization.currentLanguage[1798];
			}
		}

		public static string tooltip_online_lobbies_createlobby
		{
			get
			{
				return Localization.currentLanguage[1799];
			}
		}

		public static string tooltip_online_lobbies_invitefriend
		{
			get
			{
				return Localization.currentLanguage[1800];
			}
		}

		public static string tooltip_online_lobbies_invites
		{
			get
			{
				return Localization.currentLanguage[1801];
			}
		}

		public static string tooltip_online_lobbies_kick
		{
			get
			{
				return Localization.currentLanguage[1802];
			}
		}

		public static string tooltip_online_lobbies_password
		{
			get
			{
				return Localization.currentLanguage[1803];
			}
		}

		public static string tooltip_online_lobbies_report
		{
			get
			{
				return Localization.currentLanguage[1804];
			}
		}

		public static string tooltip_online_lobbies_viewpassword
		{
			get
			{
				return Localization.currentLanguage[1805];
			}
		}

		public static string tooltip_online_profile
		{
			get
			{
				return Localization.currentLanguage[1806];
			}
		}

		public static string tooltip_online_quickplay
		{
			get
			{
				return Localization.currentLanguage[1807];
			}
		}

		public static string tooltip_online_region
		{
			get
			{
				return Localization.currentLanguage[1808];
			}
		}

		/// <summary>
		/// tooltip_options at 1809 comes before its sub-entries, 1810 to 1818.
		/// </summary>
		public static string tooltip_options
		{
			get
			{
				return Localization.currentLanguage[1809];
			}
		}

		public static string tooltip_options_credits
		{
			get
			{
				return Localization.currentLanguage[1810];
			}
		}

		/// <summary>
		/// tooltip_options_graphics at 1811 comes before its five sub-entries at 1812 to 1816.
		/// </summary>
		public static string tooltip_options_graphics
		{
			get
			{
				return Localization.currentLanguage[1811];
			}
		}

		public static string tooltip_options_graphics_fullscreen
		{
			get
			{
				return Localization.currentLanguage[1812];
			}
		}

		public static string tooltip_options_graphics_general
		{
			get
			{
				return Localization.currentLanguage[1813];
			}
		}

		public static string tooltip_options_graphics_internal
		{
			get
			{
				return Localization.currentLanguage[1814];
			}
		}

		public static string tooltip_options_graphics_resolution
		{
			get
			{
				return Localization.currentLanguage[1815];
			}
		}

		public static string tooltip_options_graphics_vsync
		{
			get
			{
				return Localization.currentLanguage[1816];
			}
		}

		public static string tooltip_options_language
		{
			get
			{
				return Localization.currentLanguage[1817];
			}
		}

		public static string tooltip_options_sound
		{
			get
			{
				return Localization.currentLanguage[1818];
			}
		}

		/// <summary>
		/// tooltip_rules at 1819 comes before the rule entries at 1820 to 1837.
		/// </summary>
		public static string tooltip_rules
		{
			get
			{
				return Localization.currentLanguage[1819];
			}
		}

		public static string tooltip_rules_basket
		{
			get
			{
				return Localization.currentLanguage[1820];
			}
		}

		public static string tooltip_rules_critkos
		{
			get
			{
				return Localization.currentLanguage[1821];
			}
		}

		public static string tooltip_rules_dodge
		{
			get
			{
				return Localization.currentLanguage[1822];
			}
		}

		public static string tooltip_rules_friendlyfire
		{
			get
			{
				return Localization.currentLanguage[1823];
			}
		}

		public static string tooltip_rules_item
		{
			get
			{
				return Localization.currentLanguage[1824];
			}
		}

		public static string tooltip_rules_lobbyclosed
		{
			get
			{
				return Localization.currentLanguage[1825];
			}
		}

		public static string tooltip_rules_lobbyopen
		{
			get
			{
				return Localization.currentLanguage[1826];
			}
		}

		public static string tooltip_rules_maxplayer
		{
			get
			{
				return Localization.currentLanguage[1827];
			}
		}

		public static string tooltip_rules_medicine
		{
			get
			{
				return Localization.currentLanguage[1828];
			}
		}

		public static string tooltip_rules_numberstocks
		{
			get
			{
				return Localization.currentLanguage[1829];
			}
		}

		public static string tooltip_rules_numbertime
		{
			get
			{
				return Localization.currentLanguage[1830];
			}
		}

		public static string tooltip_rules_rugby
		{
			get
			{
				return Localization.currentLanguage[1831];
			}
		}

		public static string tooltip_rules_soccer
		{
			get
			{
				return Localization.currentLanguage[1832];
			}
		}

		public static string tooltip_rules_spectator
		{
			get
			{
				return Localization.currentLanguage[1833];
			}
		}

		public static string tooltip_rules_sports
		{
			get
			{
				return Localization.currentLanguage[1834];
			}
		}

		public static string tooltip_rules_stocks
		{
			get
			{
				return Localization.currentLanguage[1835];
			}
		}

		public static string tooltip_rules_teams
		{
			get
			{
				return Localization.currentLanguage[1836];
			}
		}

		public static string tooltip_rules_timed
		{
			get
			{
				return Localization.currentLanguage[1837];
			}
		}

		public static string tooltip_shop
		{
			get
			{
				return Localization.currentLanguage[1838];
			}
		}

		public static string wait_opponent_reply
		{
			get
			{
				return Localization.currentLanguage[1839];
			}
		}

		/// <summary>
		/// The _alt variant at 1840 follows its base key at 1839.
		/// </summary>
		public static string wait_opponent_reply_alt
		{
			get
			{
				return Localization.currentLanguage[1840];
			}
		}

		public static string wait_other_players
		{
			get
			{
				return Localization.currentLanguage[1841];
			}
		}

		/// <summary>
		/// The xbox_ group closes this range, from 1842 to 1846.
		/// </summary>
		public static string xbox_arcade
		{
			get
			{
				return Localization.currentLanguage[1842];
			}
		}

		public static string xbox_change_profile
		{
			get
			{
				return Localization.currentLanguage[1843];
			}
		}

		public static string xbox_local
		{
			get
			{
				return Localization.currentLanguage[1844];
			}
		}

		public static string xbox_menu
		{
			get
			{
				return Localization.currentLanguage[1845];
			}
		}

		public static string xbox_online
		{
			get
			{
				return Localization.currentLanguage[1846];
			}
		}

		/// <summary>
		/// The getters are static, so reading a text needs no instance of this class.
		/// </summary>
		public Localization()
		{
		}
	}
}

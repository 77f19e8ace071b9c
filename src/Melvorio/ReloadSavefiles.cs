/*
 * Triggers each subsystem's own reload of its saved state. ReloadAll runs six of these reloads in
 * a fixed order, while the reload methods for online stats and online ranking are separate entry
 * points.
 */
using Melvorio.Unlocks;
using UnityEngine;
namespace Melvorio
{
	public class ReloadSavefiles
	{
		public static void ReloadAll()
		{
			ReloadAchievementProgress();
			ReloadOptions();
			ReloadLocalUnlocks();
			ReloadArcadeRecords();
			ReloadOnlineBlocklist();
			ReloadGeneralSavefiles();
		}

		public static void ReloadAchievementProgress()
		{
			AchievementTracking.ReloadAchievementProgressFromFile();
		}

		public static void ReloadOptions()
		{
			OptionsSystem.ForceOptionsReload();
		}

		public static void ReloadLocalUnlocks()
		{
			LocalUnlocks.Default.ReloadUnlocksFromFile();
		}

		public static void ReloadArcadeRecords()
		{
			ArcadeRecords.Instance.ReloadRecordsFromFile();
		}

		/// <summary>
		/// ReloadOnlineStats and ReloadOnlineRanking do nothing, and ReloadAll does not call them.
		/// </summary>
		public static void ReloadOnlineStats()
		{
		}

		public static void ReloadOnlineRanking()
		{
			// NOOP
		}

		public static void ReloadOnlineBlocklist()
		{
			OnlineBlockListLoader.ReloadBlockListFromFile();
		}

		public static void ReloadGeneralSavefiles()
		{
			SaveFile.Instance.ReloadSavesFromFile();
		}
	}
}

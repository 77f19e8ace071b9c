/*
 * Holds per-difficulty CPU and stock offsets plus medal sprite sets, and maps a difficulty index
 * and continue count to one medal sprite.
 */
using UnityEngine;

namespace Melvorio
{
	public class ArcadeDifficultySettings : ScriptableObject
	{
		[System.Serializable]
		public struct Difficulty
		{
			public string locName;

			public int cpuLevelOffset;

			public int cpuStockOffset;

			public int playerStockOffset;
		}

		public Difficulty[] difficulties;

		public int LowTierMedalContinuesAmount;

		public int MediumTierMedalContinuesAmount;

		public Sprite[] VeryEasyMedals;

		public Sprite[] EasyMedals;

		public Sprite[] NormalMedals;

		public Sprite[] HardMedals;

		public Sprite[] VeryHardMedals;

		public Sprite[] MedalTagSprites;

		public Difficulty GetDifficulty(int d)
		{
			// Out-of-range indices snap to the nearest entry, so -2 gives the first difficulty and
			// 99 gives the last.
			int index = Mathf.Clamp(d, 0, difficulties.Length - 1);
			return difficulties[index];
		}

		public Sprite GetMedalSprite(int difficulty, int continues)
		{
			Sprite result = null;
			int num;
			// The tier is 0 when continues reach the low threshold, 1 when they reach the medium
			// one, and 2 otherwise; with thresholds 5 and 2, three continues picks index 1, so
			// each medal array needs at least three entries.
			if (continues >= LowTierMedalContinuesAmount)
			{
				num = 0;
			}
			else if (continues >= MediumTierMedalContinuesAmount)
			{
				num = 1;
			}
			else
			{
				num = 2;
			}
			// Difficulties outside 0 to 4 match no case and return null.
			switch (difficulty)
			{
			case 0:
				result = VeryEasyMedals[num];
				break;
			case 1:
				result = EasyMedals[num];
				break;
			case 2:
				result = NormalMedals[num];
				break;
			case 3:
				result = HardMedals[num];
				break;
			case 4:
				result = VeryHardMedals[num];
				break;
			}
			return result;
		}
	}
}

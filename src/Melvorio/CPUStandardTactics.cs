/*
 * Lazily loads one shared tactics asset from Resources and returns the tactics entry for a CPU
 * difficulty level.
 */
using UnityEngine;

namespace Melvorio
{
	public class CPUStandardTactics : ScriptableObject
	{
		[SerializeField]
		private CPUTactics[] levelTactics;

		private static CPUStandardTactics _inst;

		public static CPUStandardTactics Instance
		{
			get
			{
				if (_inst == null)
				{
					_inst = Resources.Load<CPUStandardTactics>("cpustandardtactics");
				}
				return _inst;
			}
		}

		public CPUTactics GetTacticsForLevel(int cpulevel)
		{
			// Out-of-range levels clamp to the ends: with 4 entries, level 9 gives index 3 and
			// level -2 gives index 0.
			int num = Mathf.Clamp(cpulevel, 0, levelTactics.Length - 1);
			return levelTactics[num];
		}
	}
}

/*
 * Adds up real, unscaled frame time and reports one played minute to AchievementTracking for every
 * 60 seconds, keeping the remainder for the next minute.
 */
using UnityEngine;

namespace Melvorio
{
	public class PlaytimeCounter : MonoBehaviour
	{
		private float seconds;

		private void Update()
		{
			this.seconds += Time.unscaledDeltaTime;
			if (this.seconds > 60f)
			{
				this.seconds -= 60f;
				AchievementTracking.AddMinutesPlayed(1);
			}
		}
	}
}

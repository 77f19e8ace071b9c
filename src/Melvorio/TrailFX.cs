/*
 * Draws a TimePointTrail through a LineRenderer: each upd ages the trail, adds the tracked
 * position while on, and copies the smoothed points into the renderer.
 */
using UnityEngine;

namespace Melvorio
{
	public class TrailFX : GameFX
	{
		public Transform track;
		public LineRenderer trail;
		public TimePointTrail tpt = new TimePointTrail();

		public override void restart()
		{
			tpt.Reset();

			if(trail != null)
			{ trail.positionCount = 1; }
		}

		public override void upd(float dt_f)
		{
			tpt.UpdateTrail(dt_f);

			if(on)
			{ tpt.AddPt(track.position); }

			if(tpt.PtCount > 0)
			{
				Vector3[] newPts = tpt.GetSmoothTrail();
				trail.positionCount = newPts.Length;

				for(int p = 0; p < newPts.Length; p++)
				{
					trail.SetPosition(p, newPts[p]);
				}
			}
			else
			{
				// An empty trail cuts the line down to one position.
				trail.positionCount = 1;
			}
		}

		public override bool Done
		{
			get
			{
				return false;
			}
		}
	}
}

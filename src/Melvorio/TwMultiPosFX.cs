/*
 * Moves the local position along the chain of tweenPositions, picking the segment from LerpVal and
 * interpolating within it.
 */
using UnityEngine;

namespace Melvorio
{
	public class TwMultiPosFX : TweenFX
	{
		public Vector3[] tweenPositions;

		public override void restart()
		{
			base.restart();

			transform.localPosition = tweenPositions[0];
		}

		public override void upd(float dt_f)
		{
			base.upd(dt_f);

			if(on)
			{
				int maxVal = tweenPositions.Length - 1;
				// With 3 positions and LerpVal 0.75, segment 1 is blended by 0.5; the clamp keeps
				// LerpVal 1 on the last segment.
				int v = Mathf.Clamp(Mathf.FloorToInt(LerpVal * maxVal), 0, maxVal - 1);
				float l = LerpVal * maxVal - v;

				transform.localPosition = Vector3.LerpUnclamped(tweenPositions[v], tweenPositions[v + 1], l);
			}
		}

		public override void SetElapsed(float elapsed)
		{
			base.SetElapsed(elapsed);

			upd(0);
		}
	}
}

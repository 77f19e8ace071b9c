/*
 * Tweens the local position from tweenPos0 to tweenPos1 by LerpVal, and the unclamped lerp
 * extrapolates when LerpVal leaves 0..1.
 */
using UnityEngine;

namespace Melvorio
{
	public class TwPosFX : TweenFX
	{
		public Vector3 tweenPos0;
		public Vector3 tweenPos1;

		public override void restart()
		{
			base.restart();

			transform.localPosition = tweenPos0;
		}

		public override void upd(float dt_f)
		{
			base.upd(dt_f);

			if(on)
			{
				transform.localPosition = Vector3.LerpUnclamped(tweenPos0, tweenPos1, LerpVal);
			}
		}

		public override void SetElapsed(float elapsed)
		{
			base.SetElapsed(elapsed);

			upd(0);
		}
	}
}

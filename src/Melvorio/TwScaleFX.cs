/*
 * Tweens the local scale from tweenScale0 to tweenScale1 by LerpVal, resets to the start scale on
 * restart, and reapplies right away after SetElapsed.
 */
using UnityEngine;

namespace Melvorio
{
	public class TwScaleFX : TweenFX
	{
		public Vector3 tweenScale0;
		public Vector3 tweenScale1;

		public override void restart()
		{
			base.restart();

			transform.localScale = tweenScale0;
		}

		public override void upd(float dt_f)
		{
			base.upd(dt_f);

			if(on)
			{
				transform.localScale = Vector3.LerpUnclamped(tweenScale0, tweenScale1, LerpVal);
			}
		}

		public override void SetElapsed(float elapsed)
		{
			base.SetElapsed(elapsed);

			upd(0);
		}
	}
}

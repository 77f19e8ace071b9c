/*
 * Tweens local rotation by lerping Euler angles between tweenRot0 and tweenRot1, so a 0 to 360
 * range makes a full turn instead of taking the shortest path.
 */
using UnityEngine;

namespace Melvorio
{
	public class TwRotFX : TweenFX
	{
		public Vector3 tweenRot0;
		public Vector3 tweenRot1;

		public override void restart()
		{
			base.restart();

			transform.localRotation = Quaternion.Euler(tweenRot0);
		}

		public override void upd(float dt_f)
		{
			base.upd(dt_f);

			if(on)
			{
				transform.localRotation = Quaternion.Euler(Vector3.LerpUnclamped(tweenRot0, tweenRot1, LerpVal));
			}
		}

		public override void SetElapsed(float elapsed)
		{
			base.SetElapsed(elapsed);

			upd(0);
		}
	}
}

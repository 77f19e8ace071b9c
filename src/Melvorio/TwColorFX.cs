/*
 * Tints through MaterialTinter by sampling the gradient at LerpVal; restart applies the gradient's
 * start color, and SetElapsed reapplies the color right away through upd(0).
 */
using UnityEngine;

namespace Melvorio
{
	public class TwColorFX : TweenFX
	{
		public MaterialTinter tinter;
		public Gradient gradient;

		public override void restart()
		{
			base.restart();

			tinter.SetTintColor( gradient.Evaluate(0f) );
		}

		public override void upd(float dt_f)
		{
			base.upd(dt_f);

			if(on)
			{
				tinter.SetTintColor( gradient.Evaluate(LerpVal) );
			}
		}

		public override void SetElapsed(float elapsed)
		{
			base.SetElapsed(elapsed);

			upd(0);
		}
	}
}

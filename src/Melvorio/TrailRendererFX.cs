/*
 * Drives a TrailRenderer's emitting flag from the effect's on state, turns emission off on
 * restart, and never reports the effect as done.
 */
using UnityEngine;

namespace Melvorio
{
	public class TrailRendererFX : GameFX
	{
		public TrailRenderer trail;

		public override void restart()
		{
			trail.emitting = false;
		}

		public override void upd(float dt_f)
		{
			if(on && !trail.emitting)
			{
				trail.emitting = true;
			}

			if(!on && trail.emitting)
			{
				trail.emitting = false;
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

/*
 * Forwards restart and per-frame updates to every UpdateMe in updlist, scaling each time step by
 * rate, so a rate of 0.5 halves it.
 */
using UnityEngine;

namespace Melvorio {
	public class ProxyUpdater : UpdateMe
	{
		public UpdateMe[] updlist;
		public float rate = 1;

		public override void restart ()
		{
			int i;
			for(i=0; i<updlist.Length; i++)
			{
				updlist[i].restart();
			}
		}

		public override void upd (float dt)
		{
			int i;
			float scale_dt = dt * rate;
			for(i=0; i<updlist.Length; i++)
			{
				updlist[i].upd(scale_dt);
			}
		}
	}
}

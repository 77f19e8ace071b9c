/*
 * Makes the agent's attack component update its hitboxes right away, with fixed arguments. Agents
 * without an attack component are skipped.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
	public class SAUpdateHitboxes : StateAction
	{
		public override void Happen(GameAgent ga)
		{
			GameAgentAttack atk;
			if (ga.TryGetAttack(out atk))
			{
				atk.UpdateHitboxes(0, 1.0f, 1.0f);
			}
		}
		public override void WriteSerial(Writer w)
		{
			w.AddInt((int)StateActionSerial.SA_UPHITBOXES);
			// Version 0 with no payload; ReadSerial just skips the type tag and the version.
			w.AddInt(0);
		}
		public static SAUpdateHitboxes ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SAUpdateHitboxes();
		}
		public override void EditDraw(EditDrawer ed)
		{
			GUILayout.Label("Updates Hitboxes");
		}
	}
}

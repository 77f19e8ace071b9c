/*
 * Calls FreshAttack on the agent's attack component without changing the hitbox count or hitbox
 * contents; agents without an attack component are skipped.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
	public class SARefreshAttack : StateAction
	{
		public override void Happen(GameAgent ga)
		{
			GameAgentAttack atk;
			if (ga.TryGetAttack(out atk))
			{
				atk.FreshAttack();
			}
		}
		public override void WriteSerial(Writer w)
		{
			w.AddInt((int)StateActionSerial.SA_REFRESHATTACK);
			// Version 0 with no payload, so the reader only has to skip the two header ints.
			w.AddInt(0);
		}
		public static SARefreshAttack ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SARefreshAttack();
		}
		public override void EditDraw(EditDrawer ed)
		{
			GUILayout.Label("Refreshes Attack");
		}
	}
}

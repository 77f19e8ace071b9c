/*
 * Ends the current attack: it clears every hitbox and then calls FreshAttack on the agent's attack
 * component, in that order. Agents without an attack component are left alone.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio
{
	public class SAEndAttack : StateAction
	{
		public override void Happen(GameAgent ga)
		{
			GameAgentAttack atk;
			if (ga.TryGetAttack(out atk))
			{
				atk.SetHitBoxCount(0);
				atk.FreshAttack();
			}
		}
		public override void WriteSerial(Writer w)
		{
			w.AddInt((int)StateActionSerial.SA_ENDATTACK);
			w.AddInt(0);
		}
		public static SAEndAttack ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SAEndAttack();
		}
		public SAEndAttack()
		{
		}
		/// <summary>
		/// This reads the same header as ReadSerial: the type tag and then the version.
		/// </summary>
		public SAEndAttack(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
		}

		public override void EditDraw(EditDrawer ed)
		{
			GUILayout.Label("Sets hitbox count to zero and refreshes attack");
		}
	}
}

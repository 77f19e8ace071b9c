/*
 * Sets how many hitboxes the agent's attack component has, using a fixed count stored with the
 * action. Other hitbox actions check their indices against this count.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{
	public class SASetHitboxCount : StateAction
	{

		public int hitboxes;
		public override void Happen(GameAgent ga)
		{
			GameAgentAttack atk;
			if (ga.TryGetAttack(out atk)) {
				// The value is passed through unchecked; SAEndAttack relies on this same call with
				// 0 to clear all hitboxes.
				atk.SetHitBoxCount(hitboxes);
			}
		}
		public override void WriteSerial(Writer w)
		{
			w.AddInt((int)StateActionSerial.SA_SETHITBOXCOUNT);
			w.AddInt(0);
			w.AddInt(hitboxes);
		}
		public static SASetHitboxCount ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SASetHitboxCount() { hitboxes = r.GetNextInt() };
		}

		public override void EditDraw(EditDrawer ed)
		{
			hitboxes = ed.IntField("Number of Hitboxes", hitboxes, GUILayout.MaxWidth(100));
		}
	}
}

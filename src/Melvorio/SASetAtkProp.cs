/*
 * Copies one named attack property onto one hitbox or onto all current hitboxes. PrepareAction
 * resolves the name to an id that Happen then uses. Serialization writes a version 0 header
 * followed by the index and the name.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio
{
	public class SASetAtkProp : StateAction
	{
		/// <summary>
		/// The default of -1 targets every hitbox that exists when Happen runs.
		/// </summary>
		public int hitbox = -1;
		public string prop = string.Empty;

		/// <summary>
		/// Filled by PrepareAction; -1 when the agent has no attack component.
		/// </summary>
		private int liveprop;

		public override void PrepareAction(GameAgent ga)
		{
			GameAgentAttack atk;
			if (ga.TryGetAttack(out atk))
			{
				liveprop = atk.GetPropId(prop);
			}
			else
			{
				liveprop = -1;
			}
		}
		public override void Happen(GameAgent ga)
		{
			GameAgentAttack atk;
			if (ga.TryGetAttack(out atk))
			{
				// An unresolved property makes the action do nothing, even for the all-hitboxes
				// case.
				AtkProp ap = atk.GetProp(liveprop);
				if (ap == null)
				{
					return;
				}
				if (hitbox < 0)
				{
					int hbct = atk.HitBoxCount;
					for (int i = 0; i < hbct; ++i)
					{
						HitBox hb = atk.GetHitBox(i);
						hb.prop.CopyFrom(ap);
					}
				}
				else
				{
					// Negative indices were handled above, so only the upper bound is checked
					// here; an index at or above the count is ignored.
					if (hitbox < atk.HitBoxCount)
					{
						HitBox hb = atk.GetHitBox(hitbox);
						hb.prop.CopyFrom(ap);
					}
				}
			}
		}
		public override void WriteSerial(Melvorio.BulkSerialize.Writer w)
		{
			w.AddInt((int)StateActionSerial.SA_SETATKPROP);
			w.AddInt(0);
			w.AddInt(hitbox);
			w.AddString(prop);
		}
		public static SASetAtkProp ReadSerial(Melvorio.BulkSerialize.Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SASetAtkProp()
			{
				hitbox = r.GetNextInt(),
				prop = r.GetNextString()
			};
		}
		public override void EditDraw(EditDrawer ed)
		{
			ed.Vertical(0.0f, (r) =>
			{
				ed.FontSize(18, () =>
				{
					if (hitbox < 0)
					{
						GUILayout.Label("All Hitboxes");
					}
					else
					{
						GUILayout.Label("Hitbox " + hitbox.ToString());
					}
				});
				hitbox = ed.IntField(hitbox, GUILayout.MaxWidth(100));
				prop = ed.TextFieldPick("Atk Prop", prop, "atk", GUILayout.MaxWidth(150));
			});
		}
	}
}

/*
 * Looks up the agent linked to the acting agent in the grab index by add order. If that agent has
 * a combat component, the grab is released and the agent is told of the KO; stats and stock loss
 * apply only when it is a player character.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{

	public class SAEventKOGrabbed : StateAction
	{

		public SAEventKO.KO ko = SAEventKO.KO.top;

		public override void Happen(GameAgent ga)
		{
			if (ga.Context.grabindex.TryGetGrabbed(ga.addedToContextOrder, out int g))
			{
				if (ga.Context.GetAgentFromOrderAdded(g, out GameAgent hand))
				{
					if (hand.TryGetCombat(out GameAgentCombat c))
					{
						if (hand.IsPlayerCharacter)
						{
							// The acting agent's player is credited and the linked agent's player
							// loses stocks, at the acting agent's position.
							ga.Context.stats.KO(ga.playerIndex, hand.playerIndex, ga.Context.NextFrameIndex, (Vector2)ga.GetPosition(), ko);
							ga.Context.stockindex.LoseStocks(ko, hand.playerIndex, ga.Context);
						}
						ga.Context.grabindex.UnGrab(ga.addedToContextOrder);
						c.GrabbedKO();
					}
				}
			}
		}

		public override void EditDraw(EditDrawer ed)
		{
			ko = (SAEventKO.KO)ed.EnumPopup(ko, GUILayout.MaxWidth(100f));
		}

		public override void WriteSerial(Writer w)
		{
			w.AddInt(49);
			w.AddInt(0);
			w.AddInt((int)ko);
		}

		public static SAEventKOGrabbed ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SAEventKOGrabbed
			{
				ko = (SAEventKO.KO)r.GetNextInt()
			};
		}

	}

}

/*
 * Reports a knockout of the acting agent in the stats and removes stocks from its player.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{

	public class SAEventKO : StateAction
	{

		/// <summary>
		/// Members are saved as ints, so reordering them changes how stored records read back.
		/// </summary>
		public enum KO
		{
			top = 0,
			left,
			right,
			bottom,
			box,
			enemy,
			grabbed,
			critical
		}

		public KO ko = KO.top;

		public override void Happen(GameAgent ga)
		{
			if (ga.TryGetCombat(out GameAgentCombat gac))
			{
				gac.lastKOtype = ko;
				ga.Context.stats.KO(gac.launchedByPlayerIndex, ga.playerIndex, ga.Context.NextFrameIndex, (Vector2)ga.GetPosition(), ko);
			}
			// Runs even without a combat component, losing stocks with no stats entry.
			ga.Context.stockindex.LoseStocks(ko, ga.playerIndex, ga.Context);
		}

		public override void EditDraw(EditDrawer ed)
		{
			ko = (KO)ed.EnumPopup(ko, GUILayout.MaxWidth(100f));
		}

		public override void WriteSerial(Writer w)
		{
			w.AddInt(48);
			w.AddInt(0);
			w.AddInt((int)ko);
		}

		public static SAEventKO ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SAEventKO
			{
				ko = (KO)r.GetNextInt()
			};
		}

	}

}

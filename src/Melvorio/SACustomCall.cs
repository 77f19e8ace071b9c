/*
 * Calls a named custom routine on the agent, turning the string id into a cached index in
 * PrepareAction so Happen only passes that index on.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{

	public class SACustomCall : StateAction
	{

		public string callid = string.Empty;

		private GameAgentCustomCalls.CustomCallIndex liveid;

		public override void PrepareAction(GameAgent ga)
		{
			if (ga.TryGetCustomCalls(out GameAgentCustomCalls gac))
			{
				liveid = gac.GetCustomCallId(callid);
			} else {
				// Without a custom-call component at prepare time the cached index stays None
				// until PrepareAction runs again.
				liveid = GameAgentCustomCalls.CustomCallIndex.None;
			}
		}

		public override void Happen(GameAgent ga)
		{
			if (ga.TryGetCustomCalls(out GameAgentCustomCalls gac))
			{
				gac.CustomMoveCall(liveid);
			}
		}

		public override void EditDraw(EditDrawer ed)
		{
			ed.Vertical(0f, r =>
			{
				GUILayout.Label("Calls C# code that executes directly on the agent.");
				callid = ed.TextFieldPick("Call Id", callid, "cc", GUILayout.MaxWidth(150f));
			});
		}

		public override void WriteSerial(Writer w)
		{
			w.AddInt(10);
			w.AddInt(0);
			// Only the string id is stored; the live index is rebuilt on each prepare.
			w.AddString(callid);
		}

		public static SACustomCall ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SACustomCall
			{
				callid = r.GetNextString()
			};
		}

	}

}

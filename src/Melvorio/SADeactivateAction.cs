/*
 * Asks the agent's state machine to deactivate an active action chosen by index and id, and does
 * nothing if the agent has no state machine. It needs no preparation, and its record is two
 * leading ints followed by the index and then the id.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{

	public class SADeactivateAction : StateAction
	{

		public int index = 0;
		public string id = "";

		public override void Happen(GameAgent ga)
		{
			if (ga.TryGetStateMachine(out GameAgentStateMachine gs))
			{
				gs.DeactivateActiveAction(index, id);
			}
		}

		public override void WriteSerial(Writer w)
		{
			w.AddInt(16);
			w.AddInt(0);
			w.AddInt(index);
			w.AddString(id);
		}

		public static SADeactivateAction ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SADeactivateAction
			{
				index = r.GetNextInt(),
				id = r.GetNextString()
			};
		}

		public override void EditDraw(EditDrawer ed)
		{
			ed.Vertical(0f, r =>
			{
				index = ed.IntField("Deactivate index", index, GUILayout.MaxWidth(100f));
				id = ed.TextField("of ID", id);
			});
		}

	}

}

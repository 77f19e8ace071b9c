/*
 * Turns on, turns off, restarts or restarts all local effects on the agent's FX component.
 * PrepareAction turns the string id into a live index once, and Happen passes that index to the FX
 * component, doing nothing when the agent has no FX.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{

	public class SALocalFX : StateAction
	{

		public string id = string.Empty;

		public enum LocalFXAction
		{
			TurnOn,
			TurnOff,
			Restart,
			RestartAll
		}

		public LocalFXAction lfa = LocalFXAction.TurnOn;

		/// <summary>
		/// Stays -1 when no FX component existed at prepare time, and is the value Happen uses if
		/// no prepare has run.
		/// </summary>
		private int liveid = -1;

		public override void PrepareAction(GameAgent ga)
		{
			if (ga.TryGetFX(out GameAgentFX gf))
			{
				liveid = gf.fx.GetLocalFXId(id);
			} else {
				liveid = -1;
			}
		}

		public override void Happen(GameAgent ga)
		{
			if (ga.TryGetFX(out GameAgentFX gf))
			{
				switch (lfa)
				{
				case LocalFXAction.TurnOn:
					gf.fx.SetLocalFX(liveid, true);
					break;
				case LocalFXAction.TurnOff:
					gf.fx.SetLocalFX(liveid, false);
					break;
				case LocalFXAction.Restart:
					gf.fx.RestartLocalFX(liveid);
					break;
				// Uses neither id nor liveid.
				case LocalFXAction.RestartAll:
					gf.fx.RestartAllLocalFX();
					break;
				}
			}
		}

		public override void WriteSerial(Writer w)
		{
			w.AddInt(35);
			w.AddInt(0);
			// The enum is written as an int before the id, matching ReadSerial's order.
			w.AddInt((int)lfa);
			w.AddString(id);
		}

		public static SALocalFX ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SALocalFX
			{
				lfa = (LocalFXAction)r.GetNextInt(),
				id = r.GetNextString()
			};
		}

		public override void EditDraw(EditDrawer ed)
		{
			ed.Horizontal(0f, r =>
			{
				id = ed.TextFieldPick("Local FX Id", id, "lfx", GUILayout.MaxWidth(150f));
				lfa = (LocalFXAction)ed.EnumPopup("Action", (System.Enum)lfa, GUILayout.MaxWidth(100f));
			});
		}

	}

}

using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio {
	/// <summary>
	/// Cancels this agent's own state machine into the named state, the way SAStateCancelGrabbed
	/// does for the held character: a hard cancel, or with soft set CancelToStateSoft, which keeps
	/// the active actions, timers and event hooks. The name is resolved once in PrepareAction, after
	/// every state is in the table.
	/// </summary>
	public class SAStateCancel : StateAction {
		public string toState = "";
		public bool soft;

		private int liveid = -1;
		public override void PrepareAction(GameAgent ga){
			GameAgentStateMachine gaStateMachine;
			liveid = ga.TryGetStateMachine (out gaStateMachine) ? gaStateMachine.GetStateId (toState) : -1;
		}

		public override void Happen(GameAgent ga){
			GameAgentStateMachine gaStateMachine;
			if (ga.TryGetStateMachine (out gaStateMachine)) {
				if (soft) {
					gaStateMachine.CancelToStateSoft (liveid);
				} else {
					gaStateMachine.CancelToState (liveid);
				}
			}
		}
		public override void EditDraw(EditDrawer ed){
			toState = ed.TextFieldPick ("Cancel to state", toState, "stat");
			soft = ed.Toggle ("Soft", soft);
		}
		public override void WriteSerial(Writer w){
			w.AddInt (1);
			w.AddInt (StateAction.version);
			w.AddString (toState);
			w.AddInt (soft ? 7 : 0);
		}
		public new static SAStateCancel ReadSerial(Reader r){
			SAStateCancel val = new SAStateCancel ();
			r.GetNextInt (); //type
			r.GetNextInt (); //version
			val.toState = r.GetNextString ();
			val.soft = r.GetNextInt () > 0;
			return val;
		}
	}
}

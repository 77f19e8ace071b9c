/*
 * State actions that act on a grab between two agents: hurting or launching the grabbed character
 * with a named attack property, forcing the grabbed agent into a state, ending or escaping the
 * grab, making attacks skip the grabbed agent, and setting a command grab state. Actions with a
 * name to look up resolve it to an id in PrepareAction and use that id in Happen. The others find
 * the grab partner at Happen time through ga.Context.grabindex, keyed by the agent's
 * addedToContextOrder. Each one serializes its type and StateAction.version first, then its
 * fields, and ReadSerial reads them back in the same order.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio {
	/// <summary>
	/// Hurts the agent this one holds, using an attack property looked up by name.
	/// </summary>
	public class SAHurtGrabbed : StateAction {
		public string atkprop = "";

		/// <summary>
		/// Property id from PrepareAction, or -1 when the agent has no attack component.
		/// </summary>
		private int liveprop;
		public override void PrepareAction(GameAgent ga){
			GameAgentAttack gaAttack;
			if (ga.TryGetAttack (out gaAttack)) {
				liveprop = gaAttack.GetPropId (atkprop);
			} else {
				liveprop = -1;
			}
		}

		public override void Happen(GameAgent ga){
			GameAgentAttack gaAttack;
			GameAgentGrabs gaGrabs;
			if (ga.TryGetAttack (out gaAttack) && ga.TryGetGrabs (out gaGrabs)) {
				// Needs both attack and grabs components. An unknown property gives null, and the
				// action then does nothing.
				AtkProp prop = gaAttack.GetProp (liveprop);
				if (prop == null) {
					return;
				}
				gaGrabs.HurtGrabbedCharacter (prop);
			}
		}
		public override void EditDraw(EditDrawer ed){
			atkprop = ed.TextFieldPick ("Atk Prop", atkprop, "atk", GUILayout.MaxWidth (150f));
		}
		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.HURT_GRABBED);
			w.AddInt (StateAction.version);
			w.AddString (atkprop);
		}
		public new static SAHurtGrabbed ReadSerial(Reader r){
			SAHurtGrabbed val = new SAHurtGrabbed ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			val.atkprop = r.GetNextString ();
			return val;
		}
	}


	public class SALaunchGrabbed : StateAction {
		public string atkprop = "";

		private int liveprop;
		public override void PrepareAction(GameAgent ga){
			GameAgentAttack gaAttack;
			if (ga.TryGetAttack (out gaAttack)) {
				liveprop = gaAttack.GetPropId (atkprop);
			} else {
				liveprop = -1;
			}
		}

		public override void Happen(GameAgent ga){
			GameAgentAttack gaAttack;
			GameAgentGrabs gaGrabs;
			if (ga.TryGetAttack (out gaAttack) && ga.TryGetGrabs (out gaGrabs)) {
				AtkProp prop = gaAttack.GetProp (liveprop);
				if (prop == null) {
					return;
				}
				// Passes false and two zeros where SALaunchGrabbedCustom passes true and its two
				// evaluated values.
				gaGrabs.LaunchGrabbedCharacter (prop, false, 0f, 0f);
			}
		}
		public override void EditDraw(EditDrawer ed){
			atkprop = ed.TextFieldPick ("Atk Prop", atkprop, "atk", GUILayout.MaxWidth (150f));
		}
		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.LAUNCH_GRABBED);
			w.AddInt (StateAction.version);
			w.AddString (atkprop);
		}
		public new static SALaunchGrabbed ReadSerial(Reader r){
			SALaunchGrabbed val = new SALaunchGrabbed ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			val.atkprop = r.GetNextString ();
			return val;
		}
	}

	public class SALaunchGrabbedCustom : StateAction {
		public string atkprop = "";
		/// <summary>
		/// Evaluated on each Happen and passed as the two float arguments of
		/// LaunchGrabbedCharacter; the editor labels them custom offset X and Y.
		/// </summary>
		public FloatSourceContainer fsc_x;
		public FloatSourceContainer fsc_y;


		private int liveprop;

		/// <summary>
		/// Creates default containers for any that are null, so PrepareFS, EditDraw and WriteSerial
		/// never dereference null.
		/// </summary>
		void EnsureFSC() {
			if (fsc_x == null) {
				fsc_x = new FloatSourceContainer (new FloatSource());
			}
			if (fsc_y == null) {
				fsc_y = new FloatSourceContainer (new FloatSource());
			}
		}
		public override void PrepareAction(GameAgent ga){
			EnsureFSC ();
			fsc_x.PrepareFS (ga);
			fsc_y.PrepareFS (ga);
			GameAgentAttack gaAttack;
			if (ga.TryGetAttack (out gaAttack)) {
				liveprop = gaAttack.GetPropId (atkprop);
			} else {
				liveprop = -1;
			}
		}

		public override void Happen(GameAgent ga){
			GameAgentAttack gaAttack;
			GameAgentGrabs gaGrabs;
			if (ga.TryGetAttack (out gaAttack) && ga.TryGetGrabs (out gaGrabs)) {
				AtkProp prop = gaAttack.GetProp (liveprop);
				if (prop == null) {
					return;
				}
				gaGrabs.LaunchGrabbedCharacter (prop, true, fsc_x.GetValue (ga), fsc_y.GetValue (ga));
			}
		}
		public override void EditDraw(EditDrawer ed){
			EnsureFSC ();
			ed.Vertical (0f, r => {
				atkprop = ed.TextFieldPick ("Atk Prop", atkprop, "atk", GUILayout.MaxWidth (150f));
				ed.Horizontal (0f, rr => {
					GUILayout.Label ("Custom Offset X");
					fsc_x.EditDraw (ed);
					GUILayout.Label ("Y");
					fsc_y.EditDraw (ed);
				});
			});
		}
		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.LAUNCH_GRABBED_CUSTOM);
			w.AddInt (StateAction.version);
			// Runs after the type and version ints but before any field is written. Field order is
			// atkprop, then x, then y, matching ReadSerial.
			EnsureFSC ();
			w.AddString (atkprop);
			fsc_x.WriteSerial (w);
			fsc_y.WriteSerial (w);
		}
		public new static SALaunchGrabbedCustom ReadSerial(Reader r){
			SALaunchGrabbedCustom val = new SALaunchGrabbedCustom ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			val.atkprop = r.GetNextString ();
			val.fsc_x = FloatSourceContainer.ReadSerial (r);
			val.fsc_y = FloatSourceContainer.ReadSerial (r);
			return val;
		}
	}


	/// <summary>
	/// Forces the grabbed agent's state machine into the named state. The name is resolved on every
	/// Happen against the other agent's machine, since a cached id from this agent's machine would
	/// not apply there.
	/// </summary>
	public class SAStateCancelGrabbed : StateAction {
		public string toState;
		public override void Happen(GameAgent ga){
			int indexGrabbed;
			GameAgent otherGa;
			GameAgentStateMachine otherGaStatemachine;
			// Three lookups in a chain: the grabbed agent's order number, then that agent, then
			// its state machine. If any one fails, nothing is cancelled.
			if (ga.Context.grabindex.TryGetGrabbed (ga.addedToContextOrder, out indexGrabbed) &&
				ga.Context.GetAgentFromOrderAdded (indexGrabbed, out otherGa) &&
				otherGa.TryGetStateMachine (out otherGaStatemachine)) {
				otherGaStatemachine.CancelToState (otherGaStatemachine.GetStateId (toState));
			}
		}
		public override void EditDraw(EditDrawer ed){
			toState = ed.TextField ("Cancel grabbed to state", toState);
		}
		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.STATE_CANCEL_GRABBED);
			w.AddInt (StateAction.version);
			w.AddString (toState);
		}
		public new static SAStateCancelGrabbed ReadSerial(Reader r){
			SAStateCancelGrabbed val = new SAStateCancelGrabbed ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			val.toState = r.GetNextString ();
			return val;
		}
	}

	/// <summary>
	/// Calls UnGrab with this agent's own order number whether it is the grabber or the grabbed
	/// one, and needs no component to do so.
	/// </summary>
	public class SAEndGrab : StateAction {
		public override void Happen(GameAgent ga){
			ga.Context.grabindex.UnGrab (ga.addedToContextOrder);
		}
		public override void EditDraw(EditDrawer ed){
			GUILayout.Label ("Stops grabbing or escapes grab");
		}
		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.END_GRAB);
			w.AddInt (StateAction.version);
		}
		public new static SAEndGrab ReadSerial(Reader r){
			SAEndGrab val = new SAEndGrab ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			return val;
		}
	}

	/// <summary>
	/// Does nothing when the agent has no grabs component; otherwise the grabs component carries
	/// out both the notify and the escape.
	/// </summary>
	public class SAGrabNotifyEscape : StateAction {
		public override void Happen(GameAgent ga){
			GameAgentGrabs gaGrabs;
			if (ga.TryGetGrabs (out gaGrabs)) {
				gaGrabs.NotifyGrabberAndEscape ();
			}
		}
		public override void EditDraw(EditDrawer ed){
			GUILayout.Label ("Escapes grab and notifies grabber");
		}
		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.GRAB_NOTIFY_ESCAPE);
			w.AddInt (StateAction.version);
		}
		public new static SAGrabNotifyEscape ReadSerial(Reader r){
			SAGrabNotifyEscape val = new SAGrabNotifyEscape ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			return val;
		}
	}

	/// <summary>
	/// Passes the grabbed agent's order number to the attack component, calling ReadyIgnore and
	/// then EffectIgnore in that order. Nothing happens if there is no grab or no attack component.
	/// </summary>
	public class SAIgnoreGrabbed : StateAction {
		public override void Happen(GameAgent ga){
			int theidgrabbed;
			GameAgentAttack gaAttack;
			if (ga.Context.grabindex.TryGetGrabbed (ga.addedToContextOrder, out theidgrabbed) && ga.TryGetAttack (out gaAttack)) {
				gaAttack.ReadyIgnore (theidgrabbed);
				gaAttack.EffectIgnore ();
			}
		}
		public override void EditDraw(EditDrawer ed){
			GUILayout.Label ("Ignores grabbed character to let attack others");
		}
		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.IGNORE_GRABBED);
			w.AddInt (StateAction.version);
		}
		public new static SAIgnoreGrabbed ReadSerial(Reader r){
			SAIgnoreGrabbed val = new SAIgnoreGrabbed ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			return val;
		}
	}


	public class SASetCommandGrab : StateAction {
		public string state;

		/// <summary>
		/// State id from this agent's own state machine, or -1 when it has none; Happen passes it
		/// unchanged to the combat component.
		/// </summary>
		private int liveid;
		public override void PrepareAction(GameAgent ga){
			GameAgentStateMachine gaStateMachine;
			if (ga.TryGetStateMachine (out gaStateMachine)) {
				liveid = gaStateMachine.GetStateId (state);
			} else {
				liveid = -1;
			}
		}

		public override void Happen(GameAgent ga){
			GameAgentCombat gaCombat;
			if (ga.TryGetCombat (out gaCombat)) {
				gaCombat.SetCommandGrabState (liveid);
			}
		}
		public override void EditDraw(EditDrawer ed){
			state = ed.TextFieldPick ("Command Grab State", state, "stat");
		}
		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.SET_COMMAND_GRAB);
			w.AddInt (StateAction.version);
			w.AddString (state);
		}
		public new static SASetCommandGrab ReadSerial(Reader r){
			SASetCommandGrab val = new SASetCommandGrab ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			val.state = r.GetNextString ();
			return val;
		}
	}
}

/*
 * Two state actions on the agent's hurtset: one asks it to refresh its hurtboxes and the other
 * applies a stored HurtSetSetup. Both do nothing when the agent has no hurtset component.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio {
	public class SAUpdateHurtboxes : StateAction {
		public override void Happen(GameAgent ga){
			GameAgentHurtset gaHurtset;
			if (ga.TryGetHurtset (out gaHurtset)) {
				gaHurtset.UpdateHurtboxes ();
			}
		}

		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.UPDATE_HURTBOXES);
			w.AddInt (StateAction.version);
		}
		public new static SAUpdateHurtboxes ReadSerial(Reader r){
			SAUpdateHurtboxes val = new SAUpdateHurtboxes ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			return val;
		}
		public override void EditDraw(EditDrawer ed){
			GUILayout.Label ("Updates Hurtset");
		}
	}
	public class SASetupHurtboxes : StateAction {
		/// <summary>
		/// Stays null until EditDraw, WriteSerial or ReadSerial fills it, so Happen can pass null
		/// to ApplySetup.
		/// </summary>
		public HurtSetSetup hss = null;
		public override void Happen(GameAgent ga){
			GameAgentHurtset gaHurtset;
			if (ga.TryGetHurtset (out gaHurtset)) {
				gaHurtset.ApplySetup (hss);
			}
		}

		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.SETUP_HURTBOXES);
			w.AddInt (StateAction.version);
			// Replaced with a default before writing, so the stream always holds a setup for
			// HurtSetSetup.ReadSerial to read.
			if (hss == null) {
				hss = new HurtSetSetup ();
			}
			hss.WriteSerial (w);
		}
		public new static SASetupHurtboxes ReadSerial(Reader r){
			SASetupHurtboxes val = new SASetupHurtboxes ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			val.hss = HurtSetSetup.ReadSerial (r);
			return val;
		}
		public override void EditDraw(EditDrawer ed){
			if (hss == null) {
				hss = new HurtSetSetup ();
			}
			// An empty array is given so that the setup's editor receives non-null hurtbones.
			if (hss.hurtbones == null) {
				hss.hurtbones = new HurtSetSetup.HurtBone[0];
			}
			hss.EditDraw (ed);
		}
	}
}

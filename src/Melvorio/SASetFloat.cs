using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio {
	/// <summary>
	/// Writes the value of one float source into another through the target's SetValue: an agent
	/// field (FSAgent's pleaseRespawn, teams), a data float, a movement or combat setting.
	/// </summary>
	public class SASetFloat : StateAction {
		public FloatSourceContainer target;
		public FloatSourceContainer value;

		void EnsureFSC() {
			if (target == null) {
				target = new FloatSourceContainer (new FloatSource ());
			}
			if (value == null) {
				value = new FloatSourceContainer (new FloatSource ());
			}
		}
		public override void PrepareAction(GameAgent ga){
			EnsureFSC ();
			target.PrepareFS (ga);
			value.PrepareFS (ga);
		}

		public override void Happen(GameAgent ga){
			target.SetValue (value.GetValue (ga), ga);
		}
		public override void EditDraw(EditDrawer ed){
			EnsureFSC ();
			ed.Horizontal (0f, r => {
				GUILayout.Label ("Set");
				target.EditDraw (ed);
				GUILayout.Label ("to");
				value.EditDraw (ed);
			});
		}
		public override void WriteSerial(Writer w){
			w.AddInt (2);
			w.AddInt (StateAction.version);
			EnsureFSC ();
			target.WriteSerial (w);
			value.WriteSerial (w);
		}
		public new static SASetFloat ReadSerial(Reader r){
			SASetFloat val = new SASetFloat ();
			r.GetNextInt (); //type
			r.GetNextInt (); //version
			val.target = FloatSourceContainer.ReadSerial (r);
			val.value = FloatSourceContainer.ReadSerial (r);
			return val;
		}
	}
}

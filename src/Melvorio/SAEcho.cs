/*
 * State actions that spawn a visual effect at an agent's bone and that set the effect or sound
 * that hitboxes use. Each action turns its string names into integer ids in PrepareAction and
 * keeps them in private fields that Happen reads, so PrepareAction has to run first. WriteSerial
 * writes the action type, then StateAction.version, then the fields. ReadSerial reads in the same
 * order and discards the first two ints, so any change to one method must be mirrored in the
 * other. EditDraw changes the public fields in place.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio {
	/// <summary>
	/// Spawns one effect per Happen, placed at a bone (or the agent's transform) plus local and
	/// global offsets, with a direction and scale taken from float sources.
	/// </summary>
	public class SASpawnFX : StateAction {
		public string id = "";
		public string bone = "";
		/// <summary>
		/// Direction components, evaluated on every Happen; all three are ignored when bonedir is
		/// set, because the bone's forward vector replaces them.
		/// </summary>
		public FloatSourceContainer dirX;
		public FloatSourceContainer dirY;
		public FloatSourceContainer dirZ;
		public FloatSourceContainer scale;
		/// <summary>
		/// When true, dynamicX/Y/Z are evaluated on each Happen and added to globalOffset; when
		/// false they are still kept and serialized but not read.
		/// </summary>
		public bool dynamic;
		public FloatSourceContainer dynamicX;
		public FloatSourceContainer dynamicY;
		public FloatSourceContainer dynamicZ;
		/// <summary>
		/// True passes the bone transform to SpawnTrackFX with both offsets kept apart; false bakes
		/// a single world position at spawn time.
		/// </summary>
		public bool track;
		public bool bonedir;
		/// <summary>
		/// localOffset is in the bone's space and goes through TransformVector, so the bone's
		/// rotation and scale apply to it; globalOffset is in world space and only its x is flipped
		/// by ForwardDir.
		/// </summary>
		public Vector3 localOffset = Vector3.zero;
		public Vector3 globalOffset = Vector3.zero;

		/// <summary>
		/// Ids resolved by PrepareAction; liveid is -1 when the agent has no FX component, and
		/// livebone is -1 when it has no bones component.
		/// </summary>
		private int liveid;
		private int livebone;

		/// <summary>
		/// Replaces any null container with a default one, with scale defaulting to 1. WriteSerial
		/// and EditDraw call it so that neither ever sees a null container.
		/// </summary>
		void DefFSC(){
			if (dirX == null) {
				dirX = new FloatSourceContainer (new FloatSource ());
			}
			if (dirY == null) {
				dirY = new FloatSourceContainer (new FloatSource ());
			}
			if (dirZ == null) {
				dirZ = new FloatSourceContainer (new FloatSource ());
			}
			if (dynamicX == null) {
				dynamicX = new FloatSourceContainer (new FloatSource ());
			}
			if (dynamicY == null) {
				dynamicY = new FloatSourceContainer (new FloatSource ());
			}
			if (dynamicZ == null) {
				dynamicZ = new FloatSourceContainer (new FloatSource ());
			}
			if (scale == null) {
				scale = new FloatSourceContainer (new FloatSource (1f));
			}
		}

		public override void PrepareAction(GameAgent ga){
			GameAgentFX gafx;
			if (ga.TryGetFX (out gafx)) {
				liveid = gafx.fx.GetFxId (id);
			} else {
				liveid = -1;
			}
			GameAgentBones gabones;
			if (ga.TryGetBones (out gabones)) {
				livebone = gabones.GetBoneId (bone);
			} else {
				livebone = -1;
			}
			// Each container is prepared against this agent before Happen evaluates it with
			// GetValue.
			dirX.PrepareFS (ga);
			dirY.PrepareFS (ga);
			dirZ.PrepareFS (ga);
			scale.PrepareFS (ga);
			dynamicX.PrepareFS (ga);
			dynamicY.PrepareFS (ga);
			dynamicZ.PrepareFS (ga);
		}

		public override void Happen(GameAgent ga){
			Vector3 dir = Vector3.zero;
			dir.x = dirX.GetValue (ga);
			dir.y = dirY.GetValue (ga);
			dir.z = dirZ.GetValue (ga);
			Vector3 dynOffset = Vector3.zero;
			if (dynamic) {
				dynOffset.x = dynamicX.GetValue (ga);
				dynOffset.y = dynamicY.GetValue (ga);
				dynOffset.z = dynamicZ.GetValue (ga);
			}
			// Falls back to the agent's own transform only when it has no bones component. With
			// bones present, an unknown bone falls back to lookBone, and if both are null nothing
			// is spawned.
			Transform trans = ga.transform;
			GameAgentBones gabones;
			if (ga.TryGetBones (out gabones)) {
				trans = gabones.GetBone (livebone);
				if (trans == null && gabones.lookBone != null) {
					trans = gabones.lookBone;
				}
			}
			if (trans == null) {
				return;
			}
			if (bonedir) {
				dir = trans.forward;
			}
			Vector3 offset = globalOffset + dynOffset;
			// Mirrors the x offset by facing. For example, globalOffset (2,1,0) with ForwardDir -1
			// becomes (-2,1,0); localOffset is not mirrored here.
			offset.x = offset.x * ga.ForwardDir;
			GameAgentFX gafx;
			if (ga.TryGetFX (out gafx)) {
				if (track) {
					gafx.fx.SpawnTrackFX (liveid, trans, localOffset, offset, dir, scale.GetValue(ga));
				} else {
					// World position is the bone position, plus localOffset rotated and scaled by
					// the bone, plus the mirrored global offset.
					gafx.fx.SpawnFX (liveid, trans.position + trans.TransformVector (localOffset) + offset, dir, scale.GetValue(ga));
				}
			}
		}

		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.SPAWN_FX);
			w.AddInt (StateAction.version);
			// Flags are written as 7 or 0; ReadSerial counts any positive int as true.
			w.AddInt (dynamic? 7 : 0);
			w.AddInt (track? 7 : 0);
			w.AddInt (bonedir? 7 : 0);
			w.AddString (id);
			w.AddString (bone);
			w.AddVector3 (localOffset);
			w.AddVector3 (globalOffset);
			// Fills null containers before they are written, so every stream holds all seven, in
			// the order dir X/Y/Z, dynamic X/Y/Z, scale, which ReadSerial expects.
			DefFSC ();
			dirX.WriteSerial (w);
			dirY.WriteSerial (w);
			dirZ.WriteSerial (w);
			dynamicX.WriteSerial (w);
			dynamicY.WriteSerial (w);
			dynamicZ.WriteSerial (w);
			scale.WriteSerial (w);
		}

		/// <summary>
		/// Hides the base ReadSerial; the caller is expected to have matched the type, and the type
		/// and version ints are read only to skip past them.
		/// </summary>
		public new static SASpawnFX ReadSerial(Reader r){
			SASpawnFX val = new SASpawnFX ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			val.dynamic = r.GetNextInt () > 0;
			val.track = r.GetNextInt () > 0;
			val.bonedir = r.GetNextInt () > 0;
			val.id = r.GetNextString ();
			val.bone = r.GetNextString ();
			val.localOffset = r.GetNextVector3 ();
			val.globalOffset = r.GetNextVector3 ();
			val.dirX = FloatSourceContainer.ReadSerial (r);
			val.dirY = FloatSourceContainer.ReadSerial (r);
			val.dirZ = FloatSourceContainer.ReadSerial (r);
			val.dynamicX = FloatSourceContainer.ReadSerial (r);
			val.dynamicY = FloatSourceContainer.ReadSerial (r);
			val.dynamicZ = FloatSourceContainer.ReadSerial (r);
			val.scale = FloatSourceContainer.ReadSerial (r);
			return val;
		}

		public override void EditDraw(EditDrawer ed){
			DefFSC ();
			ed.Vertical (0f, r => {
				ed.Horizontal (0f, rr => {
					id = ed.TextFieldPick ("Spawn FX Id", id, "spfx", GUILayout.MaxWidth (150f));
					bone = ed.TextFieldPick ("on bone", bone, "bone", GUILayout.MaxWidth (150f));
					track = ed.Toggle ("Track", track);
				});
				ed.Horizontal (0f, rr => {
					localOffset = ed.Vector3Field ("Local offset", localOffset, false);
					globalOffset = ed.Vector3Field ("Global offset", globalOffset, false);
				});
				dynamic = ed.Toggle ("Dynamic Global Offset", dynamic);
				// The dynamic fields are hidden while dynamic is off, but their values stay and
				// are still saved.
				if (dynamic) {
					ed.Horizontal (0f, rr => {
						GUILayout.Label ("Dynamic X");
						dynamicX.EditDraw (ed);
						GUILayout.Label ("Y");
						dynamicY.EditDraw (ed);
						GUILayout.Label ("Z");
						dynamicZ.EditDraw (ed);
					});
				}
				ed.Horizontal (0f, rr => {
					GUILayout.Label ("Dir X");
					dirX.EditDraw (ed);
					GUILayout.Label ("Y");
					dirY.EditDraw (ed);
					GUILayout.Label ("Z");
					dirZ.EditDraw (ed);
					GUILayout.Label ("Scale");
					scale.EditDraw (ed);
					bonedir = ed.Toggle ("Bone Dir", bonedir);
				});
			});
		}
	}

	/// <summary>
	/// Sets which effect an attack hitbox uses, by passing the resolved effect id and the hitbox
	/// index to the attack component.
	/// </summary>
	public class SASetHitboxFX : StateAction {
		/// <summary>
		/// Hitbox = -1 applies to all
		/// </summary>
		public int hitbox;
		public string fxid = "";

		/// <summary>
		/// Effect id from PrepareAction, or -1 when the agent has no FX component; Happen passes it
		/// on unchanged.
		/// </summary>
		private int livefx;
		public override void PrepareAction(GameAgent ga){
			GameAgentFX gafx;
			if (ga.TryGetFX (out gafx)) {
				livefx = gafx.fx.GetFxId (fxid);
			} else {
				livefx = -1;
			}
		}
		public override void Happen(GameAgent ga){
			GameAgentAttack gaAttack;
			if (ga.TryGetAttack (out gaAttack)) {
				gaAttack.SetFX (livefx, hitbox);
			}
		}

		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.SET_HITBOX_FX);
			w.AddInt (StateAction.version);
			w.AddInt (hitbox);
			w.AddString (fxid);
		}
		public new static SASetHitboxFX ReadSerial(Reader r){
			SASetHitboxFX val = new SASetHitboxFX ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			val.hitbox = r.GetNextInt ();
			val.fxid = r.GetNextString ();
			return val;
		}

		public override void EditDraw(EditDrawer ed){
			ed.Horizontal(0f, r => {
				// Any negative value, not only -1, switches the label to "All Hitboxes".
				hitbox = ed.IntField(hitbox<0? "All Hitboxes" : "Hitbox", hitbox, GUILayout.MaxWidth(100f));
				fxid = ed.TextFieldPick ("FX", fxid, "spfx", GUILayout.MaxWidth (150f));
			});
		}
	}


	/// <summary>
	/// Same as SASetHitboxFX, but for sounds. The id is resolved through the agent's SFX component
	/// and handed to the attack component's SetSFX.
	/// </summary>
	public class SASetHitboxSFX : StateAction {
		/// <summary>
		/// Hitbox = -1 applies to all
		/// </summary>
		public int hitbox;
		public string sfxid = "";

		/// <summary>
		/// Sound id from PrepareAction, or -1 when the agent has no SFX component.
		/// </summary>
		private int livesfx;
		public override void PrepareAction(GameAgent ga){
			GameAgentSFX gasfx;
			if (ga.TryGetSFX (out gasfx)) {
				livesfx = gasfx.GetSFXId (sfxid);
			} else {
				livesfx = -1;
			}
		}
		public override void Happen(GameAgent ga){
			GameAgentAttack gaAttack;
			if (ga.TryGetAttack (out gaAttack)) {
				gaAttack.SetSFX (livesfx, hitbox);
			}
		}

		public override void WriteSerial(Writer w){
			w.AddInt ((int)StateActionType.SET_HITBOX_SFX);
			w.AddInt (StateAction.version);
			w.AddInt (hitbox);
			w.AddString (sfxid);
		}
		public new static SASetHitboxSFX ReadSerial(Reader r){
			SASetHitboxSFX val = new SASetHitboxSFX ();
			r.GetNextInt (); //StateActionType
			r.GetNextInt (); //version
			val.hitbox = r.GetNextInt ();
			val.sfxid = r.GetNextString ();
			return val;
		}

		public override void EditDraw(EditDrawer ed){
			ed.Horizontal(0f, r => {
				hitbox = ed.IntField(hitbox<0? "All Hitboxes" : "Hitbox", hitbox, GUILayout.MaxWidth(100f));
				sfxid = ed.TextFieldPick ("SFX", sfxid, "sfx", GUILayout.MaxWidth (150f));
			});
		}
	}
}

/*
 * Builds one attack hitbox from designer-set values: an attack property, up to two bones with
 * local and world offsets, a radius, and FX and SFX ids. PrepareAction turns the names into ids
 * once per agent and stores them in the live fields. Happen then uses those ids to fill the
 * hitbox's property and collision box. WriteSerial and ReadSerial must keep the same field order,
 * and version 0 data simply ends before the second-track block. EditDraw lays out the editor
 * fields.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio
{
	public class SAConfigHitbox : StateAction
	{
		public int hitbox;
		public string prop = string.Empty;
		public string bone = string.Empty;
		public float radius = 1.0f;
		public Vector3 localoffset = Vector3.zero;
		public Vector3 worldoffset = Vector3.zero;
		public string fxid = string.Empty;
		public string sfxid = string.Empty;
		public bool forceZ0;

		public bool secondTrack;
		public string bone2nd = string.Empty;
		public Vector3 localoffset2nd = Vector3.zero;
		public Vector3 worldoffset2nd = Vector3.zero;

		/// <summary>
		/// Ids resolved by PrepareAction, with -1 when the agent lacks the needed component; Happen
		/// reads only these and never the names, so PrepareAction must run first.
		/// </summary>
		int liveprop;
		int livebone;
		int livefx;
		int livesfx;
		int livebone2nd;
		public override void PrepareAction(GameAgent ga)
		{
			GameAgentAttack atk;
			if (ga.TryGetAttack(out atk))
			{
				liveprop = atk.GetPropId(prop);
			}
			else
			{
				liveprop = -1;
			}
			GameAgentBones bones;
			if (ga.TryGetBones(out bones))
			{
				livebone = bones.GetBoneId(bone);
				// livebone2nd is only refreshed when secondTrack is on; otherwise it keeps its old
				// value, which Happen then never reads.
				if (secondTrack)
				{
					livebone2nd = bones.GetBoneId(bone2nd);
				}
			}
			else
			{
				livebone = -1;
				livebone2nd = -1;
			}
			GameAgentFX fx;
			if (ga.TryGetFX(out fx))
			{
				livefx = fx.fx.GetFxId(fxid);
			}
			else
			{
				livefx = -1;
			}
			GameAgentSFX sfx;
			if (ga.TryGetSFX(out sfx))
			{
				livesfx = sfx.GetSFXId(sfxid);
			}
			else
			{
				livesfx = -1;
			}
		}
		public override void Happen(GameAgent ga)
		{
			GameAgentAttack atk;
			if (ga.TryGetAttack(out atk))
			{
				// Indices outside 0 to HitBoxCount - 1 do nothing, so this action cannot grow the
				// hitbox list; set the count first.
				if (hitbox < 0 || hitbox >= atk.HitBoxCount)
				{
					return;
				}
				// A prop id of -1, or one with no property, gives null here and stops the whole
				// action before the box is touched.
				AtkProp ap = atk.GetProp(liveprop);
				if (ap == null)
				{
					return;
				}
				// Without a bones component the box follows the agent's own transform with bone
				// index -1; an unknown bone id falls back to the look bone and its index.
				Transform bone = ga.transform;
				int bi = -1;
				GameAgentBones bones;
				if (ga.TryGetBones(out bones))
				{
					bone = bones.GetBone(livebone);
					if (bone == null)
					{
						bone = bones.lookBone;
						bi = bones.LookBoneIndex;
					}
					else
					{
						bi = livebone;
					}
				}
				HitBox hb = atk.GetHitBox(hitbox);
				// The hitbox gets its own copy of the property's values, so later edits to the
				// hitbox do not reach the shared AtkProp.
				hb.prop.CopyFrom(ap);
				Vector3 world = worldoffset;
				// Only x is scaled by ForwardDir, so with a ForwardDir of -1 a world offset of (2,
				// 1, 0) becomes (-2, 1, 0) while y and z stay as they are.
				world.x *= ga.ForwardDir;
				ColBox box = new ColBox(bone, bi, localoffset, world, radius, forceZ0);
				// The second track repeats the same bone fallback and x scaling with its own bone
				// and offsets, then attaches to the box built above.
				if (secondTrack)
				{
					bone = ga.transform;
					bi = -1;
					if (ga.TryGetBones(out bones))
					{
						bone = bones.GetBone(livebone2nd);
						if (bone == null)
						{
							bone = bones.lookBone;
							bi = bones.LookBoneIndex;
						}
						else
						{
							bi = livebone2nd;
						}
					}
					world = worldoffset2nd;
					world.x *= ga.ForwardDir;
					box.AddSecondTrack(bone, bi, localoffset2nd, world);
				}
				// The box is assigned only after any second track is added, so the hitbox never
				// holds a half-built box.
				hb.cb = box;
				GameAgentFX fx;
				if (ga.TryGetFX(out fx))
				{
					// SetFX and SetSFX run only if the agent has the matching component, and they
					// pass the prepared id as it is.
					atk.SetFX(livefx, hitbox);
				}
				GameAgentSFX sfx;
				if (ga.TryGetSFX(out sfx))
				{
					atk.SetSFX(livesfx, hitbox);
				}
			}
		}
		public override void WriteSerial(Melvorio.BulkSerialize.Writer w)
		{
			w.AddInt((int)StateActionSerial.SA_CONFIGHITBOX);
			// Version 1 is the layout with the second-track block; ReadSerial still accepts
			// version 0 data that stops after sfxid.
			w.AddInt(1);
			w.AddInt(hitbox);
			// Bools are stored as 7 or 0 and read back as any value above zero.
			w.AddInt(forceZ0 ? 7 : 0);
			w.AddFloat(radius);
			w.AddVector3(localoffset);
			w.AddVector3(worldoffset);
			w.AddString(prop);
			w.AddString(bone);
			w.AddString(fxid);
			w.AddString(sfxid);
			w.AddInt(secondTrack ? 7 : 0);
			if(secondTrack)
			{
				w.AddString(bone2nd);
				w.AddVector3(localoffset2nd);
				w.AddVector3(worldoffset2nd);
			}
		}
		public static SAConfigHitbox ReadSerial(Melvorio.BulkSerialize.Reader r)
		{
			// This skips the type tag, which the caller has already used to choose this reader.
			r.GetNextInt();
			int version = r.GetNextInt();
			SAConfigHitbox h = new SAConfigHitbox()
			{
				hitbox = r.GetNextInt(),
				forceZ0 = r.GetNextInt() > 0,
				radius = r.GetNextFloat(),
				localoffset = r.GetNextVector3(),
				worldoffset = r.GetNextVector3(),
				prop = r.GetNextString(),
				bone = r.GetNextString(),
				fxid = r.GetNextString(),
				sfxid = r.GetNextString()
			};
			// Older data has no second-track fields, so secondTrack keeps its default of false.
			if(version == 0)
			{
				return h;
			}
			h.secondTrack = r.GetNextInt() > 0;
			if(h.secondTrack)
			{
				h.bone2nd = r.GetNextString();
				h.localoffset2nd = r.GetNextVector3();
				h.worldoffset2nd = r.GetNextVector3();
			}
			return h;
		}
		public override void EditDraw(EditDrawer ed)
		{
			ed.Vertical(0.0f, (r) =>
			{
				ed.Horizontal(0.0f, (rr) =>
				{
					ed.Vertical(100.0f, (rrr) =>
					{
						ed.FontSize(18, () =>
						{
							// This is only an editor label warning for values outside 0 to 32;
							// Happen checks against the agent's real HitBoxCount.
							if (hitbox > 32 || hitbox < 0)
							{
								GUILayout.Label("Hitb...ಠ_ಠ");
							}
							else
							{
								GUILayout.Label("Hitbox " + hitbox.ToString());
							}
						});
						hitbox = ed.IntField(hitbox, GUILayout.MaxWidth(100));
					});
					ed.Vertical(200.0f, (rrr) =>
					{
						bone = ed.TextFieldPick("Bone", bone, "bone", GUILayout.MaxWidth(150));
						radius = ed.FloatField("Radius", radius, GUILayout.MaxWidth(100));
						prop = ed.TextFieldPick("Atk Prop", prop, "atk", GUILayout.MaxWidth(150));
					});
				});
				ed.Horizontal(0.0f, (rr) =>
				{
					ed.Vertical(200.0f, (rR) =>
					{
						ed.Horizontal(0.0f, (rRrr) =>
						{
							ed.Vertical(100.0f, (rrr) =>
							{
								localoffset = ed.Vector3Field("Local offset", localoffset, true);
							});
							ed.Vertical(100.0f, (rrr) =>
							{
								worldoffset = ed.Vector3Field("World offset", worldoffset, true);
								forceZ0 = ed.Toggle("Force Z 0", forceZ0);
							});
						});
						secondTrack = ed.Toggle("Second Track", secondTrack);
						if(secondTrack)
						{
							bone2nd = ed.TextFieldPick("Bone 2nd", bone2nd, "bone", GUILayout.MaxWidth(150));
							ed.Horizontal(0.0f, (rRrrr) =>
							{
								ed.Vertical(100.0f, (rrr) =>
								{
									localoffset2nd = ed.Vector3Field("Local offset 2nd", localoffset2nd, true);
								});
								ed.Vertical(100.0f, (rrr) =>
								{
									worldoffset2nd = ed.Vector3Field("World offset 2nd", worldoffset2nd, true);
								});
							});
						}
					});
					ed.Vertical(150.0f, (rrr) =>
					{
						fxid = ed.TextFieldPick("FX", fxid, "spfx", GUILayout.MaxWidth(150));
						sfxid = ed.TextFieldPick("SFX", sfxid, "sfx", GUILayout.MaxWidth(150));
					});
				});
			});
		}
	}
}

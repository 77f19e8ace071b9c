/*
 * Changes hitboxes while an attack runs. Each HBM entry reads a float from its source and writes
 * it into one field of one hitbox, or of every hitbox when its index is negative. PrepareAction
 * and Happen run through the entries in array order. Entries are serialized after a count, and
 * EditDraw lets designers add or remove them.
 */
using System.Collections.Generic;
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio
{
	public class SAManipHitBox : StateAction
	{
		/// <summary>
		/// Each value picks the field that ManipulateHitbox writes; the ones ending in 2nd act on
		/// the box's second track.
		/// </summary>
		public enum Manip
		{
			radius,
			interactWithHurtsets,
			worldOffsetX,
			worldOffsetY,
			worldOffsetZ,
			localOffsetX,
			localOffsetY,
			localOffsetZ,
			worldOffsetX2nd,
			worldOffsetY2nd,
			worldOffsetZ2nd,
			localOffsetX2nd,
			localOffsetY2nd,
			localOffsetZ2nd
		}
		/// <summary>
		/// One manipulation: which field to set, which hitbox to target (a negative index means
		/// all), and where the value comes from.
		/// </summary>
		public class HBM
		{
			public Manip manip;
			public int hitbox;
			public FloatSourceContainer fsc;
			public void EditDraw(EditDrawer ed)
			{
				// An entry added in the editor starts with a movement-based float source.
				if(fsc == null)
				{
					fsc = new FloatSourceContainer(new FSMovement());
				}
				ed.Horizontal(0.0f, (r) =>
				{
					manip = (Manip)ed.EnumPopup("Manip", manip, GUILayout.MaxWidth(100));
					hitbox = ed.IntField(hitbox < 0 ? "All hitboxes" : "Hitbox", hitbox, GUILayout.MaxWidth(100));
					// Every manip draws the same float source editor; the switch only lists them
					// one by one.
					switch(manip)
					{
					case Manip.radius:
					case Manip.interactWithHurtsets:
					case Manip.worldOffsetX:
					case Manip.worldOffsetY:
					case Manip.worldOffsetZ:
					case Manip.localOffsetX:
					case Manip.localOffsetY:
					case Manip.localOffsetZ:
					case Manip.worldOffsetX2nd:
					case Manip.worldOffsetY2nd:
					case Manip.worldOffsetZ2nd:
					case Manip.localOffsetX2nd:
					case Manip.localOffsetY2nd:
					case Manip.localOffsetZ2nd:
						fsc.EditDraw(ed);
						break;
					}
				});
			}
			public void Prepare(GameAgent ga)
			{
				// This assumes fsc is set, which it is after ReadSerial or after EditDraw has run.
				fsc.PrepareFS(ga);
			}
			public void Happen(GameAgent ga)
			{
				GameAgentAttack atk;
				if(!ga.TryGetAttack(out atk))
				{
					return;
				}
				if (hitbox < 0)
				{
					// The value is read once and applied to every hitbox, so all hitboxes get the
					// same number in this call.
					int cnt = atk.HitBoxCount;
					float val = fsc.GetValue(ga);
					for (int i = 0; i < cnt; ++i)
					{
						HitBox hb = atk.GetHitBox(i);
						ManipulateHitbox(hb, val);
					}
				}
				else
				{
					HitBox hb = atk.GetHitBox(hitbox);
					// Unlike the all-hitboxes path, an out-of-range index is caught only through a
					// null result from GetHitBox.
					if (hb == null)
					{
						return;
					}
					ManipulateHitbox(hb, fsc.GetValue(ga));
				}
			}
			void ManipulateHitbox(HitBox hb, float value)
			{
				switch(manip)
				{
				default:
					break;
				// Each case reads cb, changes it and writes it back to hb.cb, so the change lands
				// on the hitbox even if ColBox is a value type.
				case Manip.radius:
					{
						ColBox cb = hb.cb;
						cb.Radius = value;
						hb.cb = cb;
					}
					break;
				case Manip.interactWithHurtsets:
					// Any value above zero turns hitting on; zero or a negative value turns it
					// off.
					hb.activeHit = value > 0.0f;
					break;
				case Manip.worldOffsetX:
					{
						ColBox cb = hb.cb;
						cb.SetWorldOffsetX(value);
						hb.cb = cb;
					}
					break;
				case Manip.worldOffsetY:
					{
						ColBox cb = hb.cb;
						cb.SetWorldOffsetY(value);
						hb.cb = cb;
					}
					break;
				case Manip.worldOffsetZ:
					{
						ColBox cb = hb.cb;
						cb.SetWorldOffsetZ(value);
						hb.cb = cb;
					}
					break;
				case Manip.localOffsetX:
					{
						ColBox cb = hb.cb;
						cb.SetLocalOffsetX(value);
						hb.cb = cb;
					}
					break;
				case Manip.localOffsetY:
					{
						ColBox cb = hb.cb;
						cb.SetLocalOffsetY(value);
						hb.cb = cb;
					}
					break;
				case Manip.localOffsetZ:
					{
						ColBox cb = hb.cb;
						cb.SetLocalOffsetZ(value);
						hb.cb = cb;
					}
					break;
				case Manip.worldOffsetX2nd:
					{
						ColBox cb = hb.cb;
						cb.SetWorldOffsetX2nd(value);
						hb.cb = cb;
					}
					break;
				case Manip.worldOffsetY2nd:
					{
						ColBox cb = hb.cb;
						cb.SetWorldOffsetY2nd(value);
						hb.cb = cb;
					}
					break;
				case Manip.worldOffsetZ2nd:
					{
						ColBox cb = hb.cb;
						cb.SetWorldOffsetZ2nd(value);
						hb.cb = cb;
					}
					break;
				case Manip.localOffsetX2nd:
					{
						ColBox cb = hb.cb;
						cb.SetLocalOffsetX2nd(value);
						hb.cb = cb;
					}
					break;
				case Manip.localOffsetY2nd:
					{
						ColBox cb = hb.cb;
						cb.SetLocalOffsetY2nd(value);
						hb.cb = cb;
					}
					break;
				case Manip.localOffsetZ2nd:
					{
						ColBox cb = hb.cb;
						cb.SetLocalOffsetZ2nd(value);
						hb.cb = cb;
					}
					break;
				}
			}
			public void WriteSerial(Writer w)
			{
				// Per-entry version tag; ReadSerial skips it without checking.
				w.AddInt(0);
				w.AddInt((int)manip);
				w.AddInt(hitbox);
				// A null source is written as an empty container so the stream stays in step for
				// the reader.
				if(fsc == null)
				{
					fsc = new FloatSourceContainer();
				}
				fsc.WriteSerial(w);
			}
			public static HBM ReadSerial(Reader r)
			{
				r.GetNextInt();
				return new HBM()
				{
					manip = (Manip)r.GetNextInt(),
					hitbox = r.GetNextInt(),
					fsc = FloatSourceContainer.ReadSerial(r)
				};
			}
		}
		/// <summary>
		/// PrepareAction and Happen expect this array and all of its entries to be non-null;
		/// WriteSerial and EditDraw are the places that fill in nulls.
		/// </summary>
		public HBM[] maniparr;
		public override void PrepareAction(GameAgent ga)
		{
			for (int i = 0, iMax = maniparr.Length; i < iMax; ++i)
			{
				maniparr[i].Prepare(ga);
			}
		}
		public override void Happen(GameAgent ga)
		{
			for(int i = 0, iMax = maniparr.Length; i < iMax; ++i)
			{
				maniparr[i].Happen(ga);
			}
		}
		public override void WriteSerial(Writer w)
		{
			w.AddInt((int)StateActionSerial.SA_MANIPHITBOXES);
			w.AddInt(0);
			if(maniparr == null)
			{
				maniparr = new HBM[0];
			}
			w.AddInt(maniparr.Length);
			for (int i = 0, iMax = maniparr.Length; i < iMax; ++i)
			{
				if(maniparr[i] == null)
				{
					maniparr[i] = new HBM();
				}
				maniparr[i].WriteSerial(w);
			}
		}
		public static SAManipHitBox ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			SAManipHitBox maniphitboxes = new SAManipHitBox();
			// The entry count comes before the entries, and each entry reads its own fields in the
			// same order WriteSerial wrote them.
			int num = r.GetNextInt();
			maniphitboxes.maniparr = new HBM[num];
			for (int i = 0; i < num; ++i)
			{
				maniphitboxes.maniparr[i] = HBM.ReadSerial(r);
			}
			return maniphitboxes;
		}
		public override void EditDraw(EditDrawer ed)
		{
			ed.Vertical(0.0f, (r) =>
			{
				if(maniparr == null)
				{
					maniparr = new HBM[0];
				}
				// The delete click is only recorded during the loop, and the array is rebuilt
				// afterwards so it is not changed while it is being drawn.
				int remove = -1;
				for (int i = 0, iMax = maniparr.Length; i < iMax; ++i)
				{
					ed.Horizontal(0.0f, (rr) =>
					{
						maniparr[i].EditDraw(ed);
						if (GUILayout.Button(ed.Del))
						{
							remove = i;
						}
					});
				}
				if(remove > -1)
				{
					List<HBM> all = new List<HBM>();
					for(int i = 0, iMax = maniparr.Length; i < iMax; ++i)
					{
						all.Add(maniparr[i]);
					}
					all.RemoveAt(remove);
					maniparr = all.ToArray();
				}
				// Adding also rebuilds the array, with one new default entry on the end.
				if(GUILayout.Button(ed.Add, GUILayout.Width(100)))
				{
					List<HBM> all = new List<HBM>();
					for (int i = 0, iMax = maniparr.Length; i < iMax; ++i)
					{
						all.Add(maniparr[i]);
					}
					all.Add(new HBM());
					maniparr = all.ToArray();
				}
			});
		}
	}
}

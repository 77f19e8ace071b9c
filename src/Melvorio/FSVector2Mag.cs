/*
 * Reports the length of a 2D vector whose components come from two nested float sources, and sets
 * that length by rescaling those components. It also draws an editor panel for the two sources and
 * serializes them in x-then-y order after a two-int header.
 */
using UnityEngine;
using Melvorio;

namespace Melvorio
{
	public class FSVector2Mag : FloatSource
	{
		public FloatSourceContainer x;

		public FloatSourceContainer y;

		/// <summary>
		/// Replaces a null component with a constant-zero source so that drawing and writing never
		/// hit a null container; PrepareFS, GetValue and SetValue do not call it.
		/// </summary>
		void EnsureFS ()
		{
			if (x == null) {
				x = new FloatSourceContainer (new FloatSource (0.0f));
			}
			if (y == null) {
				y = new FloatSourceContainer (new FloatSource (0.0f));
			}
		}

		public override void EditDraw (EditDrawer ed)
		{
			ed.Vertical (0.0f, r => {
				EnsureFS ();
				GUILayout.Label ("V2 Mag");
				ed.Horizontal (0.0f, rr => {
					GUILayout.Label ("X");
					x.EditDraw (ed);
				});
				ed.Horizontal (0.0f, rr => {
					GUILayout.Label ("Y");
					y.EditDraw (ed);
				});
			});
		}

		public override void PrepareFS (GameAgent ga)
		{
			x.PrepareFS (ga);
			y.PrepareFS (ga);
		}

		public override float GetValue (GameAgent ga)
		{
			Vector2 v = new Vector2 (x.GetValue (ga), y.GetValue (ga));
			return v.magnitude;
		}

		public override void SetValue (float value, GameAgent ga)
		{
			Vector2 v = new Vector2 (x.GetValue (ga), y.GetValue (ga));
			// A zero vector has no direction to scale, so the whole length goes into y.
			if (v == Vector2.zero) {
				y.SetValue (value, ga);
			} else {
				// Keeps the direction and changes only the length: for (3, 4) and value 10,
				// normalized is (0.6, 0.8), so x becomes 6 and y becomes 8.
				v = v.normalized * value;
				x.SetValue (v.x, ga);
				y.SetValue (v.y, ga);
			}
		}

		public override void WriteSerial (BulkSerialize.Writer w)
		{
			w.AddInt (24);
			w.AddInt (0);
			EnsureFS ();
			x.WriteSerial (w);
			y.WriteSerial (w);
		}

		public static FSVector2Mag ReadSerial (BulkSerialize.Reader r)
		{
			// Reads and discards the two header ints that WriteSerial writes before the
			// components.
			r.GetNextInt ();
		 	r.GetNextInt (); 	// version
			var v = new FSVector2Mag ();
			v.x = FloatSourceContainer.ReadSerial (r);
			v.y = FloatSourceContainer.ReadSerial (r);
			return v;
		}
	}
}

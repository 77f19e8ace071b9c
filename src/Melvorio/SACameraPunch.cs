/*
 * Triggers a directional camera punch when the action happens, with the three axis sizes and the
 * duration each read from a float source evaluated on the acting agent. Null containers are filled
 * with default float sources before preparing, drawing or writing, so Happen relies on
 * PrepareAction having run first. The record holds two leading ints, then x, y, z and t in that
 * order, and ReadSerial must read them in the same order.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{

	public class SACameraPunch : StateAction
	{

		public FloatSourceContainer x;
		public FloatSourceContainer y;
		public FloatSourceContainer z;
		public FloatSourceContainer t;

		/// <summary>
		/// Replaces only the containers that are null, so values already set or loaded are kept.
		/// </summary>
		void EnsureFSC()
		{
			if (x == null)
			{
				x = new FloatSourceContainer(new FloatSource());
			}
			if (y == null)
			{
				y = new FloatSourceContainer(new FloatSource());
			}
			if (z == null)
			{
				z = new FloatSourceContainer(new FloatSource());
			}
			if (t == null)
			{
				t = new FloatSourceContainer(new FloatSource());
			}
		}

		public override void PrepareAction(GameAgent ga)
		{
			EnsureFSC();
			x.PrepareFS(ga);
			y.PrepareFS(ga);
			z.PrepareFS(ga);
			t.PrepareFS(ga);
		}

		public override void Happen(GameAgent ga)
		{
			ga.Context.camerasystem.PunchDir(new Vector3(x.GetValue(ga), y.GetValue(ga), z.GetValue(ga)), t.GetValue(ga));
		}

		public override void EditDraw(EditDrawer ed)
		{
			EnsureFSC();
			ed.Vertical(0f, r =>
			{
				ed.Horizontal(0f, rr => {
					GUILayout.Label("Punch size X");
					x.EditDraw(ed);
					GUILayout.Label("Punch size Y");
					y.EditDraw(ed);
					GUILayout.Label("Punch size Z");
					z.EditDraw(ed);
				});
				ed.Horizontal(0f, rr => {
					GUILayout.Label("Punch for seconds");
					t.EditDraw(ed);
				});
			});
		}

		public override void WriteSerial(Writer w)
		{
			w.AddInt(68);
			w.AddInt(0);
			EnsureFSC();
			x.WriteSerial(w);
			y.WriteSerial(w);
			z.WriteSerial(w);
			t.WriteSerial(w);
		}

		public static SACameraPunch ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SACameraPunch
			{
				x = FloatSourceContainer.ReadSerial(r),
				y = FloatSourceContainer.ReadSerial(r),
				z = FloatSourceContainer.ReadSerial(r),
				t = FloatSourceContainer.ReadSerial(r)
			};
		}

	}

}

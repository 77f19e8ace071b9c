/*
 * Sets a property of one physics-decor chain on the agent, chosen by chain index, to a value from
 * a float source. The Manip enum has one member, maxDistEnds, and nothing happens if the agent has
 * no decor component or the index finds no chain. The record holds two leading ints, the chain
 * index, the manip type as an int, then the float source.
 */
using Melvorio.BulkSerialize;
using UnityEngine;

namespace Melvorio
{

	public class SAManipDecorChain : StateAction
	{
		public enum Manip
		{
			maxDistEnds,
		}

		public int manipIndex = 0;
		public Manip manipType = Manip.maxDistEnds;

		public FloatSourceContainer f;

		public override void PrepareAction(GameAgent ga)
		{
			// Unlike EditDraw and WriteSerial, this does not create f when it is null.
			f.PrepareFS(ga);
		}

		public override void Happen(GameAgent ga)
		{
			if (ga.TryGetDecor(out GameAgentPhysicsDecor pd))
			{
				if (pd.TryGetDecorChain(manipIndex, out GameAgentPhysicsDecor.DecorChain dc))
				{
					switch (manipType)
					{
					case Manip.maxDistEnds:
						// The source is evaluated on each Happen, so a changing source sets a new
						// value each time.
						dc.maxDistEnds = f.GetValue(ga);
						break;
					}
				}
			}
		}

		public override void EditDraw(EditDrawer ed)
		{
			ed.Horizontal(0f, r =>
			{
				GUILayout.Label("Chain index");
				manipIndex = ed.IntField(manipIndex);
				manipType = (Manip)ed.EnumPopup(manipType);
				if (f == null)
				{
					f = new FloatSourceContainer(new FloatSource(0f));
				}
				f.EditDraw(ed);
			});
		}

		public override void WriteSerial(Writer w)
		{
			w.AddInt(70);
			w.AddInt(0);
			w.AddInt(manipIndex);
			w.AddInt((int)manipType);
			// A missing source is written as a FloatSource built from 0, so ReadSerial always
			// finds one.
			if (f == null)
			{
				f = new FloatSourceContainer(new FloatSource(0f));
			}
			f.WriteSerial(w);
		}

		public static SAManipDecorChain ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SAManipDecorChain
			{
				manipIndex = r.GetNextInt(),
				manipType = (Manip)r.GetNextInt(),
				f = FloatSourceContainer.ReadSerial(r)
			};
		}

	}

}

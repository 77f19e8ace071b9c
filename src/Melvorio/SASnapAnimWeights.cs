/*
 * Snaps the agent's animation weights to their target values. It can also sample at once and then
 * reset the root bone, the same way SASampleAnim does.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio
{
	public class SASnapAnimWeights : StateAction
	{
		public bool forceSample;
		public override void Happen(GameAgent ga)
		{
			GameAgentAnimation ganim;
			if (ga.TryGetAnim(out ganim))
			{
				// The weights are snapped before the optional sample so that the sample uses the
				// snapped weights.
				ganim.ganim.SnapWeights();
				if (forceSample)
				{
					ganim.ganim.Sample();
					GameAgentBones bones;
					GameAgentMovement movement;
					if (ga.TryGetBones(out bones) && ga.TryGetMovement(out movement))
					{
						if (movement.liveconfig.rootPosReset)
						{
							// The root is reset only when the movement config sets rootPosReset,
							// and only after sampling has moved it.
							bones.rootBone.localPosition = bones.rootBasePosition;
						}
					}
				}
			}
		}
		public override void WriteSerial(Writer w)
		{
			w.AddInt((int)StateActionSerial.SA_SNAPANIMWEIGHTS);
			w.AddInt(0);
			// Stored as 7 or 0; ReadSerial treats any value above zero as true.
			w.AddInt(forceSample ? 7 : 0);
		}
		public static SASnapAnimWeights ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SASnapAnimWeights() { forceSample = r.GetNextInt() > 0 };
		}
		public override void EditDraw(EditDrawer ed)
		{
			ed.Vertical(0.0f, (r) =>
			{
				GUILayout.Label("Sets all anim weights to their respective target weight");
				forceSample = ed.Toggle("Force Anim Sample", forceSample);
			});
		}
	}
}

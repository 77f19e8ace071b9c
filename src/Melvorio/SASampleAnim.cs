/*
 * Forces the agent's animation to sample right away. When the movement config asks for it, the
 * root bone is then put back at its base local position.
 */
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio
{
	public class SASampleAnim : StateAction
	{
		public override void Happen(GameAgent ga)
		{
			GameAgentAnimation ganim;
			if (ga.TryGetAnim(out ganim))
			{
				// The reset has to follow the sample, because sampling can move the root bone.
				ganim.ganim.Sample();
				GameAgentBones bones;
				GameAgentMovement movement;
				if (ga.TryGetBones(out bones) && ga.TryGetMovement(out movement))
				{
					// This needs both a bones and a movement component; if either is missing, the
					// root keeps the sampled position.
					if (movement.liveconfig.rootPosReset)
					{
						bones.rootBone.localPosition = bones.rootBasePosition;
					}
				}
			}
		}
		public override void WriteSerial(Writer w)
		{
			w.AddInt((int)StateActionSerial.SA_SAMPLEANIM);
			w.AddInt(0);
		}
		public static SASampleAnim ReadSerial(Reader r)
		{
			r.GetNextInt();
			r.GetNextInt();
			return new SASampleAnim();
		}
		public override void EditDraw(EditDrawer ed)
		{
			ed.Vertical(0.0f, (r) =>
			{
				GUILayout.Label("Samples animation state");
			});
		}
	}
}

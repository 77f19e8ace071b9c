/*
 * Turns lookBone left or right from the sign of the horizontal movement velocity: positive x gives
 * a yaw of 180 with normal scale, and negative x gives a yaw of 0 with z mirrored.
 */
using Melvorio;
using UnityEngine;

namespace Melvorio
{
	public class RotationHandlerCC : CustomCallMB
	{
		[SerializeField] 
		private GameAgentMovement _agentMov = null;

		[SerializeField] 
		private Transform lookBone = null;

		private string[] idarr = null;

		public override string[] GetIdArray()
		{
			if (idarr == null)
			{
				idarr = new string[]
				{
					"apply_rotation"
				};
			}
			return idarr;
		}

		public override void CallIndex(int i, GameAgent agent, GameInstance context)
		{
			switch (i)
			{
				case 0: ApplyRotation(agent); break;
			}
		}

		/// <summary>
		/// Kept as a field so that when the x velocity is exactly zero, the previous facing is
		/// applied again unchanged.
		/// </summary>
		Vector3 lookAngle;
		public void ApplyRotation(GameAgent agent)
		{
			if (_agentMov.moveVel.x > 0)
			{
				lookAngle.y =  180;
				lookBone.localScale = new Vector3(1, 1, 1);
			}
			else if (_agentMov.moveVel.x < 0)
			{
				lookAngle.y = 0;
				lookBone.localScale = new Vector3(1, 1, -1);
			}
			// These are world-space angles, and only y is ever changed, so x and z stay 0.
			lookBone.eulerAngles = lookAngle;
		}
	}
}

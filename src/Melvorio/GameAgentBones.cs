using System;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// The agent's bone transforms: posBone carries the agent's world position, rotateBone turns
	/// and mirrors the body by facing, lookBone aims, syncBone and centerBone are reference points.
	/// Hit and hurt boxes track bones by index into the bones list.
	/// </summary>
	public class GameAgentBones : AttachedGameAgent
	{
		[Serializable]
		public class Config
		{
			public bool mirrorByDirection = true;
			public float rotationAngle;
			public float lookAngle;
			public float tiltAngle;
			public Vector2 offset;

			public Config Clone()
			{
				return (Config)MemberwiseClone();
			}
		}

		public Transform posBone;
		public Transform rotateBone;
		public Transform syncBone;
		public Transform rootBone;
		public Transform lookBone;
		public Transform centerBone;
		[SerializeField]
		Transform[] bones = new Transform[0];
		[SerializeField]
		Config config = new Config();

		[NonSerialized]
		public Config liveconfig = new Config();
		[NonSerialized]
		public Vector3 rootBasePosition;

		private Vector3 rotateBasePosition;
		private int lookBoneIndex = -1;
		private bool rollbackLerp;
		private Vector3 shownPos;
		private Vector3 simulatedPos;

		public int LookBoneIndex
		{
			get { return lookBoneIndex; }
		}

		public void PrepareBones()
		{
			if (rootBone != null)
				rootBasePosition = rootBone.localPosition;
			if (rotateBone != null)
				rotateBasePosition = rotateBone.localPosition;
			lookBoneIndex = Array.IndexOf(bones, lookBone);
			ResetConfig();
		}

		public void ResetConfig()
		{
			liveconfig = config.Clone();
		}

		public int GetBoneId(string id)
		{
			for (int i = 0; i < bones.Length; i++)
			{
				if (bones[i] != null && bones[i].name == id)
					return i;
			}
			return -1;
		}

		public Transform GetBone(int id)
		{
			if (id < 0 || id >= bones.Length)
				return null;
			return bones[id];
		}

		/// <summary>
		/// Applies facing, rotation, tilt, look angle and offset (from the rotate bone's authored
		/// place) to the rotate and look bones. Mirroring flips the x scale; without it the body
		/// turns half way round to face left.
		/// </summary>
		public void SetConfigRotations()
		{
			float forward = agent != null ? agent.ForwardDir : 1f;
			if (rotateBone != null)
			{
				float yaw = !liveconfig.mirrorByDirection && forward < 0f ? 180f : 0f;
				rotateBone.localRotation = Quaternion.Euler(new Vector3(liveconfig.tiltAngle, yaw, liveconfig.rotationAngle * forward));
				rotateBone.localPosition = rotateBasePosition + new Vector3(liveconfig.offset.x * forward, liveconfig.offset.y, 0f);
				Vector3 scale = rotateBone.localScale;
				scale.x = Mathf.Abs(scale.x) * (liveconfig.mirrorByDirection ? forward : 1f);
				rotateBone.localScale = scale;
			}
			if (lookBone != null)
				lookBone.localRotation = Quaternion.Euler(new Vector3(0f, 0f, liveconfig.lookAngle));
		}

		public void WhenRecycled()
		{
			if (rootBone != null)
				rootBone.localPosition = rootBasePosition;
			ResetConfig();
			rollbackLerp = false;
		}

		public void CopyState(GameAgentBones other)
		{
			liveconfig = other.liveconfig.Clone();
			if (posBone != null && other.posBone != null)
				posBone.position = other.posBone.position;
			SetConfigRotations();
		}

		/// <summary>
		/// After a rollback the shown position eases half way from where the agent was drawn to
		/// where the resimulation put it; RestoreRollbackedPos puts the simulated position back.
		/// </summary>
		public void LerpFromRollback()
		{
			if (posBone == null)
				return;
			simulatedPos = posBone.position;
			if (rollbackLerp)
				posBone.position = Vector3.Lerp(shownPos, simulatedPos, 0.5f);
			shownPos = posBone.position;
			rollbackLerp = true;
		}

		public void RestoreRollbackedPos()
		{
			if (posBone != null && rollbackLerp)
				posBone.position = simulatedPos;
		}

		public void DeactivateRollbackLerp()
		{
			rollbackLerp = false;
		}
	}
}

using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// Puts a skin's meshes on every SkinMeshSwitch of the agent and remembers it, so spawned
	/// agents can wear the same one.
	/// </summary>
	public class GameAgentSkins : AttachedGameAgent
	{
		[System.NonSerialized]
		public SkinData lastSkinRef;
		[System.NonSerialized]
		public int lastColorApplied;

		public void ApplySkin(SkinData skin, int color)
		{
			lastSkinRef = skin;
			lastColorApplied = color;
			if (skin == null)
				return;
			foreach (var sw in GetComponentsInChildren<SkinMeshSwitch>())
				sw.ApplySkin(skin, color);
		}
	}
}

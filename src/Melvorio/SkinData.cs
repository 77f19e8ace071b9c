using System;
using UnityEngine;

namespace Melvorio
{
	/// <summary>
	/// A skin: for each mesh id of the model, one mesh per colour.
	/// </summary>
	public class SkinData : ScriptableObject
	{
		[Serializable]
		public class SkinMesh
		{
			public string id;
			public Mesh[] colors = new Mesh[0];
		}

		public SkinMesh[] meshes = new SkinMesh[0];

		/// <summary>
		/// Null when the skin has no mesh for the id; a colour past the last gives the last.
		/// </summary>
		public Mesh GetMesh(string id, int color)
		{
			foreach (var m in meshes)
			{
				if (m.id == id && m.colors.Length > 0)
					return m.colors[Mathf.Clamp(color, 0, m.colors.Length - 1)];
			}
			return null;
		}
	}
}

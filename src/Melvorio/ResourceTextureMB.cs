/*
 * Holds at most one shared texture handle for a resource path. It swaps the handle when the path
 * changes and releases it on destroy.
 */
using UnityEngine;

namespace Melvorio
{
	public class ResourceTextureMB : MonoBehaviour
	{
		private string resourcePath;
		private ResourceTextureHandles.Handle handle;

		public string ResourcePath
		{
			get
			{
				return resourcePath;
			}

			set
			{
				// Setting the same path keeps the handle. A new path releases the old handle
				// first, and a null or whitespace path leaves none.
				if (value != resourcePath)
				{
					if (handle != null)
					{
						handle.Clear();
						handle = null;
					}

					resourcePath = value;

					if (!string.IsNullOrWhiteSpace(resourcePath))
					{
						handle = ResourceTextureHandles.GetResourceHandle(resourcePath);
					}
				}
			}
		}

		public Texture ResTexture
		{
			get
			{
				if (handle == null)
					return null;
				return handle.Value;
			}
		}

		/// <summary>
		/// Loading of the shared textures advances while a holder waits for its texture.
		/// </summary>
		private void Update()
		{
			// This pumps UpdateLoad for every shared texture, not only this one.
			if (handle != null && handle.Value == null)
			{
				ResourceTextureHandles.UpdateLoad();
			}
		}

		private void OnDestroy()
		{
			if (handle != null)
			{
				handle.Clear();
				handle = null;
			}
		}
	}
}

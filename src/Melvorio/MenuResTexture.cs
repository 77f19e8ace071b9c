/*
 * Shows a resource texture in a RawImage by path. SetTexture hands the path to a
 * ResourceTextureMB; a texture that is already available is shown at once, and otherwise the
 * component enables itself and polls in Update until the texture appears. An empty path hides the
 * image and stops polling.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{

public class MenuResTexture : MonoBehaviour
{
	[SerializeField]
	private ResourceTextureMB _resTex;

	[SerializeField]
	private RawImage _image;

	private bool seeking;

	public void SetTexture(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			seeking = false;
			base.enabled = false;
			_image.enabled = false;
			return;
		}
		_resTex.ResourcePath = path;
		if (_resTex.ResTexture != null)
		{
			_image.texture = _resTex.ResTexture;
			_image.enabled = true;
			// Nothing to wait for, so the component turns off and Update stops running.
			base.enabled = false;
			seeking = false;
		}
		else
		{
			base.enabled = true;
			seeking = true;
			_image.enabled = false;
		}
	}

	private void Update()
	{
		if (seeking)
		{
			if (_resTex.ResTexture != null)
			{
				seeking = false;
				_image.enabled = true;
				_image.texture = _resTex.ResTexture;
			}
		}
		else
		{
			// Reached one frame after the texture arrives (or if enabled while idle), turning the
			// component off so polling ends.
			base.enabled = false;
		}
	}
}
}

/*
 * Declares only serialized configuration with no behavior: string-keyed string and texture
 * replacement entries, folder and base-name strings, padding and resolution, the canvas, camera,
 * image and text references, and texture and keyboard-graphics fields.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio {

public class GenerateKeyboardMenuTextures : MonoBehaviour
{
	/// <summary>
	/// Pairs a string key with a replacement string; the struct below pairs a key with a Texture2D
	/// instead.
	/// </summary>
	[System.Serializable]
	public struct SpecialCaseString
	{
		public string key;

		public string replacement;
	}

	[System.Serializable]
	public struct SpecialCaseTexture2D
	{
		public string key;

		public Texture2D replacement;
	}

	public string genFolder;

	public string genBase;

	public int padding;

	public int resX;

	public int resY;

	public Canvas canvas;

	public Camera cam;

	public Image bg;

	public Text text;

	public SpecialCaseString[] stringReplacements;

	public SpecialCaseTexture2D[] textureReplacements;

	public string[] test;

	public Texture2D[] generated;

	public MenuKeyboardGraphics keyboard;
}
}

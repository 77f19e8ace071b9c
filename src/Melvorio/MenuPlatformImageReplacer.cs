/*
 * Sets a RawImage to a given texture, hiding the image when the texture is null. It also holds
 * platform rules, each tested by Data.Matches against a self and an other platform string, with
 * GetData returning the first matching rule or null.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{

public class MenuPlatformImageReplacer : MonoBehaviour
{
	[Serializable]
	public class Data
	{
		public string selfPlatform;

		public string targetPlatform;

		public MatcHMode mode = MatcHMode.SelfEqualTarget;

		public Texture2D result;

		/// <summary>
		/// A rule first requires self to equal selfPlatform. The mode then decides: True and False
		/// are fixed, the Target modes compare self with targetPlatform, and the Self modes compare
		/// self with other. E.g. selfPlatform "A" with SelfNotEqualSelf matches ("A", "B").
		/// </summary>
		public bool Matches(string self, string other)
		{
			if (self != selfPlatform)
			{
				return false;
			}
			return mode switch
			{
				MatcHMode.True => true, 
				MatcHMode.False => false, 
				MatcHMode.SelfEqualTarget => self == targetPlatform, 
				MatcHMode.SelfNotEqualTarget => self != targetPlatform, 
				MatcHMode.SelfEqualSelf => self == other, 
				MatcHMode.SelfNotEqualSelf => self != other, 
				_ => false, 
			};
		}
	}

	public enum MatcHMode
	{
		True,
		False,
		SelfEqualTarget,
		SelfNotEqualTarget,
		SelfEqualSelf,
		SelfNotEqualSelf
	}

	[SerializeField]
	private RawImage _image;

	[SerializeField]
	private Data[] _data;

	private Data GetData(string self, string other)
	{
		Data[] data = _data;
		// The first match wins, so the order in the inspector sets priority.
		foreach (Data data2 in data)
		{
			if (data2.Matches(self, other))
			{
				return data2;
			}
		}
		return null;
	}

	public void Apply(Texture2D baseImage, string otherPlatform, string selfPlatform)
	{
		if (baseImage != null)
		{
			_image.enabled = true;
			_image.texture = baseImage;
		}
		else
		{
			_image.enabled = false;
		}
	}
}
}

/*
 * Writes a display string into a TMP text, restoring the text color captured on first use before
 * each write. It also holds platform rules: GetDataForPlatform returns the first Data whose
 * userPlatform and currentPlatform each match or are blank, and each rule carries prefix, suffix
 * or color entries with optional localized text.
 */
using System;
using SlapNetwork;
using TMPro;
using UnityEngine;

namespace Melvorio
{

public class MenuPlatformTextDecorator : MonoBehaviour
{
	[Serializable]
	public class Data
	{
		public string userPlatform;

		public string currentPlatform;

		public PerPlatformData[] data;
	}

	[Serializable]
	public class PerPlatformData
	{
		public Mode mode;

		public string text;

		public bool localizeText;

		public Color color;
	}

	public enum Mode
	{
		Prefix,
		Suffix,
		Colorize
	}

	public TMP_Text _text;

	[SerializeField]
	private Data[] _data;

	private Color baseColor;

	private bool isSetup;

	/// <summary>
	/// Run once, guarded by isSetup in SetString, so the color captured is the one the text had
	/// before any write.
	/// </summary>
	private void Setup()
	{
		baseColor = _text.color;
	}

	private void Revert()
	{
		_text.color = baseColor;
	}

	/// <summary>
	/// A blank field acts as a wildcard: NullOrEqual(" ", "X") is true, while NullOrEqual("X", "Y")
	/// is false.
	/// </summary>
	private static bool NullOrEqual(string a, string b)
	{
		if (!string.IsNullOrWhiteSpace(a))
		{
			return a == b;
		}
		return true;
	}

	private Data GetDataForPlatform(string plat, string selfPlat)
	{
		Data[] data = _data;
		foreach (Data data2 in data)
		{
			if (NullOrEqual(data2.userPlatform, plat) && NullOrEqual(data2.currentPlatform, selfPlat))
			{
				return data2;
			}
		}
		return null;
	}

	private static string GetString(string str, bool localize)
	{
		if (localize)
		{
			return Localization.GetText(str);
		}
		return str;
	}

	public void SetUserName(OnlineLobby.User user)
	{
		// Passes the user's platform and the local platform name from SlapNet along with the
		// string to show.
		SetString(user.Melvorio, user.Platform, SlapNet.GetPlatform().PlatformName);
	}

	public void SetString(string str, string strPlatform, string selfPlatform)
	{
		if (!isSetup)
		{
			isSetup = true;
			Setup();
		}
		// The color is reset on every call, so each write starts from the base color.
		Revert();
		_text.SetText(str, true);
	}
}
}

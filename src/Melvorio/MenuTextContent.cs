/*
 * Writes text to up to three kinds of targets at once: a legacy UI Text, a TMP text and a list of
 * TextMeshProUGUI. Its helpers localize, format, filter through the platform, or format integers
 * into a shared char buffer, then pass the result to SetString or SetCharArray.
 */
using SlapNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{

public class MenuTextContent : MonoBehaviour
{
	public Text _uiText;

	public TMP_Text _tmpText;

	public TextMeshProUGUI[] textsList;

	/// <summary>
	/// A single static scratch buffer reused by every instance; its contents only hold until the
	/// next SetInt call.
	/// </summary>
	private static char[] IntBuffer = new char[256];

	public void SetString(string str)
	{
		if (_uiText != null)
		{
			_uiText.text = str;
		}
		if (_tmpText != null)
		{
			_tmpText.text = str;
		}
		// Unlike the two single targets, textsList is not null-checked, so it must at least be an
		// empty array.
		if (textsList.Length != 0)
		{
			TextMeshProUGUI[] array = textsList;
			for (int i = 0; i < array.Length; i++)
			{
				array[i].text = str;
			}
		}
	}

	public void SetLocalizedString(string str)
	{
		SetString(Localization.GetText(str));
	}

	public void SetLocalizedString(string str, object data0)
	{
		SetString(string.Format(Localization.GetText(str), data0));
	}

	public void SetLocalizedString(string str, object data0, object data1)
	{
		SetString(string.Format(Localization.GetText(str), data0, data1));
	}

	public void SetLocalizedStringError(string str)
	{
		// Only keys known to Localization are translated; any other string, such as raw error
		// text, is shown as given.
		if (Localization.GetTextIndex(str) > -1)
		{
			SetString(Localization.GetText(str));
		}
		else
		{
			SetString(str);
		}
	}

	public void SetLocalizedStringError(string str, object data0)
	{
		// For an unknown key, data0 is not substituted and str is shown unformatted.
		if (Localization.GetTextIndex(str) > -1)
		{
			SetString(string.Format(Localization.GetText(str), data0));
		}
		else
		{
			SetString(str);
		}
	}

	public void SetFilteredString(string str)
	{
		SetString(SlapNet.GetPlatform().FilterUserString(str));
	}

	/// <summary>
	/// Only the Text and TMP targets receive char data; textsList is left unchanged. TMP reads
	/// straight from the array, skipping a string allocation.
	/// </summary>
	public void SetCharArray(char[] data, int len)
	{
		if (_uiText != null)
		{
			_uiText.text = new string(data, 0, len);
		}
		if (_tmpText != null)
		{
			_tmpText.SetCharArray(data, 0, len);
		}
	}

	public void SetInt(int value, string prefix, string suffix)
	{
		// FormatInteger's return value is used as the number of chars written into IntBuffer.
		SetCharArray(IntBuffer, TextUtility.FormatInteger(value, prefix, suffix, IntBuffer));
	}

	public void SetInt(long value, string prefix, string suffix)
	{
		SetCharArray(IntBuffer, TextUtility.FormatInteger(value, prefix, suffix, IntBuffer));
	}
}
}

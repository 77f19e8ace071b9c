/*
 * Renders a MenuIntSource value as text in one of two ways. If a format string is set, the value
 * is substituted and/or the string is localized; otherwise the integer goes through SetInt with an
 * optional prefix and suffix, each optionally localized. Awake subscribes only when a source is
 * assigned and draws the current value at once, and Updated is public so other components, such as
 * a list fallback, can drive it directly.
 */
using UnityEngine;

namespace Melvorio
{

public class MenuIntStringContent : MonoBehaviour
{
	[SerializeField]
	private MenuIntSource _source;

	[SerializeField]
	private MenuTextContent _text;

	[SerializeField]
	private string _prefix;

	[SerializeField]
	private bool _localizePrefix;

	[SerializeField]
	private string _suffix;

	[SerializeField]
	private bool _localizeSuffix;

	[SerializeField]
	private string _formatString;

	[SerializeField]
	private bool _formatizeFormat;

	[SerializeField]
	private bool _localizeFormat = true;

	private MenuValueSource<int>.Tag srcTag;

	/// <summary>
	/// Null or empty input returns null without a localization lookup, so SetInt writes no prefix
	/// or suffix.
	/// </summary>
	private static string GetString(string src, bool localize)
	{
		if (string.IsNullOrEmpty(src))
		{
			return null;
		}
		if (localize)
		{
			return Localization.GetText(src);
		}
		return src;
	}

	private void Awake()
	{
		if (_source != null)
		{
			srcTag = _source.RegisterListener(Updated);
			Updated(srcTag.Value);
		}
	}

	private void OnDestroy()
	{
		if (srcTag != null)
		{
			srcTag.Clear();
		}
	}

	public void Updated(int v)
	{
		if (!string.IsNullOrWhiteSpace(_formatString))
		{
			string text = _formatString;
			if (_formatizeFormat)
			{
				// With formatize on, the value is substituted before any lookup, so e.g. "{0} pts"
				// with 5 becomes the key "5 pts".
				text = string.Format(text, v);
			}
			if (_localizeFormat)
			{
				// SetLocalizedString looks the text up and then formats it with v, so a localized
				// entry can hold its own {0}.
				_text.SetLocalizedString(text, v);
			}
			else
			{
				_text.SetString(string.Format(text, v));
			}
		}
		else
		{
			// Prefix and suffix are resolved on every update, so a language change shows on the
			// next value change.
			_text.SetInt(v, GetString(_prefix, _localizePrefix), GetString(_suffix, _localizeSuffix));
		}
	}
}
}

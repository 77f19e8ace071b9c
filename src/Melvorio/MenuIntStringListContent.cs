/*
 * Maps a MenuIntSource value to an entry in a string list, localizing it by default, and writes it
 * to a MenuTextContent. Values outside the list go to an optional MenuIntStringContent fallback,
 * and otherwise only a warning is logged. SetList swaps the list without redrawing, so new entries
 * appear on the next value change.
 */
using UnityEngine;

namespace Melvorio
{

public class MenuIntStringListContent : MonoBehaviour
{
	[SerializeField]
	private MenuIntSource _source;

	[SerializeField]
	private MenuTextContent _text;

	[SerializeField]
	[LocalizationAttribute]
	private string[] _stringList;

	[SerializeField]
	private bool _localize = true;

	[SerializeField]
	private MenuIntStringContent _fallback;

	private MenuValueSource<int>.Tag srcTag;

	public MenuIntSource Source => _source;

	public void SetList(string[] list)
	{
		_stringList = list;
	}

	private void Awake()
	{
		srcTag = _source.RegisterListener(Updated);
		Updated(srcTag.Value);
	}

	private void OnDestroy()
	{
		srcTag.Clear();
	}

	private void Updated(int v)
	{
		// E.g. with three strings, 0 to 2 index the list, while -1 or 3 fall through to the
		// fallback.
		if (v >= 0 && v < _stringList.Length)
		{
			string text = _stringList[v];
			if (_localize)
			{
				text = Localization.GetText(text);
			}
			_text.SetString(text);
		}
		else if (_fallback != null)
		{
			_fallback.Updated(v);
		}
		else
		{
			Debug.LogWarning("String list out of range " + v, this);
		}
	}
}
}

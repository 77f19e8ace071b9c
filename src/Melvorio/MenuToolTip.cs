/*
 * Displays localized tooltip text; each instance sets itself as Current in Awake, so the one that
 * woke last is what focus components fall back to.
 */
using UnityEngine;

namespace Melvorio
{

public class MenuToolTip : MonoBehaviour
{
	[SerializeField]
	private MenuTextContent _text;

	public static MenuToolTip Current { get; private set; }

	private void Awake()
	{
		Current = this;
	}

	public void ApplyTip(string msg)
	{
		_text.SetLocalizedString(msg);
	}
}
}

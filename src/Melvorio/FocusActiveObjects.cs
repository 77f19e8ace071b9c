/*
 * Swaps which sets of objects are active when a menu item gains or loses focus. On focus the
 * whenUnfocused objects are hidden and the whenFocused ones shown, and LostFocus does the reverse.
 * Because the second loop runs last, an object listed in both arrays ends shown on focus and
 * hidden when focus is lost.
 */
using System;
using UnityEngine;

namespace Melvorio
{

public class FocusActiveObjects : MenuFocusable
{
	/// <summary>
	/// Must be assigned; a null array throws inside the try and is only logged.
	/// </summary>
	public GameObject[] whenUnfocused;

	public GameObject[] whenFocused;

	/// <summary>
	/// Each exception is logged, and objects after the failing one keep their old state.
	/// </summary>
	public override void OnFocus()
	{
		try
		{
			for (int i = 0; i < whenUnfocused.Length; i++)
			{
				whenUnfocused[i].SetActive(value: false);
			}
			for (int j = 0; j < whenFocused.Length; j++)
			{
				whenFocused[j].SetActive(value: true);
			}
		}
		catch (Exception exception)
		{
			Debug.LogException(exception, this);
		}
	}

	public override void LostFocus()
	{
		try
		{
			for (int i = 0; i < whenUnfocused.Length; i++)
			{
				whenUnfocused[i].SetActive(value: true);
			}
			for (int j = 0; j < whenFocused.Length; j++)
			{
				whenFocused[j].SetActive(value: false);
			}
		}
		catch (Exception exception)
		{
			Debug.LogException(exception, this);
		}
	}
}
}

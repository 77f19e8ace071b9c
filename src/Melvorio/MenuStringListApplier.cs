/*
 * Replaces the strings in a MenuIntStringListContent and, when an updater is set, limits its range
 * to valid indices; e.g. 4 strings give 0 to 3.
 */
using UnityEngine;

namespace Melvorio
{

public class MenuStringListApplier : MonoBehaviour
{
	[SerializeField]
	private MenuIntStringListContent _list;

	[SerializeField]
	private MenuUpdateInt _updater;

	public MenuIntSource Source => _list.Source;

	public void Apply(string[] list)
	{
		_list.SetList(list);
		if ((bool)_updater)
		{
			_updater.SetRange(0, list.Length - 1);
		}
	}
}
}

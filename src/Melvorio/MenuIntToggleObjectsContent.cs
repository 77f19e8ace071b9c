/*
 * Shows groups of GameObjects by a MenuIntSource value: every listed object is first deactivated,
 * then the objects of each entry whose value equals the current int are activated.
 */
using System;
using UnityEngine;

namespace Melvorio
{

public class MenuIntToggleObjectsContent : MonoBehaviour
{
	[Serializable]
	public struct Data
	{
		public int value;

		public GameObject[] show;
	}

	[SerializeField]
	private MenuIntSource _source;

	[SerializeField]
	private Data[] _data;

	private MenuValueSource<int>.Tag srcTag;

	private void Awake()
	{
		srcTag = _source.RegisterListener(Updated);
		// Draws once at once, so only the matching group is visible from the start.
		Updated(srcTag.Value);
	}

	private void Updated(int v)
	{
		Data[] data = _data;
		for (int i = 0; i < data.Length; i++)
		{
			GameObject[] show = data[i].show;
			foreach (GameObject gameObject in show)
			{
				gameObject.SetActive(value: false);
			}
		}
		// Because all objects are switched off first, an object listed under several entries stays
		// on if any matching entry lists it, and several entries may share one value.
		Data[] data2 = _data;
		foreach (Data data3 in data2)
		{
			if (v != data3.value)
			{
				continue;
			}
			GameObject[] show2 = data3.show;
			foreach (GameObject gameObject2 in show2)
			{
				gameObject2.SetActive(value: true);
			}
		}
	}
}
}

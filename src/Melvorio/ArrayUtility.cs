/*
 * Static helpers for resizing and searching lists and arrays, and for reusing pooled Unity
 * components. AddObjectToArray, InsertObjectIntoArray and RemoveIndexFromArray build a new array
 * and hand it back through an out parameter. ChangeSize swaps its array through ref. Only
 * InsertIntoArrayDiscardLast edits the array it is given. MapComponentPool relies on
 * GetFreeComponent to reactivate or create one pooled component per data item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public static class ArrayUtility
	{
		/// <summary>
		/// Pads with default(T) or trims from the end until Count equals size.
		/// </summary>
		public static void EnsureSize<T>(List<T> list, int size)
		{
			while(list.Count < size)
			{
				list.Add(default(T));
			}
			while(list.Count > size)
			{
				list.RemoveAt(list.Count - 1);
			}
		}

		/// <summary>
		/// Negative sizes clamp to 0. Items are kept up to toSize and new slots get defaultValue,
		/// so [a,b] resized to 4 gives [a,b,d,d].
		/// </summary>
		public static void ChangeSize<T>(int toSize, ref T[] arr, T defaultValue)
		{
			if(toSize < 0)
			{
				toSize = 0;
			}
			T[] newarr = new T[toSize];
			for(int i=0; i<newarr.Length; i++)
			{
				if(i<arr.Length)
				{
					newarr[i] = arr[i];
				}
				else
				{
					newarr[i] = defaultValue;
				}
			}
			arr = newarr;
		}

		public static void AddObjectToArray<T>(T obj, T[] inArray, out T[] outArray)
		{
			T[] arrOut = new T[inArray.Length + 1];
			for (int i = 0; i < inArray.Length; i++)
			{
				arrOut[i] = inArray[i];
			}
			arrOut[arrOut.Length - 1] = obj;
			outArray = arrOut;
		}

		/// <summary>
		/// A negative index becomes 0, and an index past the end appends. For example, with length
		/// 3 and index 5, slots 0-2 are copied, and slot 3 first gets inArray[2] and is then
		/// overwritten with obj.
		/// </summary>
		public static void InsertObjectIntoArray<T>(T obj, int index, T[] inArray, out T[] outArray)
		{
			if(index < 0)
			{
				index = 0;
			}
			T[] arrOut = new T[inArray.Length + 1];
			for(int i=0; i<arrOut.Length; i++)
			{
				if(i < index && i < inArray.Length)
				{
					arrOut[i] = inArray[i];
				}
				else if(i == index)
				{
					arrOut[i] = obj;
				}
				else
				{
					arrOut[i] = inArray[i - 1];
				}
			}
			if(index >= arrOut.Length)
			{
				arrOut[inArray.Length] = obj;
			}
			outArray = arrOut;
		}

		/// <summary>
		/// Shifts the items after index right by one in place, dropping the last item; the length
		/// stays the same.
		/// </summary>
		public static void InsertIntoArrayDiscardLast<T>(T obj, int index, T[] array)
        {
			for (int i = array.Length - 1; i > index ; i -= 1)
            {
				array[i] = array[i - 1];
            }
			array[index] = obj;
        }

		public static void RemoveIndexFromArray<T>(int index, T[] inArray, out T[] outArray)
		{
			// An out-of-range index hands back the same array instance.
			if(index < 0 || index >= inArray.Length)
			{
				outArray = inArray;
				return;
			}
			T[] arrOut = new T[inArray.Length - 1];
			for (int i = 0; i < arrOut.Length; i++)
			{
				if(i < index)
				{
					arrOut[i] = inArray[i];
				}
				else
				{
					arrOut[i] = inArray[i + 1];
				}
			}
			outArray = arrOut;
		}

		public static bool Contains<T>(T obj, List<T> inList, IEqualityComparer<T> comparer)
		{
			int max = inList.Count;
			for(int i=0; i<max; i++)
			{
				if (comparer.Equals(obj, inList[i]))
				{
					return true;
				}
			}
			return false;
		}

		public static int IndexOf<T>(T obj, List<T> inList, IEqualityComparer<T> comparer)
		{
			int max = inList.Count;
			for (int i = 0; i < max; i++)
			{
				if (comparer.Equals(obj, inList[i]))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns the first item that comp matches to value, or default(T) when none match.
		/// </summary>
		public static T FindValue<T,U>(List<T> list, U value, IValueComparer<T, U> comp)
		{
			int max = list.Count;
			for(int i=0; i<max; i++)
			{
				if(comp.Equals(list[i], value))
				{
					return list[i];
				}
			}
			return default(T);
		}

		public static bool ArrayContains<T>(T obj, T[] inArray)
		{
			// A null array counts as not containing obj.
			return inArray != null && Array.IndexOf(inArray, obj) >= 0;
		}

		public static bool Contains<T>(T obj, T[] inArray, IEqualityComparer<T> comparer)
		{
			int max = inArray.Length;
			for (int i = 0; i < max; i++)
			{
				if (comparer.Equals(obj, inArray[i]))
				{
					return true;
				}
			}
			return false;
		}

		public static int IndexOf<T>(T obj, T[] inArray, IEqualityComparer<T> comparer)
		{
			int max = inArray.Length;
			for (int i = 0; i < max; i++)
			{
				if (comparer.Equals(obj, inArray[i]))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Activates and returns the first inactive component. When all are active, it instantiates
		/// a new one under root and adds it to the pool.
		/// </summary>
		private static T GetFreeComponent<T>(T prefab, List<T> pool, Transform root) where T : Component
		{
			for (int i = 0; i < pool.Count; i++)
			{
				T comp = pool[i];
				if (!comp.gameObject.activeSelf)
				{
					comp.gameObject.SetActive(true);
					return comp;
				}
			}
			T newComp = UnityEngine.Object.Instantiate<T>(prefab, root);
			newComp.gameObject.SetActive(true);
			pool.Add(newComp);
			return newComp;
		}

		/// <summary>
		/// Deactivates the whole pool first, then takes one component per data item in pool order
		/// and calls map on it, so entries beyond the data count stay inactive. With no root given,
		/// new instances go under the prefab's parent.
		/// </summary>
		public static void MapComponentPool<T, U>(T prefab, List<T> pool, IEnumerable<U> data, Action<T,U> map, Transform root=null) where T : Component
		{
			for (int i = pool.Count - 1; i >= 0; i--)
			{
				pool[i].gameObject.SetActive(false);
			}
			if (root == null)
			{
				root = prefab.transform.parent;
			}
			foreach (U v in data)
			{
				T comp = GetFreeComponent(prefab, pool, root);
				map(comp, v);
			}
		}
	}
}

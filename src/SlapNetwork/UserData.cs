/*
 * UserData stores int and float values as ordered key/value lists. Its Add methods append and
 * return this for chaining, and its Get methods search linearly. UserDataRequest lists the int and
 * float keys to ask for.
 */
using System.Collections.Generic;

namespace SlapNetwork
{
	public class UserData
	{
		public struct DataItem<T>
		{
			public string key;
			public T value;

			public DataItem(string key, T value)
			{
				this.key = key;
				this.value = value;
			}
		}

		/// <summary>
		/// These can be null after the two-list constructor; Add and Get both handle that.
		/// </summary>
		public List<DataItem<int>> intData;
		public List<DataItem<float>> floatData;

		/** Constructor */
		public UserData(List<DataItem<int>> ints, List<DataItem<float>> floats)
		{
			intData = ints;
			floatData = floats;
		}

		public UserData()
		{
			intData = new List<DataItem<int>>();
			floatData = new List<DataItem<float>>();
		}

		/// <summary>
		/// Duplicates are appended, not replaced, and GetInt returns the first match: after
		/// AddInt("a",1).AddInt("a",2), GetInt("a") gives 1.
		/// </summary>
		public UserData AddInt(string key, int value)
		{
			if (intData == null) {
				intData = new List<DataItem<int>> ();
			}
				
			this.intData.Add (new DataItem<int> (key, value));

			return this;
		}

		public UserData AddFloat(string key, float value)
		{
			if (floatData == null) {
				floatData = new List<DataItem<float>> ();
			}

			this.floatData.Add (new DataItem<float> (key, value));
			return this;
		}

		/// <summary>
		/// Returns defValue when the key is absent or the list is null.
		/// </summary>
		public int GetInt(string key, int defValue = 0)
		{
			if (intData != null) {
				for (int i = 0; i < intData.Count; i++) {
					if (intData [i].key == key)
						return intData [i].value;
				}
			}
			
			return defValue;
		}

		public float GetFloat(string key, float defValue = 0f)
		{
			if (floatData != null) {
				for (int i = 0; i < floatData.Count; i++) {
					if (floatData [i].key == key)
						return floatData [i].value;
				}
			}

			return defValue;
		}
	}

	public class UserDataRequest
	{
		public List<string> ints;
		public List<string> floats;

		public UserDataRequest()
		{
			ints = new List<string> ();
			floats = new List<string> ();
		}

		/// <summary>
		/// Copies the key lists, so adding keys to the new request leaves src unchanged.
		/// </summary>
		public UserDataRequest(UserDataRequest src)
		{
			ints = new List<string> (src.ints);
			floats = new List<string> (src.floats);
		}

		public void AddInt(string key)
		{
			ints.Add (key);
		}

		public void AddFloat(string key)
		{
			floats.Add (key);
		}
	}
}

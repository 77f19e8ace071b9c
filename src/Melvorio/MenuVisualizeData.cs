/*
 * Shows integers from the shared state in text fields. Each entry reads its value by data_id,
 * using a default when none is set. It shows a localized name when the value indexes locNames, and
 * the raw number otherwise. Text is refreshed on open and whenever the shared state reports
 * changed data.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Melvorio
{
	public class MenuVisualizeData : MenuUpdatable 
	{
		[System.Serializable]
		public struct VisDataToText 
		{
			public string data_id;
			public int defaultData;
			public TMP_Text text;
			[Localization]
			public string[] locNames;

			public void Visualize(MenuSharedState sharedState)
			{
				int data = sharedState.GetDataInt(data_id, defaultData);
				// Out-of-range values, such as -1 or anything at or past locNames.Length, fall
				// through to the numeric display.
				if (locNames.Length > 0 && data >= 0 && data < locNames.Length)
				{
					text.text = Localization.GetText(locNames[data]);
				}
				else
				{
					if (cachedRawIntStrings.TryGetValue(data, out string val) == false)
					{
						val = data.ToString();
						cachedRawIntStrings[data] = val;
					}
					text.text = val;
				}
            }
		}

		/// <summary>
		/// The cache is static, so all instances share the number strings and repeated refreshes do
		/// not build new strings.
		/// </summary>
		private static Dictionary<int, string> cachedRawIntStrings = new Dictionary<int, string>();

		public VisDataToText[] visData;

		void VisualizeData(MenuSharedState sharedState)
		{
			for (int i = 0; i < visData.Length; i++) 
			{
				visData[i].Visualize(sharedState);
			}
		}

		public override void MenuOpen(MenuSharedState sharedState)
		{
			VisualizeData(sharedState);
		}

		public override void MenuVisUpdate(MenuSharedState sharedState)
		{
			base.MenuVisUpdate(sharedState);
			if (sharedState.DataChanged)
			{
				VisualizeData(sharedState);
			}
		}
	}
}

/*
 * Shows one item row in the item-rules list. Awake subscribes Toggled to the serialized bool
 * source, and OnDestroy clears that subscription. Apply stores the item and callback, sets the
 * toggle state, texture and name. Each toggle change is then passed to onToggle along with this
 * row.
 */
using System;
using UnityEngine;

namespace Melvorio
{
	public class ItemRulesListItem : MonoBehaviour
	{
		[SerializeField]
		MenuTextContent _itemName;
		[SerializeField]
		MenuResTexture  _texture;
		[SerializeField]
		MenuBoolSource  _toggle;

		MenuValueSource<bool>.Tag srcTag;

		public Action<ItemRulesListItem, bool> onToggle {
			get;
			set;
		}

		public ItemMetaData.Item CurrItem {
			get;
			private set;
		}

		public void SetActive(bool active)
		{
			srcTag.Value = active;
		}

		void Awake()
		{
			srcTag = _toggle.RegisterListener(Toggled, null);
		}

		void OnDestroy()
		{
			srcTag.Clear();
		}

		void Toggled(bool newValue)
		{
			if (onToggle != null)
				onToggle(this, newValue);
		}

		public void Apply(ItemMetaData.Item item, bool active, Action<ItemRulesListItem, bool> onToggle)
		{
			this.onToggle = onToggle;
			CurrItem = item;
			srcTag.Value = active;
			_texture.SetTexture(item.resImage);

			// Uses the localized name when the item has a key, and otherwise falls back to the
			// agent's own name.
			if (!string.IsNullOrEmpty(item.locName))
				_itemName.SetString(Localization.GetText(item.locName));
			else
				_itemName.SetString(item.agent.name);
		}
	}
}

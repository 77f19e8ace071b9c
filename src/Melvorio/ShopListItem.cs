/*
 * Shop list entry that keeps the shop item passed to Apply and exposes it as Data.
 */
using Melvorio.Unlocks;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio {
	public class ShopListItem : MonoBehaviour {
		public IShopItem Data { get; private set; }
		public void Apply(IShopItem item, System.Action<ShopListItem> onClick) {
			this.Data = item;
		}
	}
}

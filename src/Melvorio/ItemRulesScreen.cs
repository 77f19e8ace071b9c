/*
 * Lets the player choose which items are enabled and how often they appear. MenuOpen takes the
 * config from the Data that Show stored under DataKey, or from the current game start script when
 * no Data is present. Setup copies that config into currCfg, builds one row per metadata item and
 * places the rows in three layout groups. Row toggles, the frequency control and the toggle-all
 * action all edit currCfg and set changed. Done either resolves the job from Show or, when the
 * screen was opened without one, writes the config back to the game setup only if something
 * changed, then goes back.
 */
using System;
using System.Collections.Generic;
using Quatevik.Async;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
	public class ItemRulesScreen : MenuUpdatable
	{

		/// <summary>
		/// Show writes under this key, and MenuOpen reads it and then clears it.
		/// </summary>
		public const string DataKey = "rulesscreendata";

		// 1 value is to be returned or not

		public class Data
		{
			public GameModeSetup.ItemConfig itemCfg;
			
			public Data(GameModeSetup.ItemConfig itemCfg)
			{
				this.itemCfg = itemCfg;
			}
		}

		public struct Result
		{
			public GameModeSetup.ItemConfig       itemCfg;
			public bool changed;
	
			public Result	(GameModeSetup.ItemConfig items, bool changed)
			{
				this.itemCfg = items;
				this.changed = changed;
			}
		}

		[SerializeField]
		ItemRulesListItem _listItem;
		[SerializeField]
		MenuIntSource     _itemFrequency;
		[SerializeField]
		MenuActionFunc    _toggleAll;
		[SerializeField]
		GameMetaData      _metadata;
		[SerializeField]
		MenuActionFunc    _onDone;
        [SerializeField]
        HorizontalLayoutGroup row1;
        [SerializeField]
        HorizontalLayoutGroup row2;
        [SerializeField]
        HorizontalLayoutGroup row3;
		[SerializeField]
		int maxRowItemsAmount;

		GameModeSetup.ItemConfig currCfg;
		MenuSharedState     currState;
		MenuSystem          currSys;
		/// <summary>
		/// Set only by the switch callback in Show, so it stays null when the screen is opened some
		/// other way; Done and GotInvite null it before settling it.
		/// </summary>
		JobTag<Result>      jobTag;

		private InvitesDelegateListener.Tag invitesTag;

		bool changed;
		
		// State
		bool allToggleState;

		#region Implementation of IMenuUpdatable

		readonly List<ItemRulesListItem> listItems = new List<ItemRulesListItem>();


		// set the item config

		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
		{
			changed = false;
			currState = sharedState;
			currSys = sys;

			invitesTag = InvitesDelegateListener.Activate(gameObject, null, GotInvite);

			// get config out from shared state
			var data = sharedState.GetData(DataKey) as Data;
			if (data != null) {
				// Cleared so that a later open without Show falls back to the game setup config.
				sharedState.ClearData(DataKey);
				Setup(data.itemCfg);
			} else {
				// default: fetch from current game state
				var gmd = sharedState.retrieveGameStartScript();
				Setup(gmd.modesetup.itemCfg);
			}
		}

		public override void MenuClose() {
			if (invitesTag != null)
				invitesTag.Clear();
		}

		void GotInvite(MainInvitesListener.Invite invite) {
			Debug.Log("ItemRulesScreen got invite; clear online data");
			
			OnlineLobbyContent.ClearData(currSys.sharedState);

			// The field is copied and nulled before the rejection, so a later Done no longer
			// resolves this job.
			var tag = jobTag;
			jobTag = null;
			if (tag != null)
				tag.Reject(new SystemCancelException("Invite cancel"));
			invite.Join();
		}
		#endregion
		
		// behaviour
		
		void Done(object ctx)
		{
			if (jobTag != null) {
				var tag = jobTag;
				jobTag = null;
				tag.Resolve(new Result(currCfg, changed));
			} else {
				// With no caller waiting, the edited config only reaches the game setup here.
				if (changed) {
					// send value in any case...
					currState.retrieveGameStartScript().modesetup.itemCfg = currCfg;
				}
				currSys.RequestBack();
			}
		}

		/// <summary>
		/// Takes the config by ref so that the change lands in the caller's variable, here currCfg.
		/// </summary>
		private static void SetItemActive(GameModeSetup.Items item, ref GameModeSetup.ItemConfig cfg, bool active)
		{
			cfg.SetItem((int)item, active);
		}

		private static bool IsItemActive(GameModeSetup.Items item, GameModeSetup.ItemConfig cfg)
		{
			return cfg.GetItem((int)item);
		}
		
		private void ToggleItem(ItemRulesListItem item, bool active)
		{
			SetItemActive(item.CurrItem.item, ref currCfg, active);
			changed = true;
		}

		private void SetFrequency(int value)
		{
			currCfg.frequency = value;
			changed = true;
		}

		// toggle all items
		void ToggleAll(object ctx)
		{
			// Rows whose config differs from the new state go through their onToggle (ToggleItem),
			// which updates currCfg and changed; only rows whose GameObject is active also get
			// their toggle control set.
			allToggleState = !allToggleState;

			foreach (var item in listItems)
			{
				if (IsItemActive(item.CurrItem.item, currCfg) != allToggleState)
				{
					item.onToggle(item, allToggleState);
				} 
				
				// only if active
				if (item.gameObject.activeSelf)
					item.SetActive(allToggleState);
			}
		}


		/// Setup
		
		struct ListItemData
		{
			public ItemMetaData.Item item;
	
			public ListItemData(ItemMetaData.Item item)
			{
				this.item = item;
			}
		}

		void Setup(GameModeSetup.ItemConfig items)
		{
			currCfg = items;

			var itemList = new List<ListItemData>();
			foreach (var item in _metadata.itemMeta.items)
				itemList.Add(new ListItemData(item));

			int activeCnt = 0;
	
			// The template row is hidden before the pool of rows is built from it.
			_listItem.gameObject.SetActive(false);
			ArrayUtility.MapComponentPool(_listItem, listItems, itemList, 
				(item, data) =>
				{
					if (items.GetItem((int)data.item.item))
						++activeCnt;
					item.Apply(data.item, IsItemActive(data.item.item, items), ToggleItem);
				},
				null);
	
			_itemFrequency.PushAndRegister(items.frequency, SetFrequency);

			// True when more than half the items start active. With 5 of 8 active, 10 > 8 gives
			// true, so the next toggle-all turns everything off. With 4 of 8 active, 8 > 8 is
			// false, so it turns everything on.
			allToggleState = activeCnt * 2 > itemList.Count;
			_toggleAll.Func = ToggleAll;

			if (_onDone != null) {
				_onDone.Func = Done;
			}

			OrganizeItems();
		}

		/// <summary>
		/// Each row goes into row1 or row2 while that group has fewer than maxRowItemsAmount
		/// children, and otherwise into row3, which has no limit. With a limit of 4 and 10 rows on
		/// empty groups, the groups get 4, 4 and 2.
		/// </summary>
		void OrganizeItems()
		{
			foreach (var item in listItems)
			{
				GameObject instanceItem = item.gameObject;
				HorizontalLayoutGroup parent = row3;
				
				if(row1.transform.childCount < maxRowItemsAmount)
				{
					parent = row1;
				}
				else if (row2.transform.childCount < maxRowItemsAmount)
				{
					parent = row2;
				}
				
				instanceItem.transform.SetParent(parent.transform, false);
				// The position is reset after reparenting so that the layout group places the row.
				instanceItem.transform.localPosition = Vector2.zero;
			}
		}

		/// API
		public static Job<Result> Show(MenuSystem sys, GameModeSetup.ItemConfig itemCfg)
		{
			// The Data is stored before the switch so that MenuOpen finds it; the switch callback
			// hands the tag to the new screen so Done can resolve it.
			var tag = new JobTag<Result> ();

			sys.sharedState.StoreData (DataKey, new Data (itemCfg));

			sys.RequestSwitchScreen ("itemrules", (ms) => 
				ms.GetComponent<ItemRulesScreen >().jobTag = tag, true, false);
			
			return tag.Job;
		}
	}
}

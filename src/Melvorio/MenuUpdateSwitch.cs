/*
 * Keeps one child of a list as the focused one. Only that child gets state updates, while every
 * child gets open and visual updates. The index may come from a remembered menu position or from
 * an optional MenuIntSource, and changes are pushed back to that source. An index outside the list
 * leaves no child focused.
 */
using UnityEngine;

namespace Melvorio
{
	public class MenuUpdateSwitch : MenuUpdatable
	{
		[SerializeField]
		int updIndex;
		[SerializeField]
		MenuIntSource intSource;

		public MenuUpdatable[] update;

		public bool rememberPosition;
		public string positionId;
		public int positionDefault;

		MenuValueSource<int>.Tag srcTag;

        public int CurrentFocus => updIndex;

		public override void MenuOpen(MenuSharedState sharedState)
		{
			if (rememberPosition)
			{
				updIndex = sharedState.RetrieveMenuPosition(positionId, positionDefault);
			}
			// When a source is present, its value overrides any remembered position.
			if (intSource != null)
			{
				updIndex = intSource.CurrentValue;
				// The listener is registered only once, even though the menu can be opened many
				// times.
				if (srcTag == null)
				{
					srcTag = intSource.RegisterListener(SourceChanged);
				}
			}
			for (int i = 0; i < update.Length; i++)
			{
				update[i].MenuOpen(sharedState);
			}
			if (updIndex >= 0 && updIndex < update.Length)
			{
				update[updIndex].OnFocus();
			}
		}

		/// <summary>
		/// The remembered position is stored only for changes made here, not for changes that come
		/// from the source.
		/// </summary>
		public void SetFocus(int index, MenuSharedState sharedState)
		{
			if (index == updIndex)
				return;
			if (rememberPosition)
			{
				sharedState.StoreMenuPosition(positionId, index);
			}
			DoUpdateValue(index);
			if (srcTag != null)
			{
				// The change is pushed to the source so that other listeners see the new index.
				srcTag.PushChange(index);
			}
		}

		void DoUpdateValue(int newValue)
		{
			if (updIndex >= 0 && updIndex < update.Length)
			{
				update[updIndex].LoseFocus();
			}
			updIndex = newValue;
			if (updIndex >= 0 && updIndex < update.Length)
			{
				update[updIndex].OnFocus();
			}
		}

		public override void MenuStateUpdate(MenuSystem.UpdContext upd)
		{
			if (updIndex >= 0 && updIndex < update.Length)
			{
				update[updIndex].MenuStateUpdate(upd);
			}
		}

		public override void MenuVisUpdate(MenuSharedState sharedState)
		{
			// Every child, focused or not, keeps its visuals updated.
			for (int i = 0; i < update.Length; i++)
			{
				update[i].MenuVisUpdate(sharedState);
			}
			base.MenuVisUpdate(sharedState);
		}

		void SourceChanged(int newValue)
		{
			DoUpdateValue(newValue);
		}
	}
}

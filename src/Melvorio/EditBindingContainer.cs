/*
 * Shows one action's localized label and its bound button icon, and sets up a remap catcher whose
 * captured string is passed back along with this container. Apply sets everything up; UpdateSlot
 * can be re-run alone to refresh the visuals.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
	public class EditBindingContainer : MonoBehaviour
	{
		[SerializeField]
		private TMP_Text buttonText;

		[SerializeField]
		private RawImage buttonImg;

		[SerializeField]
		private MenuRemapCatcher catcher;

		public ControlBindingList ctrlList { get; set; }

		public void Apply(ControlBindingList binding, GameController ctrl, Action<string, EditBindingContainer> onSelect)
		{
			// The wrapper adds this container so the caller knows which row caught the input.
			catcher.Setup(ctrl, delegate(string str)
			{
				onSelect(str, this);
			});
			UpdateSlot(binding, ctrl);
			ctrlList = binding;
		}

		public void UpdateSlot(ControlBindingList binding, GameController ctrl)
		{
			// For example, an action named Jump gives the key "action_jump".
			buttonText.text = Localization.GetText("action_" + binding.action.ToString().ToLower());
			if (binding.slots.Count > 0)
			{
				buttonImg.enabled = true;
				// Only the last slot in the list is pictured.
				buttonImg.texture = MenuSystem.CurrentSystem.buttonGraphics.GetSpecificButton(ctrl.type, binding.slots[binding.slots.Count - 1], ctrl.ControllerSubType());
			}
			else
			{
				// With no slots the image is hidden rather than keeping an old texture.
				buttonImg.enabled = false;
			}
		}
	}
}

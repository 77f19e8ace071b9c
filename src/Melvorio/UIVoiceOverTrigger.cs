/*
 * When its menu opens, plays a voice-over through GameVOSystem, either as a direct sound or as a
 * named event, depending on triggerType.
 */
namespace Melvorio {
	using UnityEngine;

	public class UIVoiceOverTrigger : MenuUpdatable {
		public enum TriggerType {
			SimpleSound,
			Event
		};

		[Space(15)]
		[Header("Trigger params")]
		[SerializeField] TriggerType triggerType;
		[SerializeField] string _soundId;
		
		public override void MenuOpen(MenuSharedState sharedState) {
			PlaySound();
		}

		public void PlaySound()
		{
			// An empty id only logs an error and plays nothing.
			if (string.IsNullOrEmpty(_soundId)) {
				Debug.LogError("No sound id assigned");
				return;
			}
			
			switch (triggerType)
			{
				case TriggerType.SimpleSound:
					GameVOSystem.Instance.PlaySound(_soundId);
					break;
				case TriggerType.Event:
					GameVOSystem.Instance.EventsHandler.Invoke(_soundId, 0);
					break;
			}
		}
	}
}

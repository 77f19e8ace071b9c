/*
 * When its menu opens, starts the serialized musicId track, or an override id if one is passed. It
 * makes no call when both ids are empty or that track is already playing.
 */
namespace Melvorio {
	using UnityEngine;

	public class MusicChanger : MenuUpdatable {
		[SerializeField] string musicId;

		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
			StartMusic("");
		}

		public void StartMusic(string newMusicId = "") {
			string id = musicId;
			if (!string.IsNullOrEmpty(newMusicId)) {
				id = newMusicId;
			}
			if (string.IsNullOrEmpty(id))
				return;
			
			if (GameMusicSystem.TryGetInstance(out GameMusicSystem instance) && instance.CurrentMusicID != id) {
				instance.StartMusic(id);
			}
		}
	}
}

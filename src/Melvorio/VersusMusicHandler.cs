/*
 * On Start, marks the stage load as unfinished and starts the versus music unless it is already
 * playing. When destroyed, it reports the stage as loaded to GameMusicSystem.
 */
using UnityEngine;
using Melvorio;

namespace Melvorio {
	public class VersusMusicHandler : MonoBehaviour {
		public string musicId = "Versus";
		
		private void Start() {
			if (string.IsNullOrEmpty(musicId))
				return;
			
			if (GameMusicSystem.TryGetInstance(out GameMusicSystem instance)) {
				instance.stageLoadFinished = false;
				if (instance.CurrentMusicID != musicId) {
					instance.StartMusic(musicId);
				}
			}
		}

		private void OnDestroy() {
			if (GameMusicSystem.TryGetInstance(out GameMusicSystem instance)) {
				instance.OnStageLoaded();
			}
		}
	}
}

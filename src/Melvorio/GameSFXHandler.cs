/*
 * Maps the bank's string ids to dense integer ids and plays sounds together with their layered
 * chains. Each played handle is logged with its frame and source, so sounds from a given frame
 * onward can be interrupted and old records pruned.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Melvorio
{
	[System.Serializable]
	public class GameSFXHandler
	{
		public GameSFXBank sfx;
		private int sfxCount;
		
		[System.NonSerialized]
		public bool mute;
		[System.NonSerialized]
		public bool blockDuplicateSource;
		
		private Dictionary<string, int> sfxIdDict = new Dictionary<string, int>();
		private List<GameSFX> sfxList = new List<GameSFX>();
		
		private List<PlayedSound> playedSounds = new List<PlayedSound>();
		public struct PlayedSound {
			public int frame;
			public uint handle;
			public int source;
		}
		
		public void Prepare() {
			sfxCount = 0;
			sfxIdDict.Clear();
			sfxList.Clear();
			
			var entries = sfx.entries;
			for (int i=0; i<entries.Length; i++) {
				int fnek;
				// A repeated id keeps its first index and takes the later entry's sound, so ids
				// stay dense from 0 to sfxCount-1.
				if (sfxIdDict.TryGetValue(entries[i].id, out fnek)) {
					sfxList[fnek] = entries[i].sfx;
				} else {
					sfxIdDict[entries[i].id] = sfxCount++;
					sfxList.Add(entries[i].sfx);
				}
			}
		}
		
		public void DestroyCleanup() {
			sfxCount = 0;
			sfxIdDict.Clear();
			sfxList.Clear();
			playedSounds.Clear();
		}
		
		public int GetSFXId(string id) {
			int sfxId;
			if (sfxIdDict.TryGetValue(id, out sfxId)) {
				return sfxId;
			} else return -1;
		}
		
		public void PlaySFX(int id, int frame) {
			// This also ignores the -1 that GetSFXId returns for unknown names.
			if (id < 0 || id >= sfxCount) {return;}
			var effx = sfxList[id];
			PlaySFX(effx, frame);
		}
		
		public void MovePlayedSounds(GameSFXHandler to_here) {
			to_here.playedSounds.AddRange(playedSounds);
			playedSounds.Clear();
		}
		
		public void PlaySFX(GameSFX sfx, int frame) {
			PlaySFX(sfx, frame, null, 0f);
		}
		
		public void PlaySFX(GameSFX sfx, int frame, GameAgent agent) {
			PlaySFX(sfx, frame, agent, 0f);
		}
		
		public void PlaySFX(GameSFX sfx, int frame, GameAgent agent, float delay) {
			if (mute) {return;}
			int hasher = sfx.GetHashCode();
			if (blockDuplicateSource) {
				for (int i=playedSounds.Count-1; i>-1; i--) {
					if (playedSounds[i].source == hasher) {
						return;
					}
				}
			}
			
			// Every layer reached through layeredSound plays with the same agent and delay and is
			// logged under the first sound's hash, so the duplicate check matches the whole chain.
			do {
				var hndle = sfx.Play(agent, delay);
				sfx = sfx.layeredSound;
				playedSounds.Add(new PlayedSound{frame = frame, handle = hndle, source = hasher});
			} while (sfx != null);
		}
		
		public void StopSoundsAfterFrame(int frame) {
			var soundsystem = GameSound.Instance;
			for (int i=playedSounds.Count-1; i>-1; i--) {
				var hndle = playedSounds[i];
				if (hndle.frame >= frame) {
					soundsystem.Interrupt(hndle.handle);
					playedSounds.RemoveAt(i);
				}
			}
		}
		
		/// <summary>
		/// Keeps the last 12 frames of records: at frame 100, anything before frame 88 is dropped.
		/// </summary>
		public void CleanPlayedSounds(int frame) {
			for (int i=playedSounds.Count-1; i>-1; i--) {
				if (playedSounds[i].frame < frame - 12) {
					playedSounds.RemoveAt(i);
				}
			}
		}
		
		public void RemovePlayedSoundsBeforeFrame(int frame) {
			for (int i=playedSounds.Count-1; i>-1; i--) {
				if (playedSounds[i].frame < frame) {
					playedSounds.RemoveAt(i);
				}
			}
		}
	}
}

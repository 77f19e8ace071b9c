/*
 * Gives an agent named sound effects and sound timelines. PrepareSFX merges the banks layer by
 * layer into index lists; callers look up an index by name, then play by index. UpdateSFXTimelines
 * advances each playing timeline and fires the events it passed through PlaySFX.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Melvorio;

namespace Melvorio
{
	public class GameAgentSFX : AttachedGameAgent
	{
		[SerializeField]
		private GameSFXBank[] sfxLayers;

		/// <summary>
		/// Maps an id string to its slot in sfxList, and sfxCount stays equal to that list's
		/// length.
		/// </summary>
		private Dictionary<string, int> sfxIdDict = new Dictionary<string, int>();

		private List<GameSFX> sfxList = new List<GameSFX>();

		private int sfxCount;

		[SerializeField]
		private SFXTimelineBank[] sfxTimelineLayers;

		private Dictionary<string, int> sfxTimelineIdDict = new Dictionary<string, int>();

		private List<SFXTimeline> sfxTimelineList = new List<SFXTimeline>();

		private int sfxTimelineCount;

		public struct SFXTimelinePlayback
		{
			public int id;

			public SFXTimeline timeline;

			public float elapsedMilliseconds;

			public float rate;

			public bool loop;
		}

		private List<SFXTimelinePlayback> playingTimelines = new List<SFXTimelinePlayback>();

		/// <summary>
		/// Writes one line per playing timeline as "SFX timeline: &lt;id&gt; &lt;rounded ms&gt;".
		/// Trim drops the final line break, and with nothing playing the result is empty.
		/// </summary>
		public string InspectPlayingTimelines()
		{
			StringBuilder stringBuilder = new StringBuilder();
			int count = playingTimelines.Count;
			for (int i = 0; i < count; i++)
			{
				SFXTimelinePlayback sFXTimelinePlayback = playingTimelines[i];
				stringBuilder.Append("SFX timeline: ");
				stringBuilder.Append(sFXTimelinePlayback.id);
				stringBuilder.Append(' ');
				stringBuilder.Append(Mathf.RoundToInt(sFXTimelinePlayback.elapsedMilliseconds));
				stringBuilder.AppendLine();
			}
			return stringBuilder.ToString().Trim();
		}

		public void PrepareSFX()
		{
			sfxCount = 0;
			sfxIdDict.Clear();
			sfxList.Clear();
			GameSFXBank[] array = sfxLayers;
			foreach (GameSFXBank gameSFXBank in array)
			{
				GameSFXBank.SFXEntry[] entries = gameSFXBank.entries;
				for (int j = 0; j < entries.Length; j++)
				{
					GameSFXBank.SFXEntry sFXEntry = entries[j];
					int value;
					// Example: if layers 0 and 1 both define "hit", the index from layer 0 is kept
					// and its slot holds the sound from layer 1.
					if (sfxIdDict.TryGetValue(sFXEntry.id, out value))
					{
						sfxList[value] = sFXEntry.sfx;
						continue;
					}
					sfxIdDict[sFXEntry.id] = sfxCount;
					sfxCount++;
					sfxList.Add(sFXEntry.sfx);
				}
			}
			sfxTimelineCount = 0;
			sfxTimelineIdDict.Clear();
			sfxTimelineList.Clear();
			SFXTimelineBank[] array2 = sfxTimelineLayers;
			for (int k = 0; k < array2.Length; k++)
			{
				SFXTimelineBank.TLID[] entries2 = array2[k].entries;
				for (int l = 0; l < entries2.Length; l++)
				{
					SFXTimelineBank.TLID tLID = entries2[l];
					int value2;
					if (sfxTimelineIdDict.TryGetValue(tLID.id, out value2))
					{
						sfxTimelineList[value2] = tLID.timeline;
						continue;
					}
					sfxTimelineIdDict[tLID.id] = sfxTimelineCount;
					sfxTimelineCount++;
					sfxTimelineList.Add(tLID.timeline);
				}
			}
			playingTimelines.Clear();
		}

		public void DestroyCleanUp()
		{
			sfxCount = 0;
			sfxIdDict.Clear();
			sfxList.Clear();
			sfxTimelineCount = 0;
			sfxTimelineIdDict.Clear();
			sfxTimelineList.Clear();
			playingTimelines.Clear();
		}

		/// <summary>
		/// Copies the playback records by value, while their timeline objects stay shared.
		/// </summary>
		public void CopyState(GameAgentSFX other)
		{
			playingTimelines.Clear();
			playingTimelines.AddRange(other.playingTimelines);
		}

		/// <summary>
		/// Returns -1 for an unknown id; the play methods ignore -1, so an unknown name plays
		/// nothing.
		/// </summary>
		public int GetSFXId(string id)
		{
			if (sfxIdDict.TryGetValue(id, out int value))
			{
				return value;
			}
			return -1;
		}

		public GameSFX GetSFX(int id)
		{
			if (id < 0 || id >= sfxCount)
			{
				return null;
			}
			return sfxList[id];
		}

		public void PlaySFX(int id)
		{
			if (id >= 0 && id < sfxCount)
			{
				GameSFX sfx = sfxList[id];
				// Plays at one less than context.NextFrameIndex, attributed to this agent.
				context.sfxhandler.PlaySFX(sfx, context.NextFrameIndex - 1, agent);
			}
		}

		public void PlaySFX(int id, float delay)
		{
			if (id >= 0 && id < sfxCount)
			{
				GameSFX sfx = sfxList[id];
				context.sfxhandler.PlaySFX(sfx, context.NextFrameIndex - 1, agent, delay);
			}
		}

		public void InterruptSFX()
		{
			GameSound.Instance.Interrupt(agent);
		}

		public void ClearTimelinePlayback()
		{
			playingTimelines.Clear();
		}

		public int GetTimelineId(string id)
		{
			if (sfxTimelineIdDict.TryGetValue(id, out int value))
			{
				return value;
			}
			return -1;
		}

		/// <summary>
		/// A timeline that is already playing restarts from 0 with the new rate and loop instead of
		/// being added again.
		/// </summary>
		public void PlaySFXTimeline(int id, float rate, bool loop)
		{
			if (id < 0 || id >= sfxTimelineCount)
			{
				return;
			}
			for (int num = playingTimelines.Count - 1; num > -1; num--)
			{
				SFXTimelinePlayback value = playingTimelines[num];
				if (value.id == id)
				{
					value.rate = rate;
					value.loop = loop;
					value.elapsedMilliseconds = 0f;
					playingTimelines[num] = value;
					return;
				}
			}
			SFXTimelinePlayback item = default(SFXTimelinePlayback);
			item.id = id;
			item.timeline = sfxTimelineList[id];
			item.rate = rate;
			item.loop = loop;
			playingTimelines.Add(item);
		}

		/// <summary>
		/// Affects only the last matching record, and does nothing if the timeline is not playing.
		/// </summary>
		public void SetSFXTimelineRate(int id, float rate)
		{
			if (id < 0 || id >= sfxTimelineCount)
			{
				return;
			}
			for (int num = playingTimelines.Count - 1; num > -1; num--)
			{
				SFXTimelinePlayback value = playingTimelines[num];
				if (value.id == id)
				{
					value.rate = rate;
					playingTimelines[num] = value;
					break;
				}
			}
		}

		public void SetSFXTimelinePosition(int id, float milliSecond)
		{
			if (id < 0 || id >= sfxTimelineCount)
			{
				return;
			}
			for (int num = playingTimelines.Count - 1; num > -1; num--)
			{
				SFXTimelinePlayback value = playingTimelines[num];
				if (value.id == id)
				{
					value.elapsedMilliseconds = milliSecond;
					playingTimelines[num] = value;
					break;
				}
			}
		}

		public void UpdateSFXTimelines()
		{
			float num = agent.state_dt_f * 1000f;
			// Walks backward so that finished timelines can be removed in place.
			for (int num2 = playingTimelines.Count - 1; num2 > -1; num2--)
			{
				SFXTimelinePlayback value = playingTimelines[num2];
				float num3 = value.elapsedMilliseconds;
				float elapsedMilliseconds = (value.elapsedMilliseconds = num3 + num * value.rate);
				SFXTimeline.PlaySFX[] timeline = value.timeline.timeline;
				foreach (SFXTimeline.PlaySFX playSFX in timeline)
				{
					// Fires events in the span from the old position up to but not including the
					// new one. The delay is the event time minus the new position, in seconds, so
					// it is negative. Example: from 100 to 116.7 ms, an event at 110 gets a delay
					// of about -0.0067.
					if (playSFX.atMillisecond >= num3 && playSFX.atMillisecond < elapsedMilliseconds)
					{
						PlaySFX(GetSFXId(playSFX.sfxid), (playSFX.atMillisecond - elapsedMilliseconds) * 0.001f);
					}
				}
				// A looping timeline wraps back by one length and fires events from 0 up to the
				// wrapped position. Example: length 1000, moving 990 to 1006.7, wraps to 6.7. A
				// non-looping timeline is removed instead.
				if (value.elapsedMilliseconds > value.timeline.lengthMilliseconds)
				{
					if (value.loop)
					{
						value.elapsedMilliseconds -= value.timeline.lengthMilliseconds;
						num3 = 0f;
						elapsedMilliseconds = value.elapsedMilliseconds;
						timeline = value.timeline.timeline;
						for (int i = 0; i < timeline.Length; i++)
						{
							SFXTimeline.PlaySFX playSFX2 = timeline[i];
							if (playSFX2.atMillisecond >= num3 && playSFX2.atMillisecond < elapsedMilliseconds)
							{
								PlaySFX(GetSFXId(playSFX2.sfxid), (playSFX2.atMillisecond - elapsedMilliseconds) * 0.001f);
							}
						}
						playingTimelines[num2] = value;
					}
					else
					{
						playingTimelines.RemoveAt(num2);
					}
				}
				else
				{
					playingTimelines[num2] = value;
				}
			}
		}
	}
}

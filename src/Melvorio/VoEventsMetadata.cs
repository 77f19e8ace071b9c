/*
 * Editor-creatable asset listing voice-over events in three arrays by kind, merged on first access
 * into a single lookup keyed by event id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	[CreateAssetMenu(fileName = "GameVoiceOverEventsMetadata", menuName = "ScriptableObjects/VoiceOver/VoiceOverEventsMetadata", order = 1)]
	public class VoEventsMetadata : ScriptableObject
	{
		public DefaultVoiceOverEvent[] oneClipEvents;

		public VoiceOverRandomClipEvent[] randomClipEvents;

		public VoiceOverConcatenatedClipsEvent[] concatenatedClipsEvents;

		private Dictionary<string, BaseVoiceOverEvent> _eventsDict;

		public Dictionary<string, BaseVoiceOverEvent> EventsDict
		{
			get
			{
				// Built once and cached, so changes to the arrays after the first read do not show
				// up in the lookup.
				if (_eventsDict == null)
				{
					_eventsDict = new Dictionary<string, BaseVoiceOverEvent>();
					for (int i = 0; i < oneClipEvents.Length; i++)
					{
						// Dictionary.Add throws on a repeated id, including the same id in two
						// different arrays, and throws on a null id.
						_eventsDict.Add(oneClipEvents[i].id, oneClipEvents[i]);
					}
					for (int j = 0; j < randomClipEvents.Length; j++)
					{
						_eventsDict.Add(randomClipEvents[j].id, randomClipEvents[j]);
					}
					for (int k = 0; k < concatenatedClipsEvents.Length; k++)
					{
						_eventsDict.Add(concatenatedClipsEvents[k].id, concatenatedClipsEvents[k]);
					}
				}
				return _eventsDict;
			}
		}
	}
}

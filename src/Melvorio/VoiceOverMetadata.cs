/*
 * Defines a voice-over entry with an id, a resource path and a hidden serialized numeric id. It
 * also defines an editor-creatable asset that groups these entries into seven category arrays. The
 * asset merges all seven arrays into one lookup by id the first time Items is read, and keeps that
 * lookup cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	[Serializable]
	public class VoiceOverItem
	{
		/// <summary>
		/// Saved with the asset but hidden in the inspector; code reads and writes it through
		/// NumericId.
		/// </summary>
		[SerializeField]
		[HideInInspector]
		private int _numericId;

		public string id;

		public string resPath;

		public int NumericId
		{
			get
			{
				return _numericId;
			}
			set
			{
				_numericId = value;
			}
		}
	}

	[CreateAssetMenu(fileName = "GameVoiceOverMetaData", menuName = "ScriptableObjects/VoiceOver/VoiceOverMetadata", order = 1)]
	public class VoiceOverMetaData : ScriptableObject
	{
		public VoiceOverItem[] battleElements;

		public VoiceOverItem[] battleItemElements;

		public VoiceOverItem[] characterElements;

		public VoiceOverItem[] menusElements;

		public VoiceOverItem[] shopElements;

		public VoiceOverItem[] titleScreenElements;

		public VoiceOverItem[] stageElements;

		private Dictionary<string, VoiceOverItem> items;

		public Dictionary<string, VoiceOverItem> Items
		{
			get
			{
				// Built lazily and cached, so a later change to the arrays is not picked up.
				if (items == null)
				{
					items = new Dictionary<string, VoiceOverItem>();
					// Ids must be unique across all seven arrays. Add throws on a repeat, so an id
					// present in both menusElements and shopElements makes the first read fail
					// partway, and items is then already non-null but incomplete for later reads.
					for (int i = 0; i < battleElements.Length; i++)
					{
						items.Add(battleElements[i].id, battleElements[i]);
					}
					for (int j = 0; j < battleItemElements.Length; j++)
					{
						items.Add(battleItemElements[j].id, battleItemElements[j]);
					}
					for (int k = 0; k < characterElements.Length; k++)
					{
						items.Add(characterElements[k].id, characterElements[k]);
					}
					for (int l = 0; l < menusElements.Length; l++)
					{
						items.Add(menusElements[l].id, menusElements[l]);
					}
					for (int m = 0; m < shopElements.Length; m++)
					{
						items.Add(shopElements[m].id, shopElements[m]);
					}
					for (int n = 0; n < titleScreenElements.Length; n++)
					{
						items.Add(titleScreenElements[n].id, titleScreenElements[n]);
					}
					for (int num = 0; num < stageElements.Length; num++)
					{
						items.Add(stageElements[num].id, stageElements[num]);
					}
				}
				return items;
			}
		}
	}
}

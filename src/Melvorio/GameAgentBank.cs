using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	[Serializable]
	public class GameAgentBankBank
	{
		/// <summary>
		/// Built lazily on first access from the serialized banks array; later edits to that array
		/// are not reflected once the dictionary exists.
		/// </summary>
		private Dictionary<string,GameAgentBank> _banks;
		public Dictionary<string,GameAgentBank> Banks
		{
			get
			{
				if(_banks == null)
				{
					_banks = new Dictionary<string, GameAgentBank>();
					for(int index = 0; index < banks.Length; index += 1)
					{
						// Dictionary.Add throws on a repeated id, so every id in banks must be
						// unique.
						_banks.Add(banks[index].id, banks[index].bank);
					}
				}
				return _banks;
			}
		}
		[Serializable]
		public class IdBank
		{
			public string id;
			public GameAgentBank bank;
		}
		public GameAgentBankBank.IdBank[] banks;
	}

	[CreateAssetMenu(fileName="GameAgentBank", menuName="ScriptableObjects/GameAgentBank", order=1)]
	public class GameAgentBank : ScriptableObject
	{	
		[Serializable]
		public class IdAgent
		{
			public string id;
			public GameAgent ga;
		}

		[HideInInspector]
		public GameAgentBank.IdAgent[] ags;

		/// <summary>
		/// Filled once from ags on first read of Gas; a repeated id in ags throws during that first
		/// read.
		/// </summary>
		private Dictionary<string,GameAgent> _gas;
		public Dictionary<string, GameAgent> Gas
		{
			get
			{
				if(_gas == null)
				{
					_gas = new Dictionary<string, GameAgent>();
					for(int index = 0; index < ags.Length; index += 1)
					{
						_gas.Add(ags[index].id, ags[index].ga);
					}
				}
				return _gas;
			}
		}
	}

	/// <summary>
	/// Meant to be an "extra prepare" required step for agents like stages.
	/// Agents that are likely to exist within the entire race of a game
	/// run in a loading state, which are essentially "off" and do not provide
	/// the context for a game instance, are candidates for this component.
	/// </summary>
	public class GameAgentReady : MonoBehaviour
	{
		public virtual bool Ready()
		{
			return true;
		}
	}
}

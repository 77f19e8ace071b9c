/*
 * Editor-creatable asset describing an arcade run: the player's stock count, a sequence of
 * challenge nodes with CPU, stock and item settings, and a list of completion unlock key strings.
 */
using System;
using UnityEngine;

namespace Melvorio
{
	[CreateAssetMenu(fileName = "ArcadeSeries", menuName = "ScriptableObjects/Arcade/ArcadeSeries", order = 1)]
	public class ArcadeSeries : ScriptableObject
	{
		[Serializable]
		public class Challenge
		{
			public ArcadeMatch match;

			public bool randomizeOpponent;

			public bool randomizeStage;
		}

		[Serializable]
		public class MatchChallenge
		{
			public int baseOpponentCPULevel;

			public int baseOpponentStocks;

			public bool randomizeItems;

			public int minItemFrequency;

			public int maxItemFrequency;

			public int pickItems;

			public GameModeSetup.Items[] possibleItems;
		}

		[Serializable]
		public class ChallengeNode
		{
			public MatchChallenge challenge0;

			public bool CHOICE;

			public MatchChallenge challenge1;
		}

		public int playerStocks;

		/// <summary>
		/// Still serialized with the asset but hidden in the inspector, unlike challengeNodes.
		/// </summary>
		[HideInInspector]
		public Challenge[] challenges;

		public ChallengeNode[] challengeNodes;

		public string[] completeUnlockKeys;
	}
}

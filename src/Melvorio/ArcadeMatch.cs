/*
 * Editor-creatable asset describing one arcade fight: the player's and opponent's character, skin,
 * colour and stocks, the opponent CPU level, the stage, the item setup and a dialogue asset.
 */
using UnityEngine;

namespace Melvorio
{
	[CreateAssetMenu(fileName = "ArcadeMatch", menuName = "ScriptableObjects/Arcade/ArcadeMatch", order = 1)]
	public class ArcadeMatch : ScriptableObject
	{
		public ArcadeDialogue dialogue;

		public string playerChar;

		public string playerSkin;

		public int playerColor;

		public int playerStocks;

		public string opponentChar;

		public string opponentSkin;

		public int opponentColor;

		public int opponentCPUlevel;

		public int opponentStocks;

		public string stage;

		public GameModeSetup.ItemConfig items;
	}
}

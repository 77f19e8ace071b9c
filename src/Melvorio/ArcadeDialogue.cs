/*
 * Editor-creatable data asset pairing a list of portrait resource paths with one dialogue script
 * text.
 */
using UnityEngine;

namespace Melvorio
{
	[CreateAssetMenu(fileName = "ArcadeDialogue", menuName = "ScriptableObjects/Arcade/ArcadeDialogue", order = 1)]
	public class ArcadeDialogue : ScriptableObject
	{
		public string[] resPortraitPaths;

		public TextAsset dialogueScript;
	}
}

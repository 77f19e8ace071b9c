/*
 * Holds one GamePhysicsSettings.Settings value as a ScriptableObject asset that can be created
 * from the editor menu.
 */
using UnityEngine;

namespace Melvorio
{
	[CreateAssetMenu(fileName = "GPSHolder", menuName = "ScriptableObjects/GPSHolder", order = 5)]
	public class GPSHolder : ScriptableObject
	{
		public GamePhysicsSettings.Settings settings;
	}
}

/*
 * Declares an empty class GameLoadAssets with no state or behaviour.
 */
using UnityEngine;

namespace Melvorio
{
	public class GameLoadAssets
	{
	}
}

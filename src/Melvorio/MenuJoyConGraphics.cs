/*
 * Serialized asset that maps menu button requests to controller textures for three layouts: both
 * halves together, the left half alone or the right half alone. Both lookups first pick the
 * layout's graphics set, then fall back to texDefault when nothing matches.
 */
using UnityEngine;

namespace Melvorio
{
	public class MenuJoyConGraphics : ScriptableObject
	{
		[SerializeField]
		MenuButtonGraphics.ControllerGraphics joyconsGraphics;

		[SerializeField]
		MenuButtonGraphics.ControllerGraphics joyconLeftGraphics;

		[SerializeField]
		MenuButtonGraphics.ControllerGraphics joyconRightGraphics;

		public Texture2D texDefault;

		/// <summary>
		/// Any value other than Left or Right uses the combined set.
		/// </summary>
		public enum JoyConStyle { Both, Left, Right }

		/// <summary>
		/// Request values not listed in the switch fall through to texDefault.
		/// </summary>
		public Texture2D GetButton( MenuButtonGraphics.RequestButton btn, JoyConStyle style )
		{
			var ctrl = joyconsGraphics;
			switch ( style )
			{
			case JoyConStyle.Left:
				ctrl = joyconLeftGraphics;
				break;
			case JoyConStyle.Right:
				ctrl = joyconRightGraphics;
				break;
			}
				
			switch ( btn )
			{
			case MenuButtonGraphics.RequestButton.controller:	return ctrl.controllerAppearance;
			case MenuButtonGraphics.RequestButton.dpad:			return ctrl.menuButtons.MenuDpad;
			case MenuButtonGraphics.RequestButton.yes:			return ctrl.menuButtons.MenuYes;
			case MenuButtonGraphics.RequestButton.no:			return ctrl.menuButtons.MenuNo;
			case MenuButtonGraphics.RequestButton.start:		return ctrl.menuButtons.MenuStart;
			case MenuButtonGraphics.RequestButton.opt0:			return ctrl.menuButtons.MenuOpt0;
			case MenuButtonGraphics.RequestButton.opt1:			return ctrl.menuButtons.MenuOpt1;
			case MenuButtonGraphics.RequestButton.opt2:			return ctrl.menuButtons.MenuOpt2;
			case MenuButtonGraphics.RequestButton.opt3:			return ctrl.menuButtons.MenuOpt3;
			}
			// nothing fitting
			return texDefault;
		}
		/// <summary>
		/// Looks up a named button in the chosen set through that set's own GetSpecificButton,
		/// returning texDefault when it reports no match.
		/// </summary>
		public Texture2D GetSpecificButton( string btn, JoyConStyle style )
		{
			var ctrl = joyconsGraphics;
			switch ( style )
			{
			case JoyConStyle.Left:
				ctrl = joyconLeftGraphics;
				break;
			case JoyConStyle.Right:
				ctrl = joyconRightGraphics;
				break;
			}
			Texture2D tex;
			if ( ctrl.GetSpecificButton( btn, out tex ) )
				return tex;
			return texDefault;
		}
	}
}

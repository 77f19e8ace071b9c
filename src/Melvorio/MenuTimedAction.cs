/*
 * Runs _action once, _time seconds of unscaled time after the menu opens.
 */
using UnityEngine;

namespace Melvorio
{
	public class MenuTimedAction : MenuUpdatable 
	{
		[SerializeField]
		MenuAction _action;
		[SerializeField]
		float _time = 5f;
		float timer;

		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
		{
			timer = _time;
		}

		public override void MenuStateUpdate (MenuSystem.UpdContext upd)
		{
			timer -= Time.unscaledDeltaTime;
			if (timer <= 0f)
			{
                // Setting the timer to infinity stops it from firing again until MenuOpen resets
                // it.
                timer = float.PositiveInfinity;
				_action.Happen(upd);
			}
		}
    }
}

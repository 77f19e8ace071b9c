/*
 * On focus runs a configured MenuAction with a context built from the current MenuSystem and its
 * shared state; the system is looked up on first use and then cached.
 */
using UnityEngine;

namespace Melvorio
{

public class FocusSendAction : MenuFocusable
{
	[SerializeField]
	private MenuAction _action;

	private MenuSystem sys;

	public override void OnFocus()
	{
		if (_action == null)
		{
			Debug.LogWarning("No action set for FocusSendAction", this);
			return;
		}
		if (sys == null)
		{
			sys = MenuSystem.CurrentSystem;
		}
		_action.Happen(new MenuSystem.UpdContext(sys, sys.sharedState));
	}
}
}

/*
 * On focus shows the tip string in a MenuToolTip, falling back to MenuToolTip.Current when none is
 * assigned and keeping whatever it finds for later calls.
 */
using UnityEngine;

namespace Melvorio
{

public class FocusToolTip : MenuFocusable
{
	[SerializeField]
	private MenuToolTip _toolTip;

	[SerializeField]
	private string _tipStr;

	public override void OnFocus()
	{
		if (_toolTip == null)
		{
			_toolTip = MenuToolTip.Current;
			if (_toolTip == null)
			{
				// With no tooltip found, focus only logs a warning and shows nothing.
				Debug.LogWarning(name + ": No MenuToolTip object specified or found", this);
				return;
			}
		}
		_toolTip.ApplyTip(_tipStr);
	}
}
}

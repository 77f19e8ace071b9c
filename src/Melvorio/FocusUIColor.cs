/*
 * Sets a Graphic to the focus color while focused and restores the color it had the first time
 * either method ran.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{

public class FocusUIColor : MenuFocusable
{
	[SerializeField]
	private Graphic _target;

	[SerializeField]
	private Color _focusColor = Color.white;

	private Color baseColor;

	private bool isSetup;

	private void Setup()
	{
		if (!isSetup)
		{
			isSetup = true;
			// Captured once, lazily, so later calls don't record the focus color as the base.
			baseColor = _target.color;
		}
	}

	public override void OnFocus()
	{
		Setup();
		_target.color = _focusColor;
	}

	public override void LostFocus()
	{
		Setup();
		_target.color = baseColor;
	}
}
}

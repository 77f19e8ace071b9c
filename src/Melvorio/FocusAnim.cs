/*
 * Drives an Animator from menu focus changes. Gaining focus sets the optional bool true and fires
 * the focus trigger, and losing focus does the reverse; any parameter name left empty is skipped.
 */
using UnityEngine;

namespace Melvorio
{

public class FocusAnim : MenuFocusable
{
	[SerializeField]
	private Animator _anim;

	[SerializeField]
	private string _focusTrigger;

	[SerializeField]
	private string _unfocusTrigger;

	[SerializeField]
	private string _focusBool;

	public override void OnFocus()
	{
		if (!string.IsNullOrEmpty(_focusBool))
		{
			_anim.SetBool(_focusBool, value: true);
		}
		if (!string.IsNullOrEmpty(_unfocusTrigger))
		{
			// The opposite trigger is reset first, so an unfocus trigger still pending from a
			// quick focus flip isn't consumed after the focus one.
			_anim.ResetTrigger(_unfocusTrigger);
		}
		if (!string.IsNullOrEmpty(_focusTrigger))
		{
			_anim.SetTrigger(_focusTrigger);
		}
	}

	public override void LostFocus()
	{
		if (!string.IsNullOrEmpty(_focusBool))
		{
			_anim.SetBool(_focusBool, value: false);
		}
		if (!string.IsNullOrEmpty(_focusTrigger))
		{
			_anim.ResetTrigger(_focusTrigger);
		}
		if (!string.IsNullOrEmpty(_unfocusTrigger))
		{
			_anim.SetTrigger(_unfocusTrigger);
		}
	}
}
}

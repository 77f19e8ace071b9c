/*
 * Tweens localScale linearly toward focusScale on focus and back to scale on losing focus, over
 * scaleTime seconds of unscaled time advanced by MenuVisUpdate. A scaleTime of zero or less snaps
 * straight to the target.
 */
using UnityEngine;

namespace Melvorio
{

public class FocusScale : MenuFocusable
{
	public Vector3 scale;

	public Vector3 focusScale;

	public float scaleTime;

	private Vector3 startScale;

	private Vector3 targetScale;

	private float scaleTimer;

	public override void OnFocus()
	{
		if (scaleTime <= 0f)
		{
			base.transform.localScale = focusScale;
			return;
		}
		scaleTimer = scaleTime;
		targetScale = focusScale;
		// Starting from the current scale lets a tween that is interrupted midway reverse from
		// where it stopped, with no jump.
		startScale = base.transform.localScale;
	}

	public override void LostFocus()
	{
		if (scaleTime <= 0f)
		{
			base.transform.localScale = scale;
			return;
		}
		scaleTimer = scaleTime;
		targetScale = scale;
		startScale = base.transform.localScale;
	}

	public override void MenuVisUpdate()
	{
		if (scaleTimer > 0f)
		{
			scaleTimer -= Time.unscaledDeltaTime;
			// Progress runs from 0 to 1; e.g. scaleTime 0.4 with 0.1 left gives 0.75. The Max
			// clamp lands exactly on targetScale when the timer overshoots below zero.
			float num = 1f - Mathf.Max(0f, scaleTimer / scaleTime);
			base.transform.localScale = Vector3.Lerp(startScale, targetScale, num);
		}
	}
}
}

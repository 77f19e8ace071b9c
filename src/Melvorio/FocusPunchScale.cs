/*
 * Plays a one-shot punch on focus: OnFocus restarts a countdown, and MenuVisUpdate eases
 * localScale from scale toward punchScale over punchTime seconds of unscaled time.
 */
using UnityEngine;

namespace Melvorio
{

public class FocusPunchScale : MenuFocusable
{
	public Vector3 scale;

	public Vector3 punchScale;

	public float punchTime;

	private float punchTimer;

	public override void OnFocus()
	{
		// A punchTime of zero or less never starts the timer, so the division in MenuVisUpdate
		// never runs with zero.
		if (punchTime > 0f)
		{
			punchTimer = punchTime;
		}
	}

	public override void MenuVisUpdate()
	{
		if (punchTimer > 0f)
		{
			punchTimer -= Time.unscaledDeltaTime;
			// Progress is 1 minus the remaining fraction, clamped at 1 by the Max; e.g. punchTime
			// 0.2 with 0.05 left gives 0.75.
			base.transform.localScale = Vector3.Lerp(scale, punchScale, EliasEase.Evaluate(0f, 1f, 1f - Mathf.Max(0f, punchTimer / punchTime), EliasEase.Ease.Punch));
		}
	}
}
}

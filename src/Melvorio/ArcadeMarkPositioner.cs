/*
 * Lays arcade progress marks out in a row, placing the last mark at centerOffset. After
 * waitBeforePanTime it pans their parent so the current, even-rounded mark lands at centerOffset,
 * using an eased, unscaled-time interpolation.
 */
namespace Melvorio {
using UnityEngine;
using System.Collections.Generic;

public class ArcadeMarkPositioner : MonoBehaviour {

    [SerializeField] private Transform _markParent;

    [SerializeField] private Vector3 markOffset;
    [SerializeField] private Vector3 centerOffset;

    [SerializeField] private float waitBeforePanTime;
    [SerializeField] private float panTime;
    Vector3 startPosition;
    Vector3 targetPosition;
    float panTimer = 0.0f;

	public void PositionMarksLinear(List<ArcadeProgressMark> marks, int center) {
		int totalMarks = marks.Count;
		for(int i=0; i<totalMarks; ++i) {
			marks[i].transform.localPosition = markOffset*i;
		}
		// Rounds a non-negative odd center down to even, so 5 becomes 4 and 4 stays 4.
		center -= (center%2);

		targetPosition = markOffset*-center+centerOffset;
		_markParent.localPosition = markOffset*-(totalMarks-1) + centerOffset;
		startPosition = _markParent.localPosition;
		Invoke("StartPan", waitBeforePanTime);
	}

	private void StartPan()
	{
		panTimer = panTime;
	}

	void Update() {
		if(panTimer > 0.0f) {
			// Unscaled time keeps the pan moving even while the timescale is zero. The Max keeps
			// the eased fraction at 1 once the timer drops below zero.
			panTimer -= Time.unscaledDeltaTime;

			_markParent.localPosition = Vector3.Lerp(
				startPosition,
				targetPosition,
				EliasEase.Evaluate(0,1,1-Mathf.Max(0,panTimer/panTime),EliasEase.Ease.SmoothIn)
			);
		}
	}

}

}

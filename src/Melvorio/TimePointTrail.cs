/*
 * Records a timed trail of positions, where each added point gets a lifetime that UpdateTrail
 * counts down, removing the point when it reaches zero. With addPointsPerSecond set, AddPt fills
 * the gap since the last point with evenly timed interpolated points, bent toward the earlier
 * heading or along a bias curve. GetTrail returns the surviving points newest first,
 * GetSmoothTrail smooths that array, and the extent methods report how old the oldest and newest
 * points are.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	[System.Serializable]
	public class TimePointTrail
	{
		/// <summary>
		/// A trail sample with its timer stamp, remaining life and position; keyPoint marks points
		/// that the curve code may use as an older heading.
		/// </summary>
		public class TimePoint
		{
			public float addedAtTime;
			public bool keyPoint;
			public float timeLeft;
			public Vector3 point;

			public TimePoint(float added, float time, Vector3 pt, bool keyPt = false)
			{
				this.addedAtTime = added;
				this.timeLeft = time;
				this.point = pt;
				this.keyPoint = keyPt;
			}
		}


		/// <summary>
		/// Lifetime given to every new point; the extent methods also divide by it.
		/// </summary>
		public float time;
		public float pointsPerSecond;
		public bool addPointsPerSecond;
		/// <summary>
		/// Running clock advanced by UpdateTrail and used to stamp new points; Reset zeroes it.
		/// </summary>
		private float timer;
		private Vector3 previousRawPoint;
		private List<TimePoint> pts;


		public TimePointTrail()
		{
			timer = 0f;
			pointsPerSecond = 300f;
			time = 1f;
			previousRawPoint = Vector3.zero;
			pts = new List<TimePoint>();
		}

		public void Reset()
		{
			timer = 0f;
			pts.Clear();
		}

		public int PtCount
		{
			get { return pts.Count; }
		}

		public void AddPt(Vector3 pt)
		{
			AddPt(pt, Vector3.zero);
		}

		public void AddPt(Vector3 pt, Vector3 biasCurve)
		{
			if(addPointsPerSecond)
			{
				this.AddPointsPerSecond(pt, biasCurve);
				return;
			}

			pts.Add(new TimePoint(timer, time, pt, true));
		}

		/// <summary>
		/// Appends the points for one call, spacing them by the time elapsed since the last point
		/// so the trail keeps a steady density.
		/// </summary>
		private void AddPointsPerSecond(Vector3 pt, Vector3 biasCurve)
		{
			if(pts.Count == 0)
			{
				pts.Add(new TimePoint(timer, time, pt, true));
				return;
			}

			TimePoint lastPt = pts[pts.Count - 1];
			TimePoint p0;
			TimePoint p2;

			float prevTime = lastPt.addedAtTime;
			float timeDiff = timer - prevTime;

			// Example: a 0.5 s gap at 300 points per second gives 150 points, each 1/150 of the
			// distance and time apart.
			int count = Mathf.CeilToInt(timeDiff * pointsPerSecond);

			// With no elapsed time, or a non-positive pointsPerSecond, pt is appended as a single
			// key point.
			if(count <= 0)
			{
				pts.Add(new TimePoint(timer, time, pt, true));
				return;
			}

			Vector3 posDiff = (pt - lastPt.point) / count;
			float timeStep = timeDiff / count;

			float lerpTime = prevTime + timeStep;

			Vector3 lerpPt = lastPt.point + posDiff;

			// With at least two points, the new segment starts along the direction the trail was
			// already moving and bends toward pt.
			if(pts.Count > 1)
			{
				p0 = pts[pts.Count - 2];
				p2 = p0;	// tangent point

				// If the previous point sits on the last one, search back for the nearest distinct
				// point so the heading is not zero.
				if(p0.point == lastPt.point)
				{
					// find a valid direction
					for(int t = pts.Count - 3; t > -1; t--)
					{
						if(pts[t].point != lastPt.point)
						{
							p0 = pts[t];
							break;
						}
					}
				}

				// p2 becomes the nearest older key point that differs from the last point; if
				// there is none, it stays p0.
				for(int t = pts.Count - 3; t > -1; t--)
				{
					if(pts[t].point != lastPt.point && pts[t].keyPoint)
					{
						p2 = pts[t];
						break;
					}
				}

				

				Vector3 dir_lastToPrev = lastPt.point - p0.point;
				Vector3 dir_lastToPrev2 = lastPt.point - p2.point;

				// No distinct earlier point means no heading, so the points fall back to a
				// straight line.
				if(dir_lastToPrev == Vector3.zero)
				{
					for(int c = 0; c < count; c++)
					{
						pts.Add(new TimePoint(lerpTime, time, lerpPt, c == count - 1));
						lerpPt += posDiff;
						lerpTime += timeStep;
					}

					return;
				}

				Vector3 dir_lastToPt = pt - lastPt.point;
				// Both headings are scaled to the new segment's length, so each divided by count
				// steps at the same pace as posDiff.
				dir_lastToPrev = dir_lastToPrev.normalized * dir_lastToPt.magnitude;
				dir_lastToPrev2 = dir_lastToPrev2.normalized * dir_lastToPt.magnitude;

				Vector3 possibleCurveDir = dir_lastToPrev / count;
				Vector3 possibleLerpTargetPt = lastPt.point + possibleCurveDir;
				Vector3 possibleCurveDir2 = dir_lastToPrev2 / count;
				Vector3 possibleLerpTargetPt2 = lastPt.point + possibleCurveDir2;
				float lerpPtValue = 1f / count;
				float curveIntensityLerpValue = lerpPtValue;
				// A 0° turn from the older heading gives 1 and 45° or more gives 0; 22.5° gives
				// 0.5, squared to 0.25, which sets how far the extrapolation leans toward p2's
				// heading.
				float curveIntensity = 1f - (Mathf.Clamp(Vector3.Angle(dir_lastToPrev2, dir_lastToPt), 0f, 45f) / 45f);
				curveIntensity *= curveIntensity;
				Vector3 curvedLerpPt = Vector3.Lerp(possibleLerpTargetPt, Vector3.Lerp(possibleLerpTargetPt, possibleLerpTargetPt2, curveIntensity), lerpPtValue);

				for(int c = 0; c < count; c++)
				{
					// Each point blends the extrapolated heading point with the straight-line
					// point by lerpPtValue, which rises by 1/count per step, so early points
					// follow the old heading and the last lands on pt.
					pts.Add(new TimePoint(lerpTime, time, curvedLerpPt * (1f - lerpPtValue) + lerpPt * lerpPtValue, lerpPtValue == 1f));

					lerpPtValue += curveIntensityLerpValue;
					lerpPt += posDiff;
					possibleLerpTargetPt += possibleCurveDir;
					possibleLerpTargetPt2 += possibleCurveDir2;
					curvedLerpPt = Vector3.Lerp(possibleLerpTargetPt, Vector3.Lerp(possibleLerpTargetPt, possibleLerpTargetPt2, curveIntensity), lerpPtValue);

					lerpTime += timeStep;
				}

				return;
			}

			// With one previous point and a nonzero bias, points come from
			// VectorUtility.GetBezierPoint using the last point, the midpoint shifted by
			// biasCurve, and pt.
			if(biasCurve != Vector3.zero)
			{
				Vector3 pt0 = lastPt.point;
				Vector3 pt2 = pt;
				Vector3 pt1 = (pt0 + pt2) * 0.5f + biasCurve;
				float incVal = 1f / count;
				float lerpPtValue = incVal;

				for(int c = 0; c < count; c++)
				{
					pts.Add(new TimePoint(lerpTime, time, VectorUtility.GetBezierPoint(pt0, pt1, pt2, lerpPtValue), lerpPtValue == 1f));
					lerpPtValue += incVal;
					lerpTime += timeStep;
				}

				return;
			}

			// Straight spacing; only the final point, which lands on pt, is a key point.
			for(int c = 0; c < count; c++)
			{
				pts.Add(new TimePoint(lerpTime, time, lerpPt, c == count - 1));
				lerpPt += posDiff;
				lerpTime += timeStep;
			}

			return;
		}

		public Vector3[] GetTrail()
		{
			Vector3[] localPts = new Vector3[pts.Count];
			int p = 0;

			foreach(TimePoint tp in pts)
			{
				// Filled in reverse so index 0 holds the newest point.
				localPts[localPts.Length - 1 - p] = tp.point;
				p++;
			}

			return localPts;
		}

		public Vector2 GetTrailExtent()
		{
			Vector2 extent = Vector2.zero;

			if(pts.Count > 0 && time > 0)
			{
				// Fractions of lifetime used: y for the oldest point, x for the newest; time 1
				// with timeLeft 0.25 gives 0.75.
				extent.y = 1f - pts[0].timeLeft / time;
				extent.x = 1f - pts[pts.Count - 1].timeLeft / time;
			}

			return extent;
		}

		public Vector2 GetTrailExtentStatic()
		{
			Vector2 extent = Vector2.zero;

			if(pts.Count > 0)
			{
				// Divides the timer stamps of the oldest and newest points by time, instead of
				// using their remaining life.
				extent.y = pts[0].addedAtTime / time;
				extent.x = pts[pts.Count - 1].addedAtTime / time;
			}

			return extent;
		}

		public Vector3[] GetSmoothTrail(int grain = 2)
		{
			grain = Mathf.Clamp(grain, 1, 10);
			return VectorUtility.ChaikinCurve(this.GetTrail(), grain);
		}

		/// <summary>
		/// Advances the clock first, then ages every point by dt_f and drops those reaching zero.
		/// </summary>
		public void UpdateTrail(float dt_f)
		{
			timer += dt_f;

			if(pts.Count == 0) { return; }

			if(pts.Count > 1)
			{
				// Loops over a copy because expired points are removed from pts during the loop.
				TimePoint[] alltp = pts.ToArray();
				for(int p = 0; p < alltp.Length; p++)
				{
					alltp[p].timeLeft = Mathf.MoveTowards(alltp[p].timeLeft, 0f, dt_f);
					if(alltp[p].timeLeft == 0f)
					{
						pts.Remove(alltp[p]);
					}
				}

				return;
			}

			TimePoint tp = pts[0];
			tp.timeLeft = Mathf.MoveTowards(tp.timeLeft, 0f, dt_f);

			if(tp.timeLeft == 0f)
			{
				pts.Remove(tp);
			}
		}
	}
}

/*
 * Keeps the collision geometry of a 2D stage in fixed slot tables, up to 256 stage lines and 16
 * grabbable edges, and moves agent bodies through it. Lines and edges enter through the Activate,
 * Update and Deactivate calls, which write into slots found by order number. UpdateStage then
 * compacts the active lines into a ready list with bounding boxes, and the queries (CollideStage,
 * HitStage, PushOut, CheckTouch) read only that list, so line changes reach queries only after
 * UpdateStage runs. PerformMovement drives a small step machine (free flight, corner rounding,
 * riding a parent line, edge handling, push-out) in which each step edits a MovementState and
 * names the step to run next. Edge grabbing pairs agents with free edges and releases edges whose
 * holder stops asking for them, while spawn lookups use cached entries when every expected kind is
 * present and otherwise search the spawn list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Melvorio.BulkSerialize;

namespace Melvorio {

	/// <summary>
	/// Its query methods share mutable scratch fields (t, q, bbox, ls, potentials, the pooled
	/// arrays and the tri_ and q_ buffers), so one instance serves one caller at a time, and a
	/// query can overwrite what an earlier one left in those buffers.
	/// </summary>
	public class GameStage {
		public const int MAXHANDOFFS = 16;
		private const int StageLineMaxCount = 256;
		/// <summary>
		/// For each of the 256 slots, the order number of the line stored there, or -1 when the
		/// slot is free; every lookup by order number scans this array.
		/// </summary>
		int[] addedToIndex = new int[StageLineMaxCount];
		/// <summary>
		/// Line storage by slot, including the deactivated copies left in freed slots; UpdateArray
		/// skips any line whose Active flag is off.
		/// </summary>
		StageLine[] maxStage = new StageLine[StageLineMaxCount];
		/// <summary>
		/// Compact list of active lines rebuilt by UpdateArray; only the first stageLinesReadied
		/// entries are current, and later entries are left over from earlier builds.
		/// </summary>
		StageLine[] readyStage = new StageLine[StageLineMaxCount];
		/// <summary>
		/// Bounding boxes at the same indexes as readyStage, so CollideStage can test boxes without
		/// reading the lines.
		/// </summary>
		AABB2D[] readyBBoxes = new AABB2D[StageLineMaxCount];
		/// <summary>
		/// Lowest bottom of any active floor, but never above 0, because UpdateArray restarts it at
		/// 0 and can only lower it.
		/// </summary>
		float lowestFloorY = 0;
		/// <summary>
		/// Next order number to hand out; it only grows until PrepareFreshStage or DestroyCleanUp
		/// sets it back to 0, so order numbers tell lines apart even when a slot is reused.
		/// </summary>
		int nextStageLineAdded = 0;
		int stageLinesReadied = 0;
		/// <summary>
		/// Copies the line and edge tables, their counters and the spawn list of another stage, so
		/// both then answer queries alike. The spawn array is reallocated only when the lengths
		/// differ, then filled element by element; the Transform arrays inside each StageSpawn are
		/// shared rather than cloned. The cached spawn entries, fullSetup, cpuInfos, the grab list
		/// and all scratch buffers are not copied.
		/// </summary>
		public void CopyState(GameStage stage) {
			if (spawnPoints.Length != stage.spawnPoints.Length) {
				spawnPoints = new StageSpawn[stage.spawnPoints.Length];
			}
			System.Array.Copy(stage.spawnPoints, spawnPoints, spawnPoints.Length);
			System.Array.Copy(stage.maxEdges, maxEdges, StageEdgeMaxCount);
			System.Array.Copy(stage.edgeAddedToIndex, edgeAddedToIndex, StageEdgeMaxCount);
			System.Array.Copy(stage.currentHoggers, currentHoggers, StageEdgeMaxCount);
			nextEdgeAdded = stage.nextEdgeAdded;
			lowestFloorY = stage.lowestFloorY;
			nextStageLineAdded = stage.nextStageLineAdded;
			stageLinesReadied = stage.stageLinesReadied;
			System.Array.Copy(stage.addedToIndex, addedToIndex, StageLineMaxCount);
			System.Array.Copy(stage.maxStage, maxStage, StageLineMaxCount);
			System.Array.Copy(stage.readyStage, readyStage, StageLineMaxCount);
			System.Array.Copy(stage.readyBBoxes, readyBBoxes, StageLineMaxCount);
		}

		/// <summary>
		/// Resets everything for a new stage: frees all line slots, resets the corner table,
		/// empties the spawn list and frees all edge slots. Lines and edges must then be activated
		/// again, and UpdateStage run, before queries see anything.
		/// </summary>
		public void PrepareStage() {
			PrepareFreshStage();
			for (int i = 0; i < maxCorners.Length; i++) {
				maxCorners[i] = new MovementCorner();
			}
			spawnPoints = new StageSpawn[0];
			PrepareEdges();
		}
		/// <summary>
		/// Restarts both order counters and clears the grab list but leaves both slot tables as
		/// they are, so lines still stored remain active in their slots.
		/// </summary>
		public void DestroyCleanUp() {
			nextStageLineAdded = 0;
			DestroyCleanUpEdges();
		}
		/// <summary>
		/// Publishes slot changes to the query side; call it after any Activate, Update or
		/// Deactivate of stage lines and before the collision queries that should see them.
		/// </summary>
		public void UpdateStage() {
			UpdateArray();
		}
		/// <summary>
		/// Scratch buffer that CollideStage fills before copying the matches into a pooled array.
		/// </summary>
		private StageLine[] potentials = new StageLine[StageLineMaxCount];
		/// <summary>
		/// One reusable result array per match count. CollideStage returns the same instance
		/// whenever it finds the same number of lines, so a caller must finish with a result before
		/// the next query with an equal count refills it.
		/// </summary>
		private Dictionary<int, StageLine[]> pooledsla = new Dictionary<int, StageLine[]>();
		public float LowestFloorY() {
			return this.lowestFloorY;
		}
		/// <summary>
		/// Hands out the internal ready array itself; only indexes below count are valid, and
		/// writes into it change the stage's own list.
		/// </summary>
		public StageLine[] ReadyStage(out int count) {
			count = this.stageLinesReadied;
			return this.readyStage;
		}
		/// <summary>
		/// Marks every slot free and resets the stored lines to StageLine.Default; the ready list
		/// still holds the old lines until UpdateArray runs.
		/// </summary>
		private void PrepareFreshStage() {
			nextStageLineAdded = 0;
			for (int i = 0; i < StageLineMaxCount; i++) {
				addedToIndex[i] = -1;
				maxStage[i] = StageLine.Default;
			}
		}
		/// <summary>
		/// Broad phase only: returns the ready lines whose bounding boxes intersect collide, not
		/// only those that cross it, in ready-list order. With 3 matches it returns the cached
		/// 3-element array, refilled; with none it returns a cached empty array.
		/// </summary>
		public StageLine[] CollideStage(AABB2D collide) {
			int c = 0;
			for (int i = 0; i < this.stageLinesReadied; i++) {
				if (this.readyBBoxes[i].Intersects(collide)) {
					potentials[c++] = this.readyStage[i];
				}
			}
			StageLine[] ret;
            if (!pooledsla.TryGetValue(c, out ret)) {
                ret = new StageLine[c];
                pooledsla[c] = ret;
            }
			// With zero matches the empty array needs no filling, so the copy is skipped.
			if (c > 0) {
				System.Array.ConstrainedCopy(potentials, 0, ret, 0, c);
			}
			return ret;
		}
		/// <summary>
		/// Rebuilds readyStage and readyBBoxes from the active slots in slot order and recomputes
		/// lowestFloorY. Example: active floors in slots 0 and 5 whose boxes bottom out at -2 and 3
		/// give two ready lines and lowestFloorY -2; if both sat above 0 it would stay 0.
		/// </summary>
		private void UpdateArray() {
			this.lowestFloorY = 0f;
			this.stageLinesReadied = 0;
			for (int i = 0; i < StageLineMaxCount; i++) {
				StageLine work = maxStage[i];
				if (work.Active) {
					this.readyBBoxes[this.stageLinesReadied] = work.BBox;
					this.readyStage[this.stageLinesReadied ++] = work;
					// Only lines whose type is exactly FLOOR count, and the y of the box's botr
					// corner is taken as the floor's lowest point.
					if (work.type == StageLine.WallType.FLOOR && work.BBox.botr.y < this.lowestFloorY) {
						this.lowestFloorY = work.BBox.botr.y;
					}
				}
			}
		}
		/// <summary>
		/// Finds a line by order number, not by slot, scanning every slot; returns
		/// StageLine.Default, which is inactive, when no slot carries that number, for example
		/// after the line was deactivated.
		/// </summary>
		public StageLine GetStageLine(int order_added) {
			for (int j = 0; j < StageLineMaxCount; j++) {
				if (addedToIndex[j] == order_added) {
					return maxStage[j];
				}
			}
			return StageLine.Default;
		}
		/// <summary>
		/// Gives each line in sl the next free slot and a fresh order number, then writes the
		/// stored copy back into sl so the caller holds the order number needed for later Update
		/// and Deactivate calls. The slot scan k never restarts, so once slots run out every
		/// remaining line comes back deactivated with its old order number. Example: with only
		/// slots 0 and 2 free, three lines land in slot 0, slot 2 and nowhere.
		/// </summary>
		public void ActivateStageLine(StageLine[] sl) {
			int k;

			k = 0;
			for (int i = 0; i < sl.Length; i++) {
				StageLine work = sl[i];
				// Deactivating first means a line that finds no free slot is handed back inactive.
				work.Deactivate();
				for (; k < StageLineMaxCount; k++) {
					if (addedToIndex[k] == -1) {
						work.Activate();
						addedToIndex[k] = this.nextStageLineAdded;
						work.order_added = this.nextStageLineAdded++;
						maxStage[k] = work;
						break;
					}
				}
				sl[i] = work;
			}
		}
		/// <summary>
		/// Overwrites stored lines by order number, so moved lines take effect at the next
		/// UpdateStage. The slot scan only moves forward, so the lines must come in ascending slot
		/// order; a line whose slot lies behind the scan position, or which holds no slot, is
		/// passed over.
		/// </summary>
		public void UpdateStageLines(StageLine[] sl) {
			int k = 0;
			for (int i = 0; i < sl.Length; i++) {
				StageLine work = sl[i];
				for (; k < StageLineMaxCount; k++) {
					if (addedToIndex[k] == work.order_added) {
						maxStage[k] = work;
						break;
					}
				}
			}
		}
		/// <summary>
		/// Frees the slots of the given lines, stores their deactivated copies there and writes
		/// those copies back into sl, using the same forward-only slot scan as UpdateStageLines.
		/// The returned line keeps its order number, but GetStageLine no longer finds it.
		/// </summary>
		public void DeactivateStageLine(StageLine[] sl) {
			int k = 0;
			for (int i = 0; i < sl.Length; i++) {
				StageLine work = sl[i];
				int order_added = work.order_added;
				work.Deactivate();
				for (; k < StageLineMaxCount; k++) {
					if (addedToIndex[k] == order_added) {
						addedToIndex[k] = -1;
						maxStage[k] = work;
						break;
					}
				}
				sl[i] = work;
			}
		}
		/// <summary>
		/// Calls Recalculate on each entry of cpuInfos; with the default empty array nothing
		/// happens.
		/// </summary>
		public void RebuildStageCPUInfo() {
			for (int i = 0; i < cpuInfos.Length; i ++) {
				cpuInfos[i].Recalculate();
			}
		}

		public StageCPUInfo[] cpuInfos = new StageCPUInfo[0];

		/// <summary>
		/// Keeps the length of travel and takes the direction of pullVector. Example: travel (3,4)
		/// with pull (0,-2) gives (0,-5).
		/// </summary>
		public Vector2 RecalcTravelPull(Vector2 travel, Vector2 pullVector) {
			return travel.magnitude * pullVector.normalized;
		}
		/// <summary>
		/// Redirects travel along refup, which is VectorUtility.OrthoV2 of the normal rescaled to
		/// travel's length: floor and roof hits keep travel's x, wall hits keep travel's y. refupx1
		/// and refupy1 are refup signed to point right or up. Example: travel (1,-1) on a flat
		/// floor with refup (±1.41,0) picks refupx1 (1.41,0) and scales it by 1/1.41 to (1,0).
		/// </summary>
		public Vector2 RecalcTravel(Vector2 travel, Vector2 normal, StageLine.WallType type) {
			Vector2 refup = VectorUtility.OrthoV2(normal).normalized * travel.magnitude;
			// Travel already lying along refup, in either direction, comes back unchanged.
			if (refup.normalized == travel.normalized || (-refup).normalized == travel.normalized) {
				return travel;
			}
			Vector2 refupy1 = refup.y > 0 ? refup : -refup;
			Vector2 refupy2 = -refupy1;
			Vector2 refupx1 = refup.x > 0 ? refup : -refup;
			Vector2 refupx2 = -refupx1;

			if (type == StageLine.WallType.FLOOR || type == StageLine.WallType.ROOF) {
				// Pure vertical travel into a floor or roof has no part along the line, so the
				// move stops.
				if (travel.x == 0) {
					return Vector2.zero;
				} else if (travel.x > 0) {
					if (travel.y != 0) {
						// Scaling by |travel.x| / |refupx1.x| makes the result's x equal travel's
						// x, and the y then follows the line's slope.
						float scale = Mathf.Abs(travel.x) / Mathf.Abs(refupx1.x);
						refupx1 = refupx1 * scale;
					}
					return refupx1;
				} else {
					if (travel.y != 0) {
						float scale = Mathf.Abs(travel.x) / Mathf.Abs(refupx2.x);
						refupx2 = refupx2 * scale;
					}
					return refupx2;
				}
			} else if (type == StageLine.WallType.WALL_L || type == StageLine.WallType.WALL_R) {
				// Horizontal travel into a wall slides only when the wall is sloped (|normal.y|
				// above 0.3), taking whichever tangent direction has the larger dot product with
				// travel; against a steeper wall the move stops.
				if (travel.y == 0) {
					if (Mathf.Abs(normal.y) > 0.3f) {
						float travelin0 = Vector2.Dot(travel, refupy1);
						float travelin1 = Vector2.Dot(travel, refupy2);
						if (travelin0 > travelin1) {
							return refupy1;
						} else {
							return refupy2;
						}
					}
					return Vector2.zero;
				} else if (travel.y > 0) {
					if (travel.x != 0) {
						float scale = Mathf.Abs(travel.y) / Mathf.Abs(refupy1.y);
						refupy1 = refupy1 * scale;
					}
					return refupy1;
				} else {
					if (travel.x != 0) {
						float scale = Mathf.Abs(travel.y) / Mathf.Abs(refupy2.y);
						refupy2 = refupy2 * scale;
					}
					return refupy2;
				}
			}
			// Any other line type leaves travel as it was.
			return travel;
		}

		/// <summary>
		/// Tests whether the segment from start to start+v crosses any ready line of type wt, using
		/// a box around the segment as broad phase. FALL lines are not skipped, and moving lines
		/// are checked for having swept over start.
		/// </summary>
		public bool CheckStage(Vector2 start, Vector2 v, StageLine.WallType wt, StageLine.StageLayer ignoreStageLayer = StageLine.StageLayer.None) {
			Vector2 next = start + v;
			AABB2D bbox = AABB2D.Default;
			bbox.Include(start);
			bbox.Include(next);
			Vector2 endUpAt;
			Vector2 hitV;
			StageLine sl;

			HitStage(wt, bbox, start, next, out hitV, out endUpAt, out sl, false, false, -1, -1, ignoreStageLayer);
			return sl.Active;
		}
		public bool CheckStage(Vector2 start, Vector2 v, StageLine.WallType wt, out Vector2 hitPt, StageLine.StageLayer ignoreStageLayer = StageLine.StageLayer.None) {
			Vector2 next = start + v;
			AABB2D bbox = AABB2D.Default;
			bbox.Include(start);
			bbox.Include(next);
			Vector2 endUpAt;
			Vector2 hitV;
			StageLine sl;

			HitStage(wt, bbox, start, next, out hitV, out endUpAt, out sl, false, false, -1, -1, ignoreStageLayer);
			// On a miss hitV is zero, so hitPt comes back as start.
			hitPt = start + hitV;
			return sl.Active;
		}

		/// <summary>
		/// Runs the broad phase over bbox and then the segment test below on its matches.
		/// </summary>
		public bool HitStage(StageLine.WallType type, AABB2D bbox, Vector2 start, Vector2 end, out Vector2 hitV, out Vector2 endUpAt, out StageLine sl, bool fallThrough = false, bool ignoreMovement = false, int ignore0 = -1, int ignore1 = -1, StageLine.StageLayer ignoreStageLayer = StageLine.StageLayer.None) {
			return HitStage(type, start, end, this.CollideStage(bbox), out hitV, out endUpAt, out sl, fallThrough, ignoreMovement, ignore0, ignore1, ignoreStageLayer);
		}
		/// <summary>
		/// Finds the line first met by a point moving from start to end. Lines are skipped when on
		/// the ignored layer, numbered ignore0 or ignore1, sharing no bit with type, or FALL while
		/// fallThrough is set. Nearer hits win, compared as squared distances, subject to the type
		/// priority. On success sl is that line, hitV runs from start to the hit and endUpAt equals
		/// hitV, unless a moving line swept over start, which sets mindist to 0 and leaves endUpAt
		/// as the push onto that line. On a miss sl is StageLine.Default, hitV is zero and endUpAt
		/// is end.
		/// </summary>
		public bool HitStage(StageLine.WallType type, Vector2 start, Vector2 end, StageLine[] stage, out Vector2 hitV, out Vector2 endUpAt, out StageLine sl, bool fallThrough = false, bool ignoreMovement = false, int ignore0 = -1, int ignore1 = -1, StageLine.StageLayer ignoreStageLayer = StageLine.StageLayer.None) {
			float mindist = float.MaxValue;
			int iline = -1;
			StageLine.WallType hitType = StageLine.WallType.NONE;
			Vector2 hitPt = Vector2.zero;

			Vector2 hitAt;
			Vector2 hitAt2;
			Vector2 tmpPt = Vector2.zero;

			Vector2 dir = (end - start);
			// A zero-length move is treated as moving down, so the facing test below still has a
			// direction.
			if (dir.sqrMagnitude == 0) {
				dir = -Vector2.up;
			}
			// The full move is the default result until a hit replaces it.
			endUpAt = end - start;

			for (int i = 0; i < stage.Length; i++) {
				StageLine l = stage[i];
				if (l.stageLayer == ignoreStageLayer || l.order_added == ignore0 || l.order_added == ignore1 || ((l.type & type) == 0) || (fallThrough && l.Solid == StageLine.Solidity.FALL)) {
					continue;
				}
				// Any bit of NOTFLOOR marks a wall or roof; only floors can be hit while lying
				// along the travel.
				bool lIsWall = ((l.type & StageLine.WallType.NOTFLOOR) > 0);
				float d = Vector2.Dot(l.normal, dir);
				// d of 0 means the line runs parallel to the travel; d above 0 means the travel
				// leaves through the line's back, which never gives a static hit and goes straight
				// to the moving-line check.
				if (d == 0) {
					// mindist > 0 stops static hits from replacing a sweep hit found earlier,
					// since a sweep hit sets mindist to 0.
					if (!lIsWall && mindist > 0) {
						int intr = LineMath.intersect2D_2Segments(start, end, l.start, l.end, out hitAt, out hitAt2);
						if (intr > 0) {
							Vector2 use;
							// For an overlap the end farther from start is used, and the line is
							// passed over when that end lies closer to start than the travel
							// length, so only overlaps reaching at least the end of the move
							// count.
							if (intr == 2) {
								use = (hitAt - start).sqrMagnitude < (hitAt2 - start).sqrMagnitude ? hitAt2 : hitAt;
								if ((use - start).sqrMagnitude < dir.sqrMagnitude) {
									continue;
								}
								tmpPt = use;
							} else {
								tmpPt = hitAt;
							}
							float dist = (tmpPt - start).sqrMagnitude;
							// A line takes over the hit only when it is at least as close and of
							// strictly higher priority: floor, then roof, then walls. Among lines
							// of the same type, the nearer one is kept, and on a tie the first.
							if (dist <= mindist && (prioType(l.type, hitType) < 0 || (dist < mindist && prioType(l.type, hitType) == 0))) {
								mindist = dist;
								iline = i;
								hitPt = tmpPt;
								hitType = l.type;
							}
							continue;
						}
					}
				} else if (d < 0 && mindist > 0) {
					// Travel into the line's front face: the single crossing point is the
					// candidate, ranked by the same distance and priority rule as above.
					int intr = LineMath.intersect2D_2Segments(start, end, l.start, l.end, out hitAt, out hitAt2);
					if (intr > 0) {
						tmpPt = hitAt;
						float dist = (tmpPt - start).sqrMagnitude;
						if (dist <= mindist && (prioType(l.type, hitType) < 0 || (dist < mindist && prioType(l.type, hitType) == 0))) {
							mindist = dist;
							iline = i;
							hitPt = tmpPt;
							hitType = l.type;
						}
						continue;
					}
				}
				// A line without a static hit can still catch start if it moved this step: start
				// lies on the negative side of its current position and on the positive side of
				// its previous one, so the line swept across the point.
				if (l.Moving && !ignoreMovement) {
					var wasInside = VectorUtility.Sign(l.start, l.end, start) < 0;
					var wasOutside = VectorUtility.Sign(l.startprev, l.endprev, start) > 0;

					bool badPt = false;
					// Where the current and previous positions cross tells how the line moved:
					// with no crossing it slid, and its swept area is the quad of both positions
					// split into two triangles; with one crossing it turned, and the sweep is one
					// triangle at a fixed endpoint or two triangles meeting at the crossing.
					int res = LineMath.intersect2D_2Segments(l.start, l.end, l.startprev, l.endprev, out hitAt, out hitAt2);
					switch (res) {
					case 0:
						// handle parallel lines
						badPt = VectorUtility.PointInTriangle(start, l.start, l.end, l.endprev)
						     || VectorUtility.PointInTriangle(start, l.start, l.endprev, l.startprev);
						break;
					case 1: // handle point intersect
						if (wasInside && wasOutside) {
							if (l.start == l.startprev) {
								// rotation about start
								badPt = VectorUtility.PointInTriangle(start, l.start, l.end, l.endprev);
							} else if (l.end == l.endprev) {
								// rotation about end
								badPt = VectorUtility.PointInTriangle(start, l.start, l.end, l.startprev);
							} else {
								badPt = VectorUtility.PointInTriangle(start, l.start, hitAt, l.startprev)
							         || VectorUtility.PointInTriangle(start, hitAt, l.end, l.endprev);
							}
						}
						break;
					}
					if (wasInside && wasOutside && badPt) {
						// With dir spanning the line and invlength its reciprocal length, as
						// CalcRatio's use of them implies, this is the offset from start to its
						// perpendicular foot on the line's current position.
						Vector2 nextHit = Vector2.Dot(l.dir, start - l.start) * l.dir.normalized * l.invlength + l.start - start;
						// hit, because start should be outside
						if (mindist > 0) {
							mindist = 0;
							iline = i;
							hitPt = start;
							endUpAt = nextHit;
							hitType = l.type;
						} else if (nextHit.sqrMagnitude > endUpAt.sqrMagnitude) {
							// A later sweeping line replaces the result only when it needs a
							// longer push.
							iline = i;
							endUpAt = nextHit;
							hitType = l.type;
						}
					}
				}
			}
			// For a static hit the move is cut to end at the hit point; a sweep hit keeps its push
			// in endUpAt.
			if (iline > -1) {
				sl = stage[iline];
				hitV = hitPt - start;
				if (mindist > 0) {
					endUpAt = hitV;
				}
				return true;
			}
			sl = StageLine.Default;
			hitV = Vector2.zero;
			endUpAt = end;
			return false;
		}
		/// <summary>
		/// Ranks FLOOR 2, ROOF 1, walls and any other combination 0, NONE -1, and returns -1 when
		/// type0 ranks higher, 1 when lower and 0 when equal. Example: (FLOOR, ROOF) gives -1, so a
		/// floor at the same distance replaces a roof hit.
		/// </summary>
		private int prioType(StageLine.WallType type0, StageLine.WallType type1) {
			int pt0;
			int pt1;
			switch (type0) {
			default:
			case StageLine.WallType.WALL_L:
			case StageLine.WallType.WALL_R: pt0 = 0; break;
			case StageLine.WallType.ROOF: pt0 = 1; break;
			case StageLine.WallType.FLOOR: pt0 = 2; break;
			case StageLine.WallType.NONE: pt0 = -1; break;
			}
			switch (type1) {
			default:
			case StageLine.WallType.WALL_L:
			case StageLine.WallType.WALL_R: pt1 = 0; break;
			case StageLine.WallType.ROOF: pt1 = 1; break;
			case StageLine.WallType.FLOOR: pt1 = 2; break;
			case StageLine.WallType.NONE: pt1 = -1; break;
			}
			if (pt0 > pt1) {
				return -1;
			} else if (pt1 > pt0) {
				return 1;
			} else {
				return 0;
			}
		}


		/// <summary>
		/// Points gathered by PushOut's first pass; tri_ReceiveIntersection drops any beyond 16.
		/// </summary>
		Vector2[] tri_sect = new Vector2[16];
		int tri_numin = 0;
		/// <summary>
		/// Longest outward move found so far in PushOut's second pass.
		/// </summary>
		Vector2 tri_moveBack = Vector2.zero;
		/// <summary>
		/// The gathered point the second pass is currently shooting through.
		/// </summary>
		Vector2 tri_pti = Vector2.zero;
		/// <summary>
		/// Direction the shape is pushed; moves pointing against it are rejected.
		/// </summary>
		Vector2 tri_outDir = Vector2.zero;

		/// <summary>
		/// Triangle edges a-b, b-c and c-a, rebuilt by updTriLines on each PushOut call.
		/// </summary>
		LineMath.LineSegment[] tri_lines = new LineMath.LineSegment[3];
		void updTriLines(Triangle t) {
			tri_lines[0].Set(t.a, t.b);
			tri_lines[1].Set(t.b, t.c);
			tri_lines[2].Set(t.c, t.a);
		}
		void tri_ReceiveIntersection(Vector2 pt, bool edge) {
			if (tri_numin < StageEdgeMaxCount) {
				tri_sect[tri_numin] = pt;
				tri_numin ++;
			}
		}
		/// <summary>
		/// pt lies on the triangle's boundary on the line through tri_pti, so moving the shape by
		/// tri_pti - pt puts that boundary point onto the stage point; the longest such move
		/// pointing along tri_outDir is kept. Example: outDir (0,1), tri_pti (0,2) and pt (0,1.5)
		/// give (0,0.5), kept if longer than the current push.
		/// </summary>
		void tri_MoveBackIntersection(Vector2 pt, bool edge) {
			Vector2 vmb = tri_pti - pt;
			// debugged backwards facing pushes
			if (vmb.sqrMagnitude > tri_moveBack.sqrMagnitude && Vector2.Dot(tri_outDir, vmb) > 0) {
				tri_moveBack = vmb;
			}
		}
		/// <summary>
		/// Records where a stage segment meets the triangle: each edge crossing (two points when
		/// the segment overlaps an edge), each segment endpoint inside the triangle and, when two
		/// or more points were found, their average, which supplies an interior sample for a
		/// segment lying across the shape.
		/// </summary>
		void IntersectTriangleReceive(Triangle t, LineMath.LineSegment line) {
			Vector2 hit0;
			Vector2 hit1;
			Vector2 sum = Vector2.zero;
			int numHit = 0;
			for (int i = 0; i < 3; i ++) {
				int hits = LineMath.intersect2D_2Segments(line, tri_lines[i], out hit0, out hit1);
				if (hits == 1) {
					tri_ReceiveIntersection(hit0, false);
					sum += hit0;
					numHit ++;
				} else if (hits == 2) {
					tri_ReceiveIntersection(hit0, false);
					tri_ReceiveIntersection(hit1, false);
					sum += hit0;
					sum += hit1;
					numHit += 2;
				}
			}
			if (t.Inside(line.P0)) {
				tri_ReceiveIntersection(line.P0, true);
				sum += line.P0;
				numHit ++;
			}
			if (t.Inside(line.P1)) {
				tri_ReceiveIntersection(line.P1, true);
				sum += line.P1;
				numHit ++;
			}
			if (numHit > 1) {
				tri_ReceiveIntersection(sum / numHit, false);
			}
		}
		/// <summary>
		/// Same geometry as IntersectTriangleReceive, but each point found is offered to
		/// tri_MoveBackIntersection as a candidate boundary point instead of being stored.
		/// </summary>
		void IntersectTriangleMoveBack(Triangle t, LineMath.LineSegment line) {
			Vector2 hit0;
			Vector2 hit1;
			Vector2 sum = Vector2.zero;
			int numHit = 0;
			for (int i = 0; i < 3; i ++) {
				int hits = LineMath.intersect2D_2Segments(line, tri_lines[i], out hit0, out hit1);
				if (hits == 1) {
					tri_MoveBackIntersection(hit0, false);
					sum += hit0;
					numHit ++;
				} else if (hits == 2) {
					tri_MoveBackIntersection(hit0, false);
					tri_MoveBackIntersection(hit1, false);
					sum += hit0;
					sum += hit1;
					numHit += 2;
				}
			}
			if (t.Inside(line.P0)) {
				tri_MoveBackIntersection(line.P0, true);
				sum += line.P0;
				numHit ++;
			}
			if (t.Inside(line.P1)) {
				tri_MoveBackIntersection(line.P1, true);
				sum += line.P1;
				numHit ++;
			}
			if (numHit > 1) {
				tri_MoveBackIntersection(sum / numHit, false);
			}
		}
		/// <summary>
		/// Scratch shape, box and probe segment shared by both PushOut overloads and both
		/// CheckTouch overloads; each call resets them before use, so no state is carried between
		/// calls.
		/// </summary>
		Triangle t = new Triangle();
		AABB2D bbox = AABB2D.Default;
		LineMath.LineSegment ls = new LineMath.LineSegment(Vector2.zero, Vector2.zero);

		/// <summary>
		/// Set when the last PushOut gathered any point, even if the resulting push is zero.
		/// </summary>
		bool lastPushOutHit = false;
		private bool LastPushOutHit {
			get { return lastPushOutHit; }
		}
		/// <summary>
		/// Computes how far the triangle must move along outDir to clear the stage lines it
		/// overlaps. A line counts when it is off the ignored layer, has Solid at most PASS, shares
		/// a type bit, is not a PASS line while passThrough is set, and has a normal facing outDir.
		/// Pass one gathers overlap points; pass two shoots a segment along outDir through each and
		/// keeps the longest outward move. With no overlap the result is zero.
		/// </summary>
		private Vector2 PushOut(Vector2 tri0, Vector2 tri1, Vector2 tri2, Vector2 outDir, StageLine.WallType type, bool passThrough = true, StageLine.StageLayer ignoreStageLayer = StageLine.StageLayer.None) {
			t.Set(tri0, tri1, tri2);
			updTriLines(t);
			bbox.Reset();
			bbox.Include(tri0);
			bbox.Include(tri1);
			bbox.Include(tri2);
			tri_numin = 0;
			lastPushOutHit = false;

			StageLine[] nearby = CollideStage(bbox);
			foreach (StageLine l in nearby) {
				if (l.stageLayer != ignoreStageLayer && l.Solid <= StageLine.Solidity.PASS && (l.type & type) != 0 && !(l.Solid == StageLine.Solidity.PASS && passThrough) && !(Vector2.Dot(l.normal, outDir) <= 0)) {
					IntersectTriangleReceive(t, l.line);
				}
			}
			tri_outDir = outDir;
			tri_moveBack = Vector2.zero;
			for (int i = 0; i < tri_numin; i ++) {
				lastPushOutHit = true;
				tri_pti = tri_sect[i];
				// For a unit outDir this is a 2000-unit segment centred on the point, long enough
				// to cross the whole shape so every boundary point on that line is found.
				ls.Set(tri_pti + outDir * 1000, tri_pti - outDir * 1000);
				IntersectTriangleMoveBack(t, ls);
			}

			return tri_moveBack;
		}
		/// <summary>
		/// Quadrangle counterparts of the tri_ fields, used by the four-point PushOut.
		/// </summary>
		Vector2[] q_sect = new Vector2[16];
		int q_numin = 0;
		Vector2 q_moveBack = Vector2.zero;
		Vector2 q_pti = Vector2.zero;
		Vector2 q_outDir = Vector2.zero;

		LineMath.LineSegment[] q_lines = new LineMath.LineSegment[4];
		/// <summary>
		/// Edges run top, right, bottom, left and back to top.
		/// </summary>
		void updQuadLines(Quadrangle q) {
			q_lines[0].Set(q.top, q.right);
			q_lines[1].Set(q.right, q.bottom);
			q_lines[2].Set(q.bottom, q.left);
			q_lines[3].Set(q.left, q.top);
		}
		void q_ReceiveIntersection(Vector2 pt, bool edge) {
			if (q_numin < StageEdgeMaxCount) {
				q_sect[q_numin] = pt;
				q_numin ++;
			}
		}
		void q_MoveBackIntersection(Vector2 pt, bool edge) {
			Vector2 vmb = q_pti - pt;
			// debugged backwards facing pushes
			if (vmb.sqrMagnitude > q_moveBack.sqrMagnitude && Vector2.Dot(q_outDir, vmb) > 0) {
				q_moveBack = vmb;
			}
		}
		/// <summary>
		/// Quadrangle form of IntersectTriangleReceive, over four edges.
		/// </summary>
		void IntersectQuadrangleReceive(Quadrangle q, LineMath.LineSegment line) {
			Vector2 hit0;
			Vector2 hit1;
			Vector2 sum = Vector2.zero;
			int numHit = 0;
			for (int i = 0; i < 4; i ++) {
				int hits = LineMath.intersect2D_2Segments(line, q_lines[i], out hit0, out hit1);
				if (hits == 1) {
					q_ReceiveIntersection(hit0, false);
					sum += hit0;
					numHit ++;
				} else if (hits == 2) {
					q_ReceiveIntersection(hit0, false);
					q_ReceiveIntersection(hit1, false);
					sum += hit0;
					sum += hit1;
					numHit += 2;
				}
			}
			if (q.Inside(line.P0)) {
				q_ReceiveIntersection(line.P0, true);
				sum += line.P0;
				numHit ++;
			}
			if (q.Inside(line.P1)) {
				q_ReceiveIntersection(line.P1, true);
				sum += line.P1;
				numHit ++;
			}
			if (numHit > 1) {
				q_ReceiveIntersection(sum / numHit, false);
			}
		}
		/// <summary>
		/// Quadrangle form of IntersectTriangleMoveBack, feeding q_MoveBackIntersection.
		/// </summary>
		void IntersectQuadrangleMoveBack(Quadrangle q, LineMath.LineSegment line) {
			Vector2 hit0;
			Vector2 hit1;
			Vector2 sum = Vector2.zero;
			int numHit = 0;
			for (int i = 0; i < 4; i ++) {
				int hits = LineMath.intersect2D_2Segments(line, q_lines[i], out hit0, out hit1);
				if (hits == 1) {
					q_MoveBackIntersection(hit0, false);
					sum += hit0;
					numHit ++;
				} else if (hits == 2) {
					q_MoveBackIntersection(hit0, false);
					q_MoveBackIntersection(hit1, false);
					sum += hit0;
					sum += hit1;
					numHit += 2;
				}
			}
			if (q.Inside(line.P0)) {
				q_MoveBackIntersection(line.P0, true);
				sum += line.P0;
				numHit ++;
			}
			if (q.Inside(line.P1)) {
				q_MoveBackIntersection(line.P1, true);
				sum += line.P1;
				numHit ++;
			}
			if (numHit > 1) {
				q_MoveBackIntersection(sum / numHit, false);
			}
		}
		Quadrangle q = new Quadrangle();
		/// <summary>
		/// Four-point PushOut with the same line filter and two passes as the triangle form; the
		/// points are the quadrangle's top, bottom, left and right.
		/// </summary>
		public Vector2 PushOut(Vector2 qt, Vector2 qb, Vector2 ql, Vector2 qr, Vector2 outDir, StageLine.WallType type, bool passThrough = true, StageLine.StageLayer ignoreStageLayer = StageLine.StageLayer.None) {
			q.Set(qt, qb, ql, qr);
			updQuadLines(q);
			bbox.Reset();
			bbox.Include(qt);
			bbox.Include(qb);
			bbox.Include(ql);
			bbox.Include(qr);
			q_numin = 0;
			lastPushOutHit = false;

			StageLine[] nearby = CollideStage(bbox);
			foreach (StageLine l in nearby) {
				if (l.stageLayer != ignoreStageLayer && l.Solid <= StageLine.Solidity.PASS && (l.type & type) != 0 && !(l.Solid == StageLine.Solidity.PASS && passThrough) && !(Vector2.Dot(l.normal, outDir) <= 0)) {
					IntersectQuadrangleReceive(q, l.line);
				}
			}
			q_outDir = outDir;
			q_moveBack = Vector2.zero;
			for (int i = 0; i < q_numin; i ++) {
				lastPushOutHit = true;
				q_pti = q_sect[i];
				ls.Set(q_pti + outDir * 1000, q_pti - outDir * 1000);
				IntersectQuadrangleMoveBack(q, ls);
			}

			return q_moveBack;
		}

		/// <summary>
		/// Returns the first broad-phase line that passes the filter and touches the triangle, or
		/// the inactive StageLine.Default when none does. With passThrough set, FALL lines and
		/// lines whose Solid is PASS or higher are skipped; with it clear only layer and type
		/// filter. The first match in ready-list order wins, not the nearest.
		/// </summary>
		public StageLine CheckTouch(Vector2 tri0, Vector2 tri1, Vector2 tri2, StageLine.WallType type, bool passThrough = true, StageLine.StageLayer ignoreStageLayer = StageLine.StageLayer.None) {
			t.Set(tri0, tri1, tri2);
			bbox.Reset();
			bbox.Include(tri0);
			bbox.Include(tri1);
			bbox.Include(tri2);

			StageLine touchedLine = StageLine.Default;
			StageLine[] nearby = CollideStage(bbox);
			foreach (StageLine l in nearby) {
				if (l.stageLayer != ignoreStageLayer && ((l.Solid == StageLine.Solidity.FALL) && passThrough) == false && (l.type & type) != 0 && !(l.Solid >= StageLine.Solidity.PASS && passThrough) && t.TouchLine(l.start, l.end)) {
					touchedLine = l;
					break;
				}
			}
			return touchedLine;
		}
		/// <summary>
		/// Quadrangle form of CheckTouch with the same filter and first-match rule.
		/// </summary>
		public StageLine CheckTouch(Vector2 qt, Vector2 qb, Vector2 ql, Vector2 qr, StageLine.WallType type, bool passThrough = true, StageLine.StageLayer ignoreStageLayer = StageLine.StageLayer.None) {
			q.Set(qt, qb, ql, qr);
			bbox.Reset();
			bbox.Include(qt);
			bbox.Include(qb);
			bbox.Include(ql);
			bbox.Include(qr);

			StageLine touchedLine = StageLine.Default;
			StageLine[] nearby = CollideStage(bbox);
			foreach (StageLine l in nearby) {
				if (l.stageLayer != ignoreStageLayer && ((l.Solid == StageLine.Solidity.FALL) && passThrough) == false && (l.type & type) != 0 && !(l.Solid >= StageLine.Solidity.PASS && passThrough) && q.TouchLine(l.start, l.end)) {
					touchedLine = l;
					break;
				}
			}
			return touchedLine;
		}

		/// <summary>
		/// One slot of the edge table: order_added -1 marks an empty slot, hogger holds the
		/// addedToContextOrder of the agent holding the edge or -1, and framesWithoutRequest counts
		/// UpdateEdgeStates calls since the holder last asked for it.
		/// </summary>
		public struct EdgeState {
			public static EdgeState Default {
				get {
					var res = new EdgeState();
					res.order_added = -1;
					res.hogger = -1;
					return res;
				}
			}
			public int order_added;
			public StageEdge.EdgeDirection dir;
			public Vector2 position;
			public int hogger;
			public int framesWithoutRequest;
		}

		/// <summary>
		/// Reads slot edge, a slot index rather than an order number. Out of range it returns false
		/// with a zeroed EdgeState whose order_added is 0, so callers must go by the returned bool.
		/// </summary>
		public bool TryGetEdge(int edge, out EdgeState edgeState) {
			if (edge < 0 || edge >= StageEdgeMaxCount) {
				edgeState = new EdgeState();
				return false;
			} else {
				edgeState = maxEdges[edge];
				return edgeState.order_added > -1;
			}
		}

		/// <summary>
		/// Edge table size; the same constant also sizes the corner tables and caps the
		/// intersection and corner lists elsewhere.
		/// </summary>
		public const int StageEdgeMaxCount = 16;
		private EdgeState[] maxEdges = new EdgeState[StageEdgeMaxCount];
		/// <summary>
		/// Order number stored in each edge slot, -1 when free.
		/// </summary>
		private int[] edgeAddedToIndex = new int[StageEdgeMaxCount];
		private int nextEdgeAdded = 0;
		/// <summary>
		/// Per slot, the addedToContextOrder of the agent holding that edge, or -1; kept in step
		/// with EdgeState.hogger so holders can be found without reading the states.
		/// </summary>
		private int[] currentHoggers = new int[StageEdgeMaxCount];

		/// <summary>
		/// Empties every edge slot and releases every holder.
		/// </summary>
		private void PrepareEdges() {
			for (int i = 0; i < StageEdgeMaxCount; i++) {
				maxEdges[i] = EdgeState.Default;
				edgeAddedToIndex[i] = -1;
				currentHoggers[i] = -1;
			}
			nextEdgeAdded = 0;
		}
		/// <summary>
		/// Clears the pending grab list and restarts edge numbering but keeps the edge slots.
		/// </summary>
		private void DestroyCleanUpEdges() {
			wantGrabEdge.Clear();
			nextEdgeAdded = 0;
		}

		#region Grab Edge States
		/// <summary>
		/// Stores each edge whose order_added is -1 in a free slot with a new order number, its
		/// transform position and direction, and no holder; registered edges are left alone. The
		/// free-slot scan continues from the last slot filled, so once the table is full the
		/// remaining edges keep order_added -1.
		/// </summary>
		public void ActivateEdges(StageEdge[] edges) {
			var nextEmpty = 0;
			for (int i = 0; i < edges.Length; i++) {
				StageEdge edge = edges[i];
				if (edge.order_added == -1) {
					for (; nextEmpty < StageEdgeMaxCount; nextEmpty ++) {
						if (edgeAddedToIndex[nextEmpty] == -1) {
							var convert = EdgeState.Default;
							convert.order_added = nextEdgeAdded;
							convert.hogger = -1;
							convert.dir = edge.edgedirection;
							convert.framesWithoutRequest = 0;
							convert.position = edge.transform.position;
							edgeAddedToIndex[nextEmpty] = nextEdgeAdded;
							edge.order_added = nextEdgeAdded++;
							maxEdges[nextEmpty] = convert;
							currentHoggers[nextEmpty] = -1;
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Empties the slots of registered edges and sets their order_added back to -1. The slot
		/// scan only moves forward, so edges must come in ascending slot order; one whose slot lies
		/// behind the scan stays registered.
		/// </summary>
		public void DeactivateEdges(StageEdge[] edges) {
			var nextRemove = 0;
			for (int i = 0; i < edges.Length; i ++) {
				var edge = edges[i];
				if (edge.order_added > -1) {
					for (; nextRemove < StageEdgeMaxCount; nextRemove ++) {
						if (edgeAddedToIndex[nextRemove] == edge.order_added) {
							maxEdges[nextRemove] = EdgeState.Default;
							edgeAddedToIndex[nextRemove] = -1;
							edge.order_added = -1;
							currentHoggers[nextRemove] = -1;
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Copies each registered edge's transform position and direction into its slot so moving
		/// edges stay current, with the same forward-only scan.
		/// </summary>
		public void UpdateEdges(StageEdge[] edges) {
			var nextSearch = 0;
			for (int i = 0; i < edges.Length; i ++) {
				var edge = edges[i];
				if (edge.order_added > -1) {
					for (; nextSearch < StageEdgeMaxCount; nextSearch ++) {
						if (edgeAddedToIndex[nextSearch] == edge.order_added) {
							var update = maxEdges[nextSearch];
							update.position = edge.transform.position;
							update.dir = edge.edgedirection;
							maxEdges[nextSearch] = update;
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Ages every held edge and releases it once two calls pass without its holder calling
		/// TryGetCurrentEdge. Example: a grab sets the count to 0 and this call makes it 1; a
		/// request resets it to 0, otherwise the next call makes it 2 and frees the edge.
		/// </summary>
		public void UpdateEdgeStates() {
			for (int i = 0; i < StageEdgeMaxCount; i ++) {
				var me = maxEdges[i];
				if (me.order_added > -1 && me.hogger >= 0) {
					me.framesWithoutRequest ++;
					if (me.framesWithoutRequest > 1) {
						me.hogger = -1;
						me.framesWithoutRequest = 0;
						currentHoggers[i] = -1;
					}
					maxEdges[i] = me;
				}
			}
		}

		/// <summary>
		/// Finds the edge held by agent ga, returns its position and direction and resets its idle
		/// count, which keeps the hold alive. With ga below 0 or no held edge it returns false,
		/// position zero and direction Right.
		/// </summary>
		public bool TryGetCurrentEdge(int ga, out Vector2 edgePos, out StageEdge.EdgeDirection dir) {
			if (ga > -1) {
				for (int i = 0; i < StageEdgeMaxCount; i ++) {
					if (currentHoggers[i] == ga) {
						var me = maxEdges[i];
						edgePos = me.position;
						dir = me.dir;
						me.framesWithoutRequest = 0;
						maxEdges[i] = me;
						return true;
					}
				}
			}
			edgePos = Vector2.zero;
			dir = StageEdge.EdgeDirection.Right;
			return false;
		}

		/// <summary>
		/// Releases the edge held by ga, if any; an agent holds at most one edge, since
		/// TryGrabEdges passes over agents already holding one and gives each agent only the edge
		/// it chose.
		/// </summary>
		public void UnHogMe(int ga) {
			if (ga > -1) {
				for (int i = 0; i < StageEdgeMaxCount; i ++) {
					if (currentHoggers[i] == ga) {
						var me = maxEdges[i];
						me.hogger = -1;
						me.framesWithoutRequest = 0;
						maxEdges[i] = me;
						currentHoggers[i] = -1;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Agents eligible to grab in the current call; cleared at the start of TryGrabEdges and
		/// reused.
		/// </summary>
		List<GameAgent> wantGrabEdge = new List<GameAgent>();
		/// <summary>
		/// Four triangles, allocated on first use, joining the current grab box to the box shifted
		/// back by the movement so the band swept between them is tested too.
		/// </summary>
		Triangle[] storedTweentris;
		/// <summary>
		/// Per-agent snapshot for one TryGrabEdges call: current grab box, that box shifted back by
		/// the movement, body center, movement, facing sign and horizontal input of the latest
		/// buffered control state.
		/// </summary>
		public struct WantGrabEdgeState {
			public AABB2D bbox;
			public AABB2D prebbox;
			public Vector2 center;
			public Vector2 move;
			public float forward;
			public int ctrl_x;
			public WantGrabEdgeState(AABB2D b, AABB2D p, Vector2 c, Vector2 m, float f, int x) {
				bbox = b;
				prebbox = p;
				center = c;
				move = m;
				forward = f;
				ctrl_x = x;
			}
		}
		/// <summary>
		/// Lets agents latch onto edges. Each eligible agent chooses its nearest active edge inside
		/// its grab region; then each free edge goes to the nearest agent that chose it, which is
		/// turned, put into its grab state and teleported so its sync bone sits on the edge. An
		/// agent that loses to a nearer one gets nothing this call, and edges already held are not
		/// reassigned.
		/// </summary>
		public void TryGrabEdges(GameAgent[] agents) {
			wantGrabEdge.Clear();
			for (int i = 0; i < agents.Length; i ++) {
				GameAgentMovement move;
				GameAgentControls ctrl;
				// Eligible means movement and controls are present, collision and movement are
				// enabled, grabEdge is set and the agent holds no edge yet.
				if (agents[i].TryGetMovement(out move) && agents[i].TryGetControls(out ctrl) && !move.liveconfig.disableCollision && !move.liveconfig.disableMovement && move.liveconfig.grabEdge) {
					bool alreadyHogging = false;
					for (int j = 0; j < StageEdgeMaxCount; j ++) {
						if (currentHoggers[j] == agents[i].addedToContextOrder) {
							alreadyHogging = true;
							break;
						}
					}
					if (!alreadyHogging) {
						wantGrabEdge.Add(agents[i]);
					}
				}
			}
			var c = wantGrabEdge.Count;
			if (c == 0) {
				return;
			}
			var wantGrab = new WantGrabEdgeState[c];
			for (int i = 0; i < c; i ++) {
				var ga = wantGrabEdge[i];
				GameAgentMovement gam;
				ga.TryGetMovement(out gam);
				GameAgentControls gac;
				ga.TryGetControls(out gac);
				AABB2D bbox = AABB2D.Default;
				AABB2D prebbox = AABB2D.Default;
				Vector2 center = ga.GetCenter();
				// When framesSinceTeleport is not above 0 the movement counts as zero, so the
				// shifted box equals the current one and nothing is swept across a teleport.
				Vector2 move = gam.moveVel * (gam.framesSinceTeleport > 0 ? ga.move_dt_f : 0);
				float forward = ga.ForwardDir;
				// Forward and back extents are multiplied by the facing sign, so with forward -1
				// the forward reach extends to the left.
				bbox.Include(center + Vector2.right * gam.liveconfig.grabEdgeExtendFwd * forward);
				bbox.Include(center + Vector2.left * gam.liveconfig.grabEdgeExtendBack * forward);
				bbox.Include(center + Vector2.up * gam.liveconfig.grabEdgeExtendUp);
				bbox.Include(center + Vector2.down * gam.liveconfig.grabEdgeExtendDown);
				prebbox.Include(center + Vector2.right * gam.liveconfig.grabEdgeExtendFwd * forward - move);
				prebbox.Include(center + Vector2.left * gam.liveconfig.grabEdgeExtendBack * forward - move);
				prebbox.Include(center + Vector2.up * gam.liveconfig.grabEdgeExtendUp - move);
				prebbox.Include(center + Vector2.down * gam.liveconfig.grabEdgeExtendDown - move);
				wantGrab[i] = new WantGrabEdgeState(bbox, prebbox, center, move, forward, gac.LastBuffer[0].state.Horizontal);
			}

			if (storedTweentris == null) {
				storedTweentris = new Triangle[4];
				storedTweentris[0] = new Triangle();
				storedTweentris[1] = new Triangle();
				storedTweentris[2] = new Triangle();
				storedTweentris[3] = new Triangle();
			}

			var foundEdge = new int[c];
			var minDist = new float[c];
			for (int i = 0; i < c; i ++) {
				var wg = wantGrab[i];
				// Each pair of triangles covers the parallelogram between one diagonal of the
				// current box and the same diagonal of the shifted box.
				storedTweentris[0].Set(wg.bbox.topl, wg.bbox.botr, wg.prebbox.topl);
				storedTweentris[1].Set(wg.bbox.botr, wg.prebbox.topl, wg.prebbox.botr);
				storedTweentris[2].Set(wg.bbox.topr, wg.bbox.botl, wg.prebbox.topr);
				storedTweentris[3].Set(wg.bbox.botl, wg.prebbox.topr, wg.prebbox.botl);
				var closestEdge = -1;
				var closestDist = float.MaxValue;
				for (int j = 0; j < StageEdgeMaxCount; j ++) {
					var edgeIt = maxEdges[j];
					if (edgeIt.order_added >= 0) {
						// An edge is passed over while the agent faces one way and holds input the
						// same way: facing right with right held ignores Right edges, facing left
						// with left held ignores Left edges.
						switch (edgeIt.dir) {
						case StageEdge.EdgeDirection.Right:
							if (wg.forward > 0 && wg.ctrl_x == 1) {
								continue;
							}
							break;
						case StageEdge.EdgeDirection.Left:
							if (wg.forward < 0 && wg.ctrl_x == -1) {
								continue;
							}
							break;
						}
						if (wg.bbox.Inside(edgeIt.position)
							|| wg.prebbox.Inside(edgeIt.position)
							|| storedTweentris[0].Inside(edgeIt.position)
							|| storedTweentris[1].Inside(edgeIt.position)
							|| storedTweentris[2].Inside(edgeIt.position)
							|| storedTweentris[3].Inside(edgeIt.position)
						) {
							// Squared distance from the body center; only a strictly nearer edge
							// replaces the choice, so a tie keeps the lower slot.
							var edgeDist = (((edgeIt.position) - wg.center).sqrMagnitude);
							if (closestDist > edgeDist) {
								closestDist = edgeDist;
								closestEdge = j;
							}
						}
					}
				}
				foundEdge[i] = closestEdge;
				minDist[i] = closestDist;
			}
			// Second pass settles contests: each free active edge goes to the agent with the
			// smallest distance among those that chose it, and a tie keeps the earlier agent in
			// the list.
			for (int i = 0; i < StageEdgeMaxCount; i ++) {
				var me = maxEdges[i];
				if (me.hogger < 0 && me.order_added >= 0) {
					var closestEdgeAgent = -1;
					var closestDist = float.MaxValue;
					for (int j = 0; j < c; j ++) {
						if (foundEdge[j] == i && closestDist > minDist[j]) {
							closestEdgeAgent = j;
							closestDist = minDist[j];
						}
					}
					if (closestEdgeAgent > -1) {
						var ga = wantGrabEdge[closestEdgeAgent];
						GameAgentMovement gam;
						if (ga.TryGetMovement(out gam)) {
							// A Left edge sets direction 1 on the agent and any other edge sets
							// -1.
							gam.SetDirection(me.dir == StageEdge.EdgeDirection.Left ? 1 : -1);
							GameAgentStateMachine gasm;
							if (ga.TryGetStateMachine(out gasm)) {
								gasm.CancelToState(gasm.GetStateId(gam.GrabEdgeStateId));
							}
							GameAgentBones gab;
							if (ga.TryGetBones(out gab)) {
								gab.SetConfigRotations();
								// Teleports by the edge position minus the sync bone's offset from
								// the movement position, so the bone rather than the body origin
								// lands on the edge; SetConfigRotations is called before the bone
								// position is read.
								gam.TeleportTo(me.position - ((Vector2)gab.syncBone.position - gam.MovementState.worldPos));
								gam.EffectTeleport();
							}
						}
						// The hold is recorded even when the agent lacked movement or bones and
						// was not moved.
						me.hogger = ga.addedToContextOrder;
						currentHoggers[i] = ga.addedToContextOrder;
						me.framesWithoutRequest = 0;
						maxEdges[i] = me;
					}
				}
			}
		}
		/// <summary>
		/// Enumerates copies of the occupied edge slots in slot order; changing them leaves the
		/// table as it is.
		/// </summary>
		public IEnumerable<EdgeState> ActiveEdges() {
			for (int i = 0; i < StageEdgeMaxCount; i++) {
				EdgeState es = maxEdges[i];
				if (es.order_added > -1) {
					yield return es;
				}
			}
		}
		#endregion

		#region GameStage
		/// <summary>
		/// Per-body movement options read by the movement steps, TrackParent and FillWallInfo;
		/// copied field by field and serialized in a fixed order.
		/// </summary>
		[System.Serializable]
		public class MovementConfig {
			public bool getParented = false;
			public bool leaveEdges = false;
			public bool passThrough = false;
			public bool fallThrough = false;
			public bool ignoreMovingStage = false;
			public bool bounce = false;
			public bool stop = false;
			public bool leaveParent = false;
			public StageLine.StageLayer ignoreStageLayer = StageLine.StageLayer.None;
			public float inheritParentVel = 0;
			public float leaveEdgeRestrict = 0;

			public bool simpleFreeMovement = false;
			public float simpleRadius = 0;

			public void CopyFrom(MovementConfig other) {
				this.getParented = other.getParented;
				this.leaveEdges = other.leaveEdges;
				this.passThrough = other.passThrough;
				this.fallThrough = other.fallThrough;
				this.ignoreMovingStage = other.ignoreMovingStage;
				this.bounce = other.bounce;
				this.stop = other.stop;
				this.leaveParent = other.leaveParent;
				this.inheritParentVel = other.inheritParentVel;
				this.ignoreStageLayer = other.ignoreStageLayer;
				this.leaveEdgeRestrict = other.leaveEdgeRestrict;
				this.simpleFreeMovement = other.simpleFreeMovement;
				this.simpleRadius = other.simpleRadius;
			}
			/// <summary>
			/// Lays the options out in four rows of editor controls, writing each edited value
			/// straight back into its field.
			/// </summary>
			public void EditDraw(EditDrawer ed) {
				ed.Vertical(0, (r) => {
					GUI.Box(r, GUIContent.none);
					ed.Horizontal(0, (rr) => {
						getParented = ed.Toggle("Get Parented", getParented);
						leaveEdges = ed.Toggle("Leave Edges", leaveEdges);
						ignoreMovingStage = ed.Toggle("Ignore Moving Stage", ignoreMovingStage);
					});
					ed.Horizontal(0, (rr) => {
						passThrough = ed.Toggle("Passthrough", passThrough);
						fallThrough = ed.Toggle("Fallthrough", fallThrough);
						bounce = ed.Toggle("Bounce", bounce);
						stop = ed.Toggle("Stop", stop);
						leaveParent = ed.Toggle("Leave Parent", leaveParent);
					});
					ed.Horizontal(0, (rr) => {
						inheritParentVel = ed.FloatField("Inherit Parent Vel", inheritParentVel);
						ignoreStageLayer = (StageLine.StageLayer)ed.EnumPopup("Ignore Stage Layer", ignoreStageLayer);
					});
					ed.Horizontal(0, (rr) => {
						simpleFreeMovement = ed.Toggle("Simple Free Move", simpleFreeMovement);
						simpleRadius = ed.FloatField("Simple Radius", simpleRadius);
					});
				});
			}
			/// <summary>
			/// Format: a version int (1 here), eight flags written as 7 or 0, the layer as an int,
			/// two floats, then the version-1 flag and float; ReadSerial must read in exactly this
			/// order.
			/// </summary>
			public void WriteSerial(BulkSerialize.Writer w) {
				w.AddInt(1);
				w.AddInt(this.getParented ? 7 : 0);
				w.AddInt(this.leaveEdges ? 7 : 0);
				w.AddInt(this.passThrough ? 7 : 0);
				w.AddInt(this.fallThrough ? 7 : 0);
				w.AddInt(this.ignoreMovingStage ? 7 : 0);
				w.AddInt(this.bounce ? 7 : 0);
				w.AddInt(this.stop ? 7 : 0);
				w.AddInt(this.leaveParent ? 7 : 0);
				w.AddInt((int)this.ignoreStageLayer);
				w.AddFloat(this.inheritParentVel);
				w.AddFloat(this.leaveEdgeRestrict);
				w.AddInt(this.simpleFreeMovement ? 7 : 0);
				w.AddFloat(this.simpleRadius);
			}
			public void ReadSerial(BulkSerialize.Reader r) {
				// Flags are read as any value above 0; data with version 0 ends before the
				// simple-movement fields, which then keep their current values.
				var ver = r.GetNextInt();
				this.getParented = r.GetNextInt() > 0;
				this.leaveEdges = r.GetNextInt() > 0;
				this.passThrough = r.GetNextInt() > 0;
				this.fallThrough = r.GetNextInt() > 0;
				this.ignoreMovingStage = r.GetNextInt() > 0;
				this.bounce = r.GetNextInt() > 0;
				this.stop = r.GetNextInt() > 0;
				this.leaveParent = r.GetNextInt() > 0;
				this.ignoreStageLayer = (StageLine.StageLayer)r.GetNextInt();
				this.inheritParentVel = r.GetNextFloat();
				this.leaveEdgeRestrict = r.GetNextFloat();
				if (ver > 0) {
					this.simpleFreeMovement = r.GetNextInt() > 0;
					this.simpleRadius = r.GetNextFloat();
				}
			}
		}


		/// <summary>
		/// A group of spawn transforms; spawnType with playerCountOrTeamIndex selects it for the
		/// cache, while the fallback search matches the older index field.
		/// </summary>
		[System.Serializable]
		public struct StageSpawn {
			public SpawnPointType spawnType;
			[Tooltip("deprecated, transition to using playerCountOrTeamIndex")]
			public int index;
			public int playerCountOrTeamIndex;
			public Transform[] spawns;
			/// <summary>
			/// Wraps index around the transform count, so 3 transforms and index 4 give transform
			/// 1; an empty or missing list, or a null transform, gives the origin.
			/// </summary>
			public Vector2 GetSpawnPoint(int index) {
				if (spawns == null || spawns.Length == 0) {
					return Vector2.zero;
				}
				var trans = spawns[index % spawns.Length];
				if (trans == null) {
					return Vector2.zero;
				}
				return trans.position;
			}
		}
		public enum SpawnPointType {
			Single,
			Team,
			Respawn,
		}
		/// <summary>
		/// Spawn groups in the order given to SetSpawnPoints; the fallback lookups search them
		/// front to back.
		/// </summary>
		public StageSpawn[] spawnPoints = new StageSpawn[0];

        /// <summary>
        /// True only when SetSpawnPoints found all seven cached kinds; only then do the Get methods
        /// use the cached entries.
        /// </summary>
        bool fullSetup = false;
        StageSpawn sp_respawn;
        StageSpawn sp_ffa_2p;
        StageSpawn sp_ffa_3p;
        StageSpawn sp_ffa_4p;
        StageSpawn sp_team_0;
        StageSpawn sp_team_1;
        StageSpawn sp_team_2;
        /// <summary>
        /// Stores the list and caches one entry per kind: respawn, free-for-all for 2, 3 and 4
        /// players, and teams 0 to 2. A later entry of the same kind replaces an earlier one, and
        /// entries with other counts are not cached.
        /// </summary>
        public void SetSpawnPoints(StageSpawn[] spawns) {
            this.spawnPoints = spawns;
            bool set_respawn = false;
            bool set_ffa_2p = false;
            bool set_ffa_3p = false;
            bool set_ffa_4p = false;
            bool set_team_0 = false;
            bool set_team_1 = false;
            bool set_team_2 = false;
			for (int i = 0; i < spawnPoints.Length; i ++) {
				StageSpawn spawn = spawnPoints[i];
				switch (spawn.spawnType) {
                    case SpawnPointType.Respawn:
                        sp_respawn = spawn;
                        set_respawn = true;
                        break;
                    case SpawnPointType.Single:
                        switch (spawn.playerCountOrTeamIndex) {
                            case 2:
                                sp_ffa_2p = spawn;
                                set_ffa_2p = true;
                                break;
                            case 3:
                                sp_ffa_3p = spawn;
                                set_ffa_3p = true;
                                break;
                            case 4:
                                sp_ffa_4p = spawn;
                                set_ffa_4p = true;
                                break;
                        }
                        break;
                    case SpawnPointType.Team:
                        switch (spawn.playerCountOrTeamIndex) {
                            case 0:
                                sp_team_0 = spawn;
                                set_team_0 = true;
                                break;
                            case 1:
                                sp_team_1 = spawn;
                                set_team_1 = true;
                                break;
                            case 2:
                                sp_team_2 = spawn;
                                set_team_2 = true;
                                break;
                        }
                        break;

                }
            }
            fullSetup = set_respawn && set_ffa_2p && set_ffa_3p && set_ffa_4p && set_team_0 && set_team_1 && set_team_2;
        }
		/// <summary>
		/// Fallback search in which the first group of the requested type decides: Respawn takes
		/// transform 0, while other types also need the deprecated index field to equal index, then
		/// Team picks teamIndex modulo the transform count and Single takes transform 0. No match
		/// gives the origin.
		/// </summary>
		private Vector2 GetSpawnPoint(SpawnPointType spawnType, int index, int teamIndex) {
			for (int i = 0; i < spawnPoints.Length; i ++) {
				if (spawnPoints[i].spawnType == spawnType) {
					if (spawnType == SpawnPointType.Respawn) {
						return spawnPoints[i].spawns[0].position;
					} else {
						if (spawnPoints[i].index == index) {
							if (spawnType == SpawnPointType.Team) {
								return spawnPoints[i].spawns[teamIndex % spawnPoints[i].spawns.Length].position;
							} else {
								return spawnPoints[i].spawns[0].position;
							}
						}
					}
				}
			}
			return Vector2.zero;
		}
		public Vector2 GetRespawnPoint() {
            if (fullSetup) {
                return sp_respawn.GetSpawnPoint(0);
            }
			return GetSpawnPoint(SpawnPointType.Respawn, 0, 0);
		}
		/// <summary>
		/// Player counts other than 2, 3 and 4 use the fallback search even when fullSetup is set.
		/// </summary>
		public Vector2 GetFFASpawnPoint(int playerCount, int playerIndex) {
            if (fullSetup) {
                switch (playerCount) {
                    case 2: return sp_ffa_2p.GetSpawnPoint(playerIndex);
                    case 3: return sp_ffa_3p.GetSpawnPoint(playerIndex);
                    case 4: return sp_ffa_4p.GetSpawnPoint(playerIndex);
                }
            }
			return GetSpawnPoint(SpawnPointType.Single, playerIndex, 0);
		}
		/// <summary>
		/// Team orders 0 to 2 use the cache; other orders, or an incomplete setup, use the
		/// fallback, which matches teamOrder against the index field.
		/// </summary>
		public Vector2 GetTeamSpawnPoint(int teamCount, int teamOrder, int positionOnTeam) {
            if (fullSetup) {
                switch (teamOrder) {
                    case 0: return sp_team_0.GetSpawnPoint(positionOnTeam);
                    case 1: return sp_team_1.GetSpawnPoint(positionOnTeam);
                    case 2: return sp_team_2.GetSpawnPoint(positionOnTeam);
                }
            }
			return GetSpawnPoint(SpawnPointType.Team, teamOrder, positionOnTeam);
		}

		/// <summary>
		/// Which sides of the body touch stage lines, with their normals; Clear sets each normal to
		/// the direction opposite its side, top pointing down and left pointing right.
		/// </summary>
		public struct MovementWalls {
			public Vector2 normalTop;
			public Vector2 normalBottom;
			public Vector2 normalRight;
			public Vector2 normalLeft;
			public bool touchTop;
			public bool touchBottom;
			public bool touchRight;
			public bool touchLeft;
			public void Clear() {
				this.normalTop = Vector2.down;
				this.normalBottom = Vector2.up;
				this.normalRight = Vector2.left;
				this.normalLeft = Vector2.right;
				this.touchTop = false;
				this.touchBottom = false;
				this.touchRight = false;
				this.touchLeft = false;
			}
		}
		/// <summary>
		/// Movement state of one body: position, its collision quadrangle now and before the last
		/// step, the line it stands on and where along it, and pending movement. The movement steps
		/// read and rewrite it in place.
		/// </summary>
		public class MovementState {
			public Vector2 worldPos;
			// unit direction the movement will take place
			public Vector2 moveDir;
			// total allowed movement
			public Vector2 moveBy;
			// parent is on ground
			public bool grounded;
			// This is a dryness factor
			public float friction;
			// Previous parent counter
			public int prevparentcounter;
			// stage line we are standing on
			public StageLine parent = StageLine.Default;
			public StageLine prevparent = StageLine.Default;
			public Quadrangle currentQuad = new Quadrangle();
			public Quadrangle prevQuad = new Quadrangle();
			/// <summary>
			/// Position along parent as a fraction of its length: 0 at its start, 1 at its end.
			/// </summary>
			public float atRatio;
			/// <summary>
			/// Set by ParentEdgeHandling to -1 or +1 when stopped at the start or end of the
			/// parent, and cleared when walking on without the push pass or when losing the parent.
			/// </summary>
			public float atEdge;
			/// <summary>
			/// Movement picked up from parent lines: their Movement value is added when leaving a
			/// line and subtracted when joining one.
			/// </summary>
			public Vector2 inheritMovement;

			/// <summary>
			/// True only during PerformMovement's push pass, which makes ParentMovement keep
			/// atEdge.
			/// </summary>
			public bool pushTravel;
			public MovementWalls walls;

			public MovementEventData eventData;

			public MovementConfig config = new MovementConfig();

			public void Clear() {
				this.worldPos = Vector2.zero;
				this.moveDir = Vector2.zero;
				this.moveBy = Vector2.zero;
				this.currentQuad.Set(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
				this.prevQuad.Set(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
				this.grounded = false;
				this.friction = 0f;
				this.parent = StageLine.Default;
				this.prevparent = StageLine.Default;
				this.prevparentcounter = 0;
				this.atRatio = 0f;
				this.atEdge = 0;
				this.inheritMovement = Vector2.zero;

				this.pushTravel = false;
				walls.Clear();

				this.eventData.bouncePosition = Vector2.zero;
				this.eventData.bounceNormal = Vector2.zero;
			}

			/// <summary>
			/// Moves the current parent into prevparent, unless both carry the same order number,
			/// in which case prevparent is cleared. grounded follows whether the new parent is
			/// active, and an inactive one clears atEdge. The floor probes skip prevparent, so a
			/// body does not land straight back on a line it just left.
			/// </summary>
			public void SetNewParent(StageLine sl) {
				this.prevparentcounter = 0;
				this.prevparent = this.parent;
				this.parent = sl;
				if (this.parent.order_added == this.prevparent.order_added) {
					this.prevparent = StageLine.Default;
				}
				this.grounded = this.parent.Active;
				if (!this.grounded) {
					this.atEdge = 0;
				}
			}
			/// <summary>
			/// Acts only on an active parent: carries that line's Movement at the current ratio
			/// into inheritMovement, detaches, resets the ratio and reports LeftParent.
			/// </summary>
			public void LeaveParent(GameAgentMovement callback) {
				if (this.parent.Active) {
					this.inheritMovement += this.parent.Movement(this.atRatio, false);
					this.SetNewParent(StageLine.Default);
					this.atRatio = 0;
					if (callback != null) {
						callback.MovementCallback(MovementEvent.LeftParent);
					}
				}
			}
			/// <summary>
			/// Keeps a grounded body on its parent after the parent moves. It detaches when
			/// leaveParent is set or the parent is inactive, NONE or any non-floor type. Otherwise
			/// the body is placed at the same ratio on the line's new position and the quad
			/// follows; with getParented, a floor other than the parent crossed on that path
			/// becomes the new parent.
			/// </summary>
			public void TrackParent(GameStage stage, GameAgentMovement callback) {
				if (grounded) {
					if (this.config.leaveParent) {
						this.LeaveParent(callback);
						return;
					} else if (!parent.Active || parent.type == StageLine.WallType.NONE || (parent.type & StageLine.WallType.NOTFLOOR) > 0) {
						this.LeaveParent(callback);
						return;
					}
				}
				if (grounded) {
					// oldP is the same ratio on the line's previous position, so worldPos - oldP
					// is how far the line carried the body.
					Vector2 oldP = this.parent.startprev + this.parent.dirprev * this.atRatio;
					this.worldPos = this.parent.start + this.parent.dir * this.atRatio;
					if (this.config.getParented) {
						AABB2D bbox = AABB2D.Default;
						bbox.Reset();
						bbox.Include(oldP);
						bbox.Include(this.worldPos);
						Vector2 endUpAt;
						Vector2 hitV;
						StageLine sl;
						if (stage.HitStage(StageLine.WallType.FLOOR, bbox, oldP, this.worldPos, out hitV, out endUpAt, out sl, false, false, parent.order_added, -1, config.ignoreStageLayer)) {
							this.inheritMovement += this.parent.Movement(this.atRatio, false);
							this.SetNewParent(sl);
							this.atEdge = 0;
							// Distance from the new line's start to where the sweep ended, clamped
							// to the line's length, sets the ratio on it.
							float newLen = Mathf.Clamp((oldP + endUpAt - sl.start).magnitude, 0, sl.length);
							this.CalcRatio(newLen);
							this.worldPos = sl.start + sl.dir * this.atRatio;
							this.currentQuad.Move(this.worldPos - oldP);
							this.inheritMovement -= sl.Movement(this.atRatio, true);
							if (callback != null) {
								callback.MovementCallback(MovementEvent.NewParent);
							}
						} else {
							this.currentQuad.Move(this.worldPos - oldP);
						}
					} else {
						this.currentQuad.Move(this.worldPos - oldP);
					}
				}
			}
			/// <summary>
			/// Rebuilds walls from scratch. Airborne in simple free movement, it marks each side
			/// whose type matches an active line crossing a box around the middle grown by
			/// simpleRadius + 0.1, and lines of combined or NONE type mark nothing. Otherwise it
			/// probes each side with a thin triangle.
			/// </summary>
			public void FillWallInfo(GameStage stage) {
				walls.Clear();
				if (this.config.simpleFreeMovement && !this.grounded) {
					AABB2D collide = AABB2D.Default;
					collide.Include(this.currentQuad.mid);
					collide.Grow(this.config.simpleRadius + 0.1f);
					foreach (var l in stage.CollideStage(collide)) {
						if (l.Active && collide.IntersectsLineSegment(l.line)) {
							switch (l.type) {
							case StageLine.WallType.NONE:
								break;
							case StageLine.WallType.ROOF:
								walls.touchTop = true;
								walls.normalTop = l.normal;
								break;
							case StageLine.WallType.FLOOR:
								walls.touchBottom = true;
								walls.normalBottom = l.normal;
								break;
							case StageLine.WallType.WALL_R:
								walls.touchRight = true;
								walls.normalRight = l.normal;
								break;
							case StageLine.WallType.WALL_L:
								walls.touchLeft = true;
								walls.normalLeft = l.normal;
								break;
							}
						}
					}
					return;
				}
				Vector2 mid = this.currentQuad.mid;
				// Each probe triangle has its tip 0.1 beyond one quad point and its base on the
				// midpoints between the center and the two neighbouring points; only the bottom
				// probe honours passThrough.
				StageLine stageTop = stage.CheckTouch(this.currentQuad.top + Vector2.up * 0.1f, (mid + this.currentQuad.right) * 0.5f, (mid + this.currentQuad.left) * 0.5f, StageLine.WallType.ROOF, false, this.config.ignoreStageLayer);
				StageLine stageBot = stage.CheckTouch(this.currentQuad.bottom + Vector2.down * 0.1f, (mid + this.currentQuad.left) * 0.5f, (mid + this.currentQuad.right) * 0.5f, StageLine.WallType.FLOOR, this.config.passThrough, this.config.ignoreStageLayer);
				StageLine stageRig = stage.CheckTouch(this.currentQuad.right + Vector2.right * 0.1f, (mid + this.currentQuad.bottom) * 0.5f, (mid + this.currentQuad.top) * 0.5f, StageLine.WallType.WALL_R, false, this.config.ignoreStageLayer);
				StageLine stageLef = stage.CheckTouch(this.currentQuad.left + Vector2.left * 0.1f, (mid + this.currentQuad.top) * 0.5f, (mid + this.currentQuad.bottom) * 0.5f, StageLine.WallType.WALL_L, false, this.config.ignoreStageLayer);
				if (stageTop.Active) {
					walls.touchTop = true;
					walls.normalTop = stageTop.normal;
				}
				if (stageBot.Active) {
					walls.touchBottom = true;
					walls.normalBottom = stageBot.normal;
				}
				if (stageRig.Active) {
					walls.touchRight = true;
					walls.normalRight = stageRig.normal;
				}
				if (stageLef.Active) {
					walls.touchLeft = true;
					walls.normalLeft = stageLef.normal;
				}
			}
			/// <summary>
			/// Example: atLength 2.5 on a line with invlength 0.1 gives ratio 0.25; without an
			/// active parent the ratio is 0.
			/// </summary>
			public void CalcRatio(float atLength) {
				if (this.parent.Active) {
					this.atRatio = (atLength) * this.parent.invlength;
				} else {
					this.atRatio = 0;
				}
			}
			/// <summary>
			/// Quads are copied point by point and config field by field, so the two states share
			/// neither object afterwards.
			/// </summary>
			public void CopyFrom(MovementState other) {
				this.worldPos = other.worldPos;
				this.moveDir = other.moveDir;
				this.moveBy = other.moveBy;
				this.currentQuad.CopyPts(other.currentQuad);
				this.prevQuad.CopyPts(other.prevQuad);
				this.config.CopyFrom(other.config);
				this.grounded = other.grounded;
				this.friction = other.friction;
				this.parent = other.parent;
				this.prevparent = other.prevparent;
				this.prevparentcounter = other.prevparentcounter;
				this.atRatio = other.atRatio;
				this.atEdge = other.atEdge;
				this.inheritMovement = other.inheritMovement;
				this.pushTravel = other.pushTravel;
				this.walls = other.walls;
				this.eventData = other.eventData;
			}
			/// <summary>
			/// Copies only position and parent data; quads, movement and config stay as they are.
			/// </summary>
			public void CopyPosition(MovementState other) {
				this.worldPos = other.worldPos;
				this.grounded = other.grounded;
				this.parent = other.parent;
				this.atRatio = other.atRatio;
				this.atEdge = other.atEdge;
			}
		}

		public struct MovementEventData {
			public Vector2 bouncePosition;
			public Vector2 bounceNormal;
		}
		/// <summary>
		/// Bit values; each MovementCallback call in this code passes a single flag.
		/// </summary>
		public enum MovementEvent {
			None = 0,
			Stopped = 1 << 0,
			Bounce = 1 << 1,
			NewParent = 1 << 2,
			Landed = 1 << 3,
			LeftParent = 1 << 4,
			LeftEdge = 1 << 5,
			StoppedAtEdge = 1 << 6,
		}

		/// <summary>
		/// Result of one movement step: which step runs next and, for FreeCorner, the corner to
		/// round; ignoreTop names a line the next free step's top probe skips, -1 for none.
		/// </summary>
		public struct NextParams {
			public enum NextCall {
				None,
				Free,
				FreeCorner,
				Parent,
				Edge,
				Push,
			}
			public NextCall next;
			public int ignoreTop;
			public MovementCorner.CornerType cornerType;
			public Vector2 cornerPoint;
			public Vector2 cornerNormal;
		}

		/// <summary>
		/// A corner where two stage lines meet: its point, outward normal and quadrant.
		/// </summary>
		public struct MovementCorner {
			public Vector2 pt;
			public Vector2 n;
			public CornerType t;
			public enum CornerType {
				None,
				NW,
				NE,
				SW,
				SE
			}
			public void Set(Vector2 point, Vector2 normal, CornerType corner) {
				this.pt = point;
				this.n = normal;
				this.t = corner;
			}
		}
		/// <summary>
		/// Reset to default corners by PrepareStage.
		/// </summary>
		MovementCorner[] maxCorners = new MovementCorner[StageEdgeMaxCount];
		/// <summary>
		/// Moves the body in two phases. When moveDir is non-zero it first runs the parent chain if
		/// grounded or the free chain otherwise. Then, unless the body is airborne in simple free
		/// movement, a push pass moves it out of overlaps with bounce off and leaving edges
		/// allowed; config, moveBy and moveDir are restored afterwards so the push does not change
		/// the intended movement.
		/// </summary>
		public void PerformMovement(ref MovementState moveState, GameAgentMovement callback) {
			if (moveState.moveDir != Vector2.zero) {
				if (moveState.grounded) {
					this.TraverseLoop(NextParams.NextCall.Parent, ref moveState, callback);
				} else {
					this.TraverseLoop(NextParams.NextCall.Free, ref moveState, callback);
				}
			}
			if (!moveState.config.simpleFreeMovement || moveState.grounded) {
				moveState.pushTravel = true;
				bool ogConfBounce = moveState.config.bounce;
				bool ogConfLeave = moveState.config.leaveEdges;
				float ogConfLeaveAmount = moveState.config.leaveEdgeRestrict;
				var ogConfMoveBy = moveState.moveBy;
				var ogConfMoveDir = moveState.moveDir;
				moveState.config.bounce = false;
				moveState.config.leaveEdges = true;
				this.TraverseLoop(NextParams.NextCall.Push, ref moveState, callback);
				moveState.config.bounce = ogConfBounce;
				moveState.config.leaveEdges = ogConfLeave;
				moveState.config.leaveEdgeRestrict = ogConfLeaveAmount;
				moveState.moveBy = ogConfMoveBy;
				moveState.moveDir = ogConfMoveDir;
				moveState.pushTravel = false;
			}
		}
		/// <summary>
		/// Runs steps until one returns None, at most 15 per call; when the budget runs out the
		/// state stays as the last step left it. Example: Free lands on a floor, Parent walks to
		/// its end, Edge drops off, Free continues, using four steps.
		/// </summary>
		void TraverseLoop(NextParams.NextCall startCall, ref MovementState moveState, GameAgentMovement callback) {
			NextParams np;
			var next = startCall;
			np = new NextParams();
			np.next = next;
			np.cornerNormal = Vector2.up;
			np.cornerPoint = Vector2.zero;
			np.cornerType = MovementCorner.CornerType.None;
			np.ignoreTop = -1;
			int saveFromInfiniteLoop = 15;
			while (next != NextParams.NextCall.None) {
				if (--saveFromInfiniteLoop < 0) {
					break;
				}
				switch (next) {
				case NextParams.NextCall.Free:
					if (moveState.config.simpleFreeMovement) {
						np = this.SimpleFreeMovement(np, ref moveState, callback, np.ignoreTop);
					} else {
						np = this.FreeMovement(np, ref moveState, callback, np.ignoreTop);
					}
					next = np.next;
					break;
				case NextParams.NextCall.FreeCorner:
					np = this.FreeCornerMovement(np, ref moveState, callback);
					next = np.next;
					break;
				case NextParams.NextCall.Parent:
					np = this.ParentMovement(np, ref moveState, callback);
					next = np.next;
					break;
				case NextParams.NextCall.Edge:
					np = this.ParentEdgeHandling(np, ref moveState, callback);
					next = np.next;
					break;
				case NextParams.NextCall.Push:
					np = this.PushTravel(np, ref moveState, callback);
					next = np.next;
					break;
				}
			}
		}

		/// <summary>
		/// Picks the quadrant from the normal's signs: y above 0 gives N and x above 0 gives E,
		/// while a zero component counts as S or W, so (0,1) gives NW.
		/// </summary>
		public MovementCorner.CornerType GetCornerType(Vector2 cornerNormal) {
			if (cornerNormal.y > 0) {
				if (cornerNormal.x > 0) {
					return MovementCorner.CornerType.NE;
				}
				return MovementCorner.CornerType.NW;
			}
			if (cornerNormal.x > 0) {
				return MovementCorner.CornerType.SE;
			}
			return MovementCorner.CornerType.SW;
		}

		/// <summary>
		/// Free flight for a body treated as a circle of simpleRadius at the quad's middle. It
		/// casts from the middle to the move's end plus one radius ahead against every line type,
		/// skipping the previous parent, and on a hit stops one radius short. It then lands, stops,
		/// bounces, hands over to a wall corner or slides much like FreeMovement; with no hit it
		/// moves the whole way.
		/// </summary>
		NextParams SimpleFreeMovement(NextParams np, ref MovementState moveState, GameAgentMovement callback, int ignoreTop = -1) {
			if (moveState.moveBy == Vector2.zero) {
				np.next = NextParams.NextCall.None;
				return np;
			}
			float radius = moveState.config.simpleRadius;
			Vector2 mid = moveState.currentQuad.mid;
			Vector2 radPush = moveState.moveDir * radius;
			Vector2 end = mid + moveState.moveBy + radPush;
			AABB2D collide = AABB2D.Default;
			collide.Include(mid, end);
			StageLine[] potentials = this.CollideStage(collide);
			Vector2 endUpAt, hitV;
			StageLine sl;
			if (HitStage(StageLine.WallType.ANY, mid, end, potentials, out hitV, out endUpAt, out sl, moveState.config.fallThrough, moveState.config.ignoreMovingStage, moveState.prevparent.order_added, -1, moveState.config.ignoreStageLayer)) {
				// endUpAt reaches the hit point; taking radPush off leaves the circle's rim, not
				// its center, at the hit.
				endUpAt -= radPush;
				moveState.currentQuad.Move(endUpAt);
				moveState.worldPos += endUpAt;
				// MoveTowards shortens moveBy by the distance moved, keeping its direction and
				// stopping at zero.
				moveState.moveBy = Vector2.MoveTowards(moveState.moveBy, Vector2.zero, endUpAt.magnitude);
				if (moveState.config.getParented) {
					if (sl.type == StageLine.WallType.FLOOR) {
						moveState.SetNewParent(sl);
						moveState.atEdge = 0;
						Vector2 oldP = moveState.worldPos;
						float newLen = Mathf.Clamp((moveState.prevQuad.bottom + endUpAt - sl.start).magnitude, 0, sl.length);
						moveState.CalcRatio(newLen);
						moveState.inheritMovement -= moveState.parent.Movement(moveState.atRatio, true);
						moveState.worldPos = sl.start + sl.dir * moveState.atRatio;
						moveState.currentQuad.Move(moveState.worldPos - oldP);
						if (callback != null) {
							callback.MovementCallback(MovementEvent.NewParent);
							callback.MovementCallback(MovementEvent.Landed);
						}
						if (moveState.config.stop) {
							moveState.moveBy = Vector2.zero;
							if (callback != null) {
								callback.MovementCallback(MovementEvent.Stopped);
							}
							np.next = NextParams.NextCall.None;
							return np;
						} else {
							// Landing turns the rest of the move into horizontal travel of the
							// same length, so (3,-4) continues as (5,0) along the line.
							if (moveState.moveBy.x != 0) {
								moveState.moveDir = Vector2.right * Mathf.Sign(moveState.moveBy.x);
								moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
								np.next = NextParams.NextCall.Parent;
								return np;
							} else {
								moveState.moveBy = Vector2.zero;
								np.next = NextParams.NextCall.None;
								return np;
							}
						}
					}
				}
				if (moveState.config.stop) {
					if (moveState.config.bounce) {
						moveState.moveDir = VectorUtility.ReflectAway(moveState.moveDir, sl.normal);
						moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
						MovementEventData med = moveState.eventData;
						med.bouncePosition = mid + hitV;
						med.bounceNormal = sl.normal;
						moveState.eventData = med;
						if (callback != null) {
							callback.MovementCallback(MovementEvent.Bounce);
						}
					}
					moveState.moveBy = Vector2.zero;
					if (callback != null) {
						callback.MovementCallback(MovementEvent.Stopped);
					}
					np.next = NextParams.NextCall.None;
					return np;
				} else {
					if (moveState.config.bounce) {
						moveState.moveDir = VectorUtility.ReflectAway(moveState.moveDir, sl.normal);
						moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
						MovementEventData med = moveState.eventData;
						med.bouncePosition = mid + hitV;
						med.bounceNormal = sl.normal;
						moveState.eventData = med;
						if (callback != null) {
							callback.MovementCallback(MovementEvent.Bounce);
						}
					} else {
						// A wall struck while moving mostly sideways hands over to FreeCorner with
						// the quad's top as the corner point, so the body can be pulled over the
						// wall's top.
						if ((sl.type & (StageLine.WallType.WALL_L | StageLine.WallType.WALL_R)) > 0 && Mathf.Abs(moveState.moveDir.x) > Mathf.Abs(moveState.moveDir.y)) {
							np.next = NextParams.NextCall.FreeCorner;
							np.cornerType = sl.type == StageLine.WallType.WALL_L ? MovementCorner.CornerType.NW : MovementCorner.CornerType.NE;
							np.cornerPoint = moveState.currentQuad.top;
							np.cornerNormal = sl.normal;
							np.ignoreTop = sl.order_added;
							return np;
						}
						// Otherwise the direction is bent along the line by RecalcTravel and the
						// remaining length kept.
						moveState.moveDir = RecalcTravel(moveState.moveDir, sl.normal, sl.type);
						moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
					}
				}
				np.next = NextParams.NextCall.Free;
				np.ignoreTop = -1;
				return np;
			} else {
				moveState.prevQuad.CopyPts(moveState.currentQuad);
				moveState.currentQuad.Move(moveState.moveBy);
				moveState.worldPos += moveState.moveBy;
				moveState.moveBy = Vector2.zero;
				np.next = NextParams.NextCall.None;
				return np;
			}
		}
		/// <summary>
		/// Free flight for the full quad. It moves the quad tentatively, collects lines near both
		/// positions, looks for stage corners the quad would strike, and casts five probes (top,
		/// bottom, middle, left, right) from the old to the new position. The nearest result
		/// decides whether the body lands, stops at a corner, stops, bounces, goes round a wall top
		/// or slides, and the step returns which step runs next.
		/// </summary>
		NextParams FreeMovement(NextParams np, ref MovementState moveState, GameAgentMovement callback, int ignoreTop = -1) {
			if (moveState.moveBy == Vector2.zero) {
				np.next = NextParams.NextCall.None;
				return np;
			}

			moveState.prevQuad.CopyPts(moveState.currentQuad);
			moveState.currentQuad.Move(moveState.moveBy);
			AABB2D collideArea = AABB2D.Default;
			collideArea.Include(moveState.prevQuad, moveState.currentQuad);
			StageLine[] nearby = this.CollideStage(collideArea);
			// search for corners
			MovementCorner[] cornerMatch = new MovementCorner[StageEdgeMaxCount];
			int cornerMatchedCount = 0;
			for (int i = 0; i < nearby.Length; i++) {
				StageLine thisLine = nearby[i];
				for (int j = 0; j < nearby.Length; j++) {
					if (i == j) {
						continue;
					}
					StageLine testLine = nearby[j];
					if (thisLine.type == testLine.type) {
						continue; // these lines are in the same plane
					}
					if (cornerMatchedCount >= StageEdgeMaxCount) {
						continue; // too many corners found
					}
					// Two lines of different type form a corner when thisLine's end lies within
					// about 0.32 (squared 0.1) of testLine's start and the signed angle from the
					// first normal to the second is negative; the corner point is the midpoint of
					// those ends and its normal the normalised sum of both normals.
					Vector2 vec = thisLine.end - testLine.start;
					if (vec.sqrMagnitude < 0.1f && Vector2.SignedAngle(thisLine.normal, testLine.normal) < 0) {
						MovementCorner.CornerType mct = MovementCorner.CornerType.None;

						vec = thisLine.normal + testLine.normal;
						Vector2 corNorm = vec.normalized;
						mct = GetCornerType(corNorm);
						if (mct == MovementCorner.CornerType.None) {
							// impossible to get corner, facing away from each other
							continue;
						}

						cornerMatch[cornerMatchedCount++].Set((thisLine.end + testLine.start) * 0.5f, corNorm, mct);
					}
				}
			}
			// find closest corner
			int closestCorner = -1;
			float closestDist = float.MaxValue;
			LineMath.LineSegment closestCornerToMove = new LineMath.LineSegment();
			Vector2 retPt = Vector2.zero;
			Vector2 retCorPt = Vector2.zero;
			for (int i = 0; i < cornerMatchedCount; i++) {
				// Only corners facing against the movement can be struck. The quad side opposite
				// the corner's quadrant is taken, for example the SE side for an NW corner, and a
				// segment from the corner back along -moveBy finds where that side meets it;
				// corner minus that point is the move that brings them into contact.
				if (Vector2.Dot(cornerMatch[i].n, moveState.moveDir) < 0) {
					LineMath.LineSegment otherCorner = new LineMath.LineSegment();
					switch (cornerMatch[i].t) {
					case MovementCorner.CornerType.NW:
						moveState.prevQuad.LineSE(ref otherCorner);
						break;
					case MovementCorner.CornerType.NE:
						moveState.prevQuad.LineSW(ref otherCorner);
						break;
					case MovementCorner.CornerType.SW:
						moveState.prevQuad.LineNE(ref otherCorner);
						break;
					case MovementCorner.CornerType.SE:
						moveState.prevQuad.LineNW(ref otherCorner);
						break;
					}
					closestCornerToMove.P0 = cornerMatch[i].pt;
					closestCornerToMove.P1 = cornerMatch[i].pt - moveState.moveBy;
					Vector2 cornerHit, tmpHit2;
					if (LineMath.intersect2D_2Segments(otherCorner, closestCornerToMove, out cornerHit, out tmpHit2) > 0) {
						Vector2 dist = (closestCornerToMove.P0 - cornerHit);
						float dsq = dist.sqrMagnitude;
						if (dsq < closestDist) {
							closestDist = dsq;
							closestCorner = i;
							retPt = closestCornerToMove.P0;
							retCorPt = dist;
						}
					}
				}
			}

			Vector2 hitPt = Vector2.zero;
			Vector2 hitMov;
			Vector2 pt;
			StageLine seg;
			// Top and middle test non-floor lines and always pass through FALL lines, with top
			// skipping ignoreTop; bottom tests floors only, honours fallThrough and skips the
			// previous parent; left and right test roofs plus the wall type on their side.
			bool hitTop = HitStage(StageLine.WallType.NOTFLOOR, moveState.prevQuad.top, moveState.currentQuad.top, nearby, out pt, out hitMov, out seg, true, moveState.config.ignoreMovingStage, ignoreTop, -1, moveState.config.ignoreStageLayer);
			Vector2 hitBot;
			Vector2 botPt;
			StageLine botSeg;
			bool hitBottom = HitStage(StageLine.WallType.FLOOR, moveState.prevQuad.bottom, moveState.currentQuad.bottom, nearby, out hitBot, out botPt, out botSeg, moveState.config.fallThrough, moveState.config.ignoreMovingStage, moveState.prevparent.order_added, -1, moveState.config.ignoreStageLayer);
			Vector2 hitMid;
			Vector2 midPt;
			StageLine midSeg;
			bool hitCenter = HitStage(StageLine.WallType.NOTFLOOR, moveState.prevQuad.mid, moveState.currentQuad.mid, nearby, out hitMid, out midPt, out midSeg, true, moveState.config.ignoreMovingStage, -1, -1, moveState.config.ignoreStageLayer);
			Vector2 hitLef;
			Vector2 lefPt;
			StageLine lefSeg;
			bool hitLeft = HitStage(StageLine.WallType.ROOF | StageLine.WallType.WALL_L, moveState.prevQuad.left, moveState.currentQuad.left, nearby, out hitLef, out lefPt, out lefSeg, true, moveState.config.ignoreMovingStage, -1, -1, moveState.config.ignoreStageLayer);
			Vector2 hitRig;
			Vector2 rigPt;
			StageLine rigSeg;
			bool hitRight = HitStage(StageLine.WallType.ROOF | StageLine.WallType.WALL_R, moveState.prevQuad.right, moveState.currentQuad.right, nearby, out hitRig, out rigPt, out rigSeg, true, moveState.config.ignoreMovingStage, -1, -1, moveState.config.ignoreStageLayer);

			StageLine locus = StageLine.Default;
			Vector2 posLocus = Vector2.zero;
			Vector2 movLocus = moveState.moveBy;

			// Nothing struck: the quad already sits at its new place, so only worldPos catches up.
			if (!(hitTop || hitBottom || hitCenter || hitLeft || hitRight || closestCorner != -1)) {
				moveState.worldPos += moveState.moveBy;
				moveState.moveBy = Vector2.zero;
				np.next = NextParams.NextCall.None;
				return np;
			}
			bool wasCorner = false;
			float minDist = float.MaxValue;
			// Bottom is considered first and later probes replace it only when strictly nearer, so
			// a tie keeps the floor; a top hit sets wasCorner, which later allows going round a
			// wall top.
			if (hitBottom) {
				minDist = hitBot.sqrMagnitude;
				posLocus = hitBot;
				movLocus = botPt;
				locus = botSeg;
				hitPt = moveState.prevQuad.bottom + hitBot;
			}
			if (hitTop && pt.sqrMagnitude < minDist) {
				wasCorner = true;
				minDist = pt.sqrMagnitude;
				posLocus = pt;
				movLocus = hitMov;
				locus = seg;
				hitPt = moveState.prevQuad.top + pt;
			}
			if (hitCenter && hitMid.sqrMagnitude < minDist) {
				wasCorner = false;
				minDist = hitMid.sqrMagnitude;
				posLocus = hitMid;
				movLocus = midPt;
				locus = midSeg;
				hitPt = moveState.prevQuad.mid + hitMid;
			}
			if (hitLeft && hitLeft && hitLef.sqrMagnitude < minDist) {
				wasCorner = false;
				minDist = hitLef.sqrMagnitude;
				posLocus = hitLef;
				movLocus = lefPt;
				locus = lefSeg;
				hitPt = moveState.prevQuad.left + hitLef;
			}
			if (hitRight && hitRight && hitRig.sqrMagnitude < minDist) {
				wasCorner = false;
				minDist = hitRig.sqrMagnitude;
				posLocus = hitRig;
				movLocus = rigPt;
				locus = rigSeg;
				hitPt = moveState.prevQuad.right + hitRig;
			}
			// A corner wins when its squared distance is within 0.1 of the best probe's squared
			// distance, so a corner slightly farther than a line still takes over.
			if (closestCorner != -1 && closestDist <= minDist + 0.1f) {
				// stop at corner condition
				minDist = closestDist;
				posLocus = retPt;
				movLocus = retCorPt;
				locus = StageLine.Default;
				moveState.currentQuad.CopyPts(moveState.prevQuad);
				moveState.currentQuad.Move(movLocus);
				moveState.worldPos += movLocus;
				if (moveState.moveBy != Vector2.zero) {
					// Backing off 0.001 against the movement keeps the next cast from starting on
					// the line just touched.
					moveState.currentQuad.Move(moveState.moveDir * -0.001f);
					moveState.worldPos += moveState.moveDir * -0.001f;
				}
				moveState.moveBy = Vector2.MoveTowards(moveState.moveBy, Vector2.zero, movLocus.magnitude);
				np.next = NextParams.NextCall.FreeCorner;
				np.cornerType = cornerMatch[closestCorner].t;
				np.cornerPoint = cornerMatch[closestCorner].pt;
				np.cornerNormal = cornerMatch[closestCorner].n;
				np.ignoreTop = -1;
				return np;
			}

			//move to new location
			moveState.currentQuad.CopyPts(moveState.prevQuad);
			moveState.currentQuad.Move(movLocus);
			moveState.worldPos += movLocus;
			moveState.moveBy = Vector2.MoveTowards(moveState.moveBy, Vector2.zero, movLocus.magnitude);

			// posLocus == hitBot confirms the bottom probe was the one chosen.
			if (moveState.config.getParented && locus.type == StageLine.WallType.FLOOR && posLocus == hitBot) {
				moveState.SetNewParent(locus);
				moveState.atEdge = 0;
				Vector2 oldP = moveState.worldPos;
				// Contact point is prevQuad.bottom plus the bottom probe's move; its distance from
				// the line start, clamped to the line's length, sets the ratio.
				float newLen = (moveState.prevQuad.bottom + botPt - locus.start).magnitude;
				newLen = Mathf.Clamp(newLen, 0, locus.length);
				moveState.CalcRatio(newLen);
				moveState.inheritMovement -= moveState.parent.Movement(moveState.atRatio, true);
				moveState.worldPos = locus.start + locus.dir * moveState.atRatio;
				moveState.currentQuad.Move(moveState.worldPos - oldP);
				if (callback != null) {
					callback.MovementCallback(MovementEvent.NewParent);
					callback.MovementCallback(MovementEvent.Landed);
				}
				if (moveState.config.stop) {
					moveState.moveBy = Vector2.zero;
					if (callback != null) {
						callback.MovementCallback(MovementEvent.Stopped);
					}
					np.next = NextParams.NextCall.None;
					return np;
				} else {
					if (moveState.moveBy.x != 0) {
						moveState.moveDir = Vector2.right * Mathf.Sign(moveState.moveBy.x);
						moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
						np.next = NextParams.NextCall.Parent;
						return np;
					} else {
						moveState.moveBy = Vector2.zero;
						np.next = NextParams.NextCall.None;
						return np;
					}
				}
			}

			if (moveState.moveBy != Vector2.zero) {
				moveState.currentQuad.Move(moveState.moveDir * -0.001f);
				moveState.worldPos += moveState.moveDir * -0.001f;
			}
			// Stop ends the chain, reflecting moveDir first when bounce is set; without stop a
			// bounce keeps the remaining length in the reflected direction.
			if (moveState.config.stop) {
				if (moveState.config.bounce) {
					moveState.moveDir = VectorUtility.ReflectAway(moveState.moveDir, locus.normal);
					moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
					MovementEventData med = moveState.eventData;
					med.bouncePosition = hitPt;
					med.bounceNormal = locus.normal;
					moveState.eventData = med;
					if (callback != null) {
						callback.MovementCallback(MovementEvent.Bounce);
					}
				}
				moveState.moveBy = Vector2.zero;
				if (callback != null) {
					callback.MovementCallback(MovementEvent.Stopped);
				}
				np.next = NextParams.NextCall.None;
				return np;
			} else {
				if (moveState.config.bounce) {
					moveState.moveDir = VectorUtility.ReflectAway(moveState.moveDir, locus.normal);
					moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
					MovementEventData med = moveState.eventData;
					med.bouncePosition = hitPt;
					med.bounceNormal = locus.normal;
					moveState.eventData = med;
					if (callback != null) {
						callback.MovementCallback(MovementEvent.Bounce);
					}
				} else {
					// Only a top-probe hit on a wall while moving mostly sideways goes to
					// FreeCorner; the wall's order number goes into ignoreTop so the next top
					// probe passes it.
					if (wasCorner && ((locus.type & (StageLine.WallType.WALL_L | StageLine.WallType.WALL_R)) > 0) && Mathf.Abs(moveState.moveDir.x) > Mathf.Abs(moveState.moveDir.y)) {
						np.next = NextParams.NextCall.FreeCorner;
						np.cornerType = locus.type == StageLine.WallType.WALL_L ? MovementCorner.CornerType.NW : MovementCorner.CornerType.NE;
						np.cornerPoint = moveState.currentQuad.top;
						np.cornerNormal = locus.normal;
						np.ignoreTop = locus.order_added;
						return np;
					}
					moveState.moveDir = RecalcTravel(moveState.moveDir, locus.normal, locus.type);
					moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
				}
			}
			// Another free step follows with the shortened, redirected moveBy.
			np.next = NextParams.NextCall.Free;
			np.ignoreTop = -1;
			return np;
		}

		/// <summary>
		/// Turns the movement toward the quad's pull point as seen from the corner, keeping its
		/// length, then nudges both quads and the position 0.001 along the corner normal so the
		/// next free step starts clear of both lines.
		/// </summary>
		NextParams FreeCornerMovement(NextParams np, ref MovementState moveState, GameAgentMovement callback) {
			Vector2 pullPoint = moveState.currentQuad.GetPullPoint(moveState.moveDir);
			moveState.moveDir = RecalcTravelPull(moveState.moveDir, pullPoint - np.cornerPoint);
			moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
			moveState.prevQuad.Move(np.cornerNormal * 0.001f);
			moveState.currentQuad.Move(np.cornerNormal * 0.001f);
			moveState.worldPos += np.cornerNormal * 0.001f;
			np.next = NextParams.NextCall.Free;
			return np;
		}

		/// <summary>
		/// Walks a grounded body along its parent. Vertical movement is dropped and the horizontal
		/// amount clamped to what remains of the line in moveDir's x direction; a cut amount sets
		/// hitEdge. Five probes check the way: a floor met by the bottom probe becomes the new
		/// parent, other hits stop the body at the contact, and a clipped step continues with edge
		/// handling.
		/// </summary>
		NextParams ParentMovement(NextParams np, ref MovementState moveState, GameAgentMovement callback) {
			if (moveState.moveBy == Vector2.zero) {
				np.next = NextParams.NextCall.None;
				return np;
			}

			if (!moveState.pushTravel) {
				moveState.atEdge = 0;
			}
			if (!moveState.parent.Active) {
				np.next = NextParams.NextCall.Free;
				np.ignoreTop = -1;
				return np;
			}

			moveState.moveBy.y = 0;
			float atLen = moveState.parent.length * moveState.atRatio;

			Vector2 dir = moveState.parent.dir;
			Vector2 normalDir = dir.normalized;
			float amount = Mathf.Abs(moveState.moveBy.x);
			// Example: length 10 at ratio 0.8 (atLen 8) with moveBy.x 5 and positive moveDir.x
			// gives applyTravel 2 and hitEdge true; moving the other way gives -5 and no edge.
			float applyTravel = moveState.moveDir.x > 0
				? Mathf.Clamp(moveState.parent.length - atLen, 0, amount)
				: Mathf.Clamp(-atLen, -amount, 0);
			if (moveState.moveBy.x == 0) {
				// touching ground, but no intended travel
				applyTravel = 0;
				moveState.moveBy = Vector2.zero;
			}
			bool hitEdge = amount != 0 && Mathf.Abs(applyTravel) < amount; // will roll off edge
			Vector2 newStep = moveState.moveBy.x == 0 ? Vector2.zero : normalDir * applyTravel;
			moveState.prevQuad.CopyPts(moveState.currentQuad);
			moveState.currentQuad.Move(newStep);
			AABB2D collideArea = AABB2D.Default;
			collideArea.Include(moveState.prevQuad, moveState.currentQuad);
			StageLine[] nearby = this.CollideStage(collideArea);
			Vector2 hitTop;
			Vector2 topPt;
			StageLine topSeg;
			bool hitTopBl = HitStage(StageLine.WallType.NOTFLOOR, moveState.prevQuad.top, moveState.currentQuad.top, nearby, out hitTop, out topPt, out topSeg, true, moveState.config.ignoreMovingStage, -1, -1, moveState.config.ignoreStageLayer);
			Vector2 hitBot;
			Vector2 botPt;
			StageLine botSeg;
			// The bottom probe skips both the current and the previous parent, so the body does
			// not re-land on the line it walks or the one it just left.
			bool hitBotBl = HitStage(StageLine.WallType.FLOOR, moveState.prevQuad.bottom, moveState.currentQuad.bottom, nearby, out hitBot, out botPt, out botSeg, moveState.config.fallThrough, moveState.config.ignoreMovingStage, moveState.parent.order_added, moveState.prevparent.order_added, moveState.config.ignoreStageLayer);

			Vector2 hitMid;
			Vector2 midPt;
			StageLine midSeg;
			bool hitMidBl = HitStage(StageLine.WallType.NOTFLOOR, moveState.prevQuad.mid, moveState.currentQuad.mid, nearby, out hitMid, out midPt, out midSeg, true, moveState.config.ignoreMovingStage, -1, -1, moveState.config.ignoreStageLayer);
			Vector2 hitLefBl;
			Vector2 lefPt;
			StageLine lefSeg;
			bool hitLefTBl = HitStage(StageLine.WallType.ROOF | StageLine.WallType.WALL_L, moveState.prevQuad.left, moveState.currentQuad.left, nearby, out hitLefBl, out lefPt, out lefSeg, true, moveState.config.ignoreMovingStage, -1, -1, moveState.config.ignoreStageLayer);
			Vector2 hitRigBl;
			Vector2 rigPt;
			StageLine rigSeg;
			bool hitRigTBl = HitStage(StageLine.WallType.ROOF | StageLine.WallType.WALL_R, moveState.prevQuad.right, moveState.currentQuad.right, nearby, out hitRigBl, out rigPt, out rigSeg, true, moveState.config.ignoreMovingStage, -1, -1, moveState.config.ignoreStageLayer);

			StageLine locus = StageLine.Default;
			Vector2 moveBy = newStep;
			if (!(hitTopBl || hitBotBl || hitMidBl || hitLefTBl || hitRigTBl)) {
				// nothing hit
				atLen += applyTravel;
				moveState.CalcRatio(atLen);
				moveState.worldPos = moveState.parent.start + moveState.parent.dir * moveState.atRatio;
				moveState.moveBy = Vector2.MoveTowards(moveState.moveBy, Vector2.zero, Mathf.Abs(applyTravel));
				// Sign(atRatio - 0.5) points moveDir toward the end of the half the body is in,
				// and Mathf.Sign gives +1 at exactly 0.5.
				moveState.moveDir = moveState.parent.dir.normalized * Mathf.Sign(moveState.atRatio - 0.5f);
				moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
				if (hitEdge) {
					np.next = NextParams.NextCall.Edge;
					return np;
				} else {
					np.next = NextParams.NextCall.None;
					return np;
				}
			} else {
				StageLine stage = StageLine.Default;
				Vector2 climb = Vector2.zero;
				float minAt = float.MaxValue;
				// Nearest probe wins, bottom first and the others only when strictly nearer, as in
				// FreeMovement.
				if (hitBotBl) {
					minAt = hitBot.sqrMagnitude;
					climb = hitBot;
					moveBy = botPt;
					stage = botSeg;
				}
				if (hitTopBl && hitTop.sqrMagnitude < minAt) {
					minAt = hitTop.sqrMagnitude;
					climb = hitTop;
					moveBy = topPt;
					stage = topSeg;
				}
				if (hitMidBl && hitMid.sqrMagnitude < minAt) {
					minAt = hitMid.sqrMagnitude;
					climb = hitMid;
					moveBy = midPt;
					stage = midSeg;
				}
				if (hitLefTBl && hitLefBl.sqrMagnitude < minAt) {
					minAt = hitLefBl.sqrMagnitude;
					climb = hitLefBl;
					moveBy = lefPt;
					stage = lefSeg;
				}
				if (hitRigTBl && hitRigBl.sqrMagnitude < minAt) {
					minAt = hitRigBl.sqrMagnitude;
					climb = hitRigBl;
					moveBy = rigPt;
					stage = rigSeg;
				}
				moveState.currentQuad.CopyPts(moveState.prevQuad);
				moveState.currentQuad.Move(moveBy);
				moveState.worldPos += moveBy;
				// climb == hitBot confirms the bottom probe was chosen; landing on another floor
				// keeps the walk going on it.
				if (moveState.config.getParented && stage.type == StageLine.WallType.FLOOR && climb == hitBot) {
					moveState.inheritMovement += moveState.parent.Movement(moveState.atRatio, false);
					Vector2 ptTowards = moveState.prevQuad.bottom + botPt - stage.start;
					float newlen = Mathf.Clamp(ptTowards.magnitude, 0, stage.length);
					moveState.SetNewParent(stage);
					moveState.atEdge = 0;
					moveState.CalcRatio(newlen);
					moveState.worldPos = moveState.parent.start + moveState.parent.dir * moveState.atRatio;
					moveState.inheritMovement -= moveState.parent.Movement(moveState.atRatio, true);
					moveState.moveBy = Vector2.MoveTowards(moveState.moveBy, Vector2.zero, moveBy.magnitude);
					moveState.moveDir = moveState.parent.dir.normalized * Mathf.Sign(moveState.moveDir.x);
					moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
					if (callback != null) {
						callback.MovementCallback(MovementEvent.NewParent);
					}
					if (moveState.moveBy.x == 0) {
						moveState.moveBy = Vector2.zero;
						np.next = NextParams.NextCall.None;
						return np;
					}
					np.next = NextParams.NextCall.Parent;
					return np;
				} else {
					// Other hits keep the body on the same parent, with its ratio recomputed from
					// the quad bottom's distance to the line start.
					Vector2 ptTowards = moveState.currentQuad.bottom - moveState.parent.start;
					float newlen = Mathf.Clamp(ptTowards.magnitude, 0, moveState.parent.length);
					moveState.CalcRatio(newlen);
					moveState.worldPos = moveState.parent.start + moveState.parent.dir * moveState.atRatio;
					moveState.moveDir = moveState.parent.dir.normalized * Mathf.Sign(moveState.moveDir.x);
					moveState.moveBy = moveState.moveDir * moveState.moveBy.magnitude;
					if (hitEdge) {
						np.next = NextParams.NextCall.Edge;
						return np;
					}
					np.next = NextParams.NextCall.None;
					return np;
				}
			}
		}
		/// <summary>
		/// Decides what happens at an end of the parent: the start when atRatio is below 0.5, else
		/// the end. It looks near the parent for a line whose opposite end lies within about 0.03
		/// of that end, stopping at the first floor and otherwise keeping the last match. A floor
		/// neighbour becomes the new parent; without one the body falls off when allowed or stops
		/// at the edge.
		/// </summary>
		NextParams ParentEdgeHandling(NextParams np, ref MovementState moveState, GameAgentMovement callback) {
			var gettingStart = moveState.atRatio < 0.5f;
			StageLine other = StageLine.Default;
			var mine = moveState.parent;
			AABB2D closeBounds = mine.BBox;
			closeBounds.Grow(0.1f);
			foreach (var l in this.CollideStage(closeBounds)) {
				if (l.stageLayer != moveState.config.ignoreStageLayer && mine.order_added != l.order_added) {
					if (gettingStart) {
						if (BasicallyConnected(mine.start, l.end)) {
							other = l;
							if (other.type == StageLine.WallType.FLOOR) {
								break;
							}
						}
					} else {
						if (BasicallyConnected(mine.end, l.start)) {
							other = l;
							if (other.type == StageLine.WallType.FLOOR) {
								break;
							}
						}
					}
				}
			}
			if (!other.Active || ((other.type & StageLine.WallType.NOTFLOOR) != 0)) {
				// Leaving is allowed when leaveEdges is set and leaveEdgeRestrict is 0 or has the
				// sign of moveDir.x, or whenever the parent has a non-zero ConveyorSpeed.
				if (moveState.config.leaveEdges && (moveState.config.leaveEdgeRestrict == 0 || Mathf.Sign(moveState.config.leaveEdgeRestrict) == Mathf.Sign(moveState.moveDir.x)) || mine.ConveyorSpeed != 0) {
				    // The body drops off only with no neighbour, or with a wall neighbour passing
				    // the direction tests here; otherwise it stays at the edge.
				    if (!other.Active || (other.type == StageLine.WallType.WALL_L && other.dir.y < 0 && !gettingStart) || (other.type == StageLine.WallType.WALL_R && other.dir.y > 0) && gettingStart) {
						// didn't roll right onto a wall
						moveState.inheritMovement += mine.Movement(moveState.atRatio, false);
						moveState.SetNewParent(StageLine.Default);
						if (callback != null) {
							callback.MovementCallback(MovementEvent.LeftEdge);
						}
						np.next = NextParams.NextCall.Free;
						np.ignoreTop = -1;
						return np;
					}
				}
				// atEdge records the end: -1 at the start, +1 at the end.
				moveState.atEdge = Mathf.Sign(moveState.atRatio - 0.5f);
				if (callback != null) {
					callback.MovementCallback(MovementEvent.StoppedAtEdge);
				}
				np.next = NextParams.NextCall.None;
				return np;
			} else {
				moveState.inheritMovement += mine.Movement(moveState.atRatio, false);
				moveState.SetNewParent(other);
				moveState.atEdge = 0;
				// Coming off the parent's start means the neighbour's end touches it, so the body
				// begins at ratio 1 on the neighbour; coming off the end it begins at 0.
				moveState.atRatio = gettingStart ? 1 : 0;
				moveState.worldPos = other.start + other.dir * moveState.atRatio;
				moveState.inheritMovement -= other.Movement(moveState.atRatio, true);
				if (callback != null) {
					callback.MovementCallback(MovementEvent.NewParent);
				}
				if (moveState.moveBy.magnitude <= 0f) {
					np.next = NextParams.NextCall.None;
					return np;
				}
				np.next = NextParams.NextCall.Parent;
				return np;
			}
		}
		/// <summary>
		/// Points count as joined within about 0.032 units, squared 0.001.
		/// </summary>
		bool BasicallyConnected(Vector2 a, Vector2 b) {
			return (b - a).sqrMagnitude < 0.001f;
		}
		/// <summary>
		/// Turns overlap into a move: PushAgainstWalls supplies an averaged push, which becomes
		/// moveBy and, when non-zero, moveDir, and a parent or free step then carries it out with
		/// collisions. The weights scale how wide each probe is, never below half. Example: moveDir
		/// (1,0) gives weight 1 to the top and bottom probes and 0.5 to the side probes.
		/// </summary>
		NextParams PushTravel(NextParams np, ref MovementState moveState, GameAgentMovement callback) {
			Vector2 useDir = moveState.moveDir;
			moveState.moveBy = PushAgainstWalls(moveState,
				Mathf.Clamp(Mathf.Abs(Vector2.Dot(useDir, Vector2.right)), 0.5f, 1),
				Mathf.Clamp(Mathf.Abs(Vector2.Dot(useDir, Vector2.right)), 0.5f, 1),
				Mathf.Clamp(Mathf.Abs(Vector2.Dot(useDir, Vector2.up)), 0.5f, 1),
				Mathf.Clamp(Mathf.Abs(Vector2.Dot(useDir, Vector2.up)), 0.5f, 1),
				true,
				moveState.config.ignoreStageLayer
			);
			if (moveState.moveBy != Vector2.zero) {
				moveState.moveDir = moveState.moveBy.normalized;
			}
			if (moveState.parent.Active) {
				np.next = NextParams.NextCall.Parent;
				return np;
			} else {
				np.next = NextParams.NextCall.Free;
				np.ignoreTop = -1;
				return np;
			}
		}

		/// <summary>
		/// Probes the four sides of the current quad with PushOut: triangles from the top and
		/// bottom points to the left and right points pulled toward the middle by topW and botW,
		/// and quadrangles for the sides whose top and bottom points are pulled in by rigW and
		/// lefW. Each probe lets PASS lines through when its flag, set from moveDir's sign on that
		/// axis, is on.
		/// </summary>
		Vector2 PushAgainstWalls(MovementState moveState, float topW, float botW, float lefW, float rigW, bool divideByPushes = false, StageLine.StageLayer ignoreStageLayer = StageLine.StageLayer.None) {
			Vector2 mid = moveState.currentQuad.mid;
			Vector2 p0 = moveState.currentQuad.top - mid;
			Vector2 p2 = moveState.currentQuad.bottom - mid;
			Vector2 p1 = moveState.currentQuad.left - mid;
			Vector2 p3 = moveState.currentQuad.right - mid;
			Vector2 useDir = moveState.moveDir;

			Vector2 pushFromTop = PushOut(moveState.currentQuad.top, mid + p3 * topW, mid + p1 * topW, -Vector2.up , StageLine.WallType.ROOF, useDir.y < 0, ignoreStageLayer);
			Vector2 pushFromBot = PushOut(mid + p1 * botW, mid + p3 * botW, moveState.currentQuad.bottom, Vector2.up, StageLine.WallType.FLOOR, useDir.y > 0 || moveState.config.passThrough, ignoreStageLayer);
			Vector2 pushFromLef = PushOut(mid + p0 * rigW, mid + p2 * rigW, moveState.currentQuad.left, moveState.currentQuad.right, Vector2.left, StageLine.WallType.WALL_R, useDir.x < 0, ignoreStageLayer);
			Vector2 pushFromRig = PushOut(mid + p0 * lefW, mid + p2 * lefW, moveState.currentQuad.left, moveState.currentQuad.right, Vector2.right, StageLine.WallType.WALL_L, useDir.x > 0, ignoreStageLayer);
			Vector2 retVec = Vector2.zero;
			// x of the summed push is divided by the number of non-zero side pushes and y by the
			// number of non-zero top and bottom pushes, so x is zeroed when no side push occurred
			// even if a top or bottom push had an x part. Example: side pushes (0.2,0) and
			// (-0.1,0) give x 0.05.
			if (divideByPushes) {
				float divX = 0;
				float divY = 0;
				if (pushFromLef.sqrMagnitude > 0) {
					divX += 1;
				}
				if (pushFromRig.sqrMagnitude > 0) {
					divX += 1;
				}
				if (pushFromTop.sqrMagnitude > 0) {
					divY += 1;
				}
				if (pushFromBot.sqrMagnitude > 0) {
					divY += 1;
				}
				float pixX = divX == 0 ? 0 : 1f / divX;
				float pixY = divY == 0 ? 0 : 1f / divY;
				retVec = pushFromLef + pushFromRig + pushFromTop + pushFromBot;
				retVec.x *= pixX;
				retVec.y *= pixY;
			} else {
				retVec = pushFromLef + pushFromRig + pushFromTop + pushFromBot;
			}
			return retVec;
		}
		#endregion
	}
}

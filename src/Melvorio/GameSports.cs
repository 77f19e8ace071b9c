/*
 * Each update, collects the ball, goal and crowd-pushing components of the given agents into fixed
 * buffers. For every active ball it sweeps this frame's move against the goals: the ball bounces
 * off goal endpoints, and it scores when its path crosses a goal line in the goal's direction. It
 * then gathers pushes from nearby movers into lastBallPush. The two hand scores live here and are
 * what CopyState carries over.
 */
using UnityEngine;

namespace Melvorio
{
	[System.Serializable]
	public class GameSports
	{
		public GameAgent soccerBall;
		public GameAgent rugbyBall;
		public GameAgent basketBall;
		public GameAgent dodgeBall;
		public GameAgent medicineBall;
		public string goalFXID;
		
		[System.NonSerialized]
		public int leftHandScore;
		[System.NonSerialized]
		public int rightHandScore;
		[System.NonSerialized]
		public bool sportsMode;
		[System.NonSerialized]
		public bool hasGoals;
		[System.NonSerialized]
		public AABB2D goalBbox;
		
		/// <summary>
		/// Fixed buffers of 8 goals, 8 balls and 32 pushers are refilled every update, and balls or
		/// pushers beyond capacity are ignored. The _idx arrays hold context orders so that a ball
		/// never pushes itself.
		/// </summary>
		private SportsHoop.HoopGoal[] goals = new SportsHoop.HoopGoal[8];
		private GameAgentSports[] balls = new GameAgentSports[8];
		private int[] ball_idx = new int[8];
		private GameAgentMovement[] pushers = new GameAgentMovement[32];
		private int[] pusher_idx = new int[32];
		
		public void CopyState(GameSports sports) {
			leftHandScore = sports.leftHandScore;
			rightHandScore = sports.rightHandScore;
		}
		
		public void DestroyCleanup() {
			for (int i=0; i<balls.Length; i++) {
				balls[i] = null;
			}
		}
		
		public void UpdateSports(GameInstance context, GameAgent[] updagents) {
			int goalcount = 0;
			int ballcount = 0;
			int pushcount = 0;
			goalBbox = AABB2D.Default;
			for (int i = 0; i < updagents.Length; i++) {
				GameAgentSports sports;
				if (updagents[i].TryGetSports(out sports)) {
					if (sports.isBall && ballcount < balls.Length) {
						ball_idx[ballcount] = updagents[i].addedToContextOrder;
						balls[ballcount++] = sports;
					} else {
						goalcount += sports.AddGoals(goals, goalcount);
					}
				}
				GameAgentMovement movement;
				if (updagents[i].TryGetMovement(out movement) && movement.liveconfig.crowdPushing && pushcount < pushers.Length) {
					pusher_idx[pushcount] = updagents[i].addedToContextOrder;
					pushers[pushcount++] = movement;
				}
			}
			// AddGoals receives the current count as its write offset and its return value is
			// added to it; the clamp keeps the loops inside the buffer.
			if (goalcount > goals.Length) {
				goalcount = goals.Length;
			}
			hasGoals = goalcount > 0;
			if (hasGoals) {
				for (int i=0; i<goalcount; i++) {
					goalBbox.Include(goals[i].bbox);
				}
				// goalBbox is the union of all goal boxes grown by 2, and it stays AABB2D.Default
				// when there are no goals.
				goalBbox.Grow(2f);
			}
			for (int i=0; i<ballcount; i++) {
				GameAgentSports sports = balls[i];
				sports.lastBallPush = Vector2.zero; // always reset it
				if (sports.liveconfig.activeBall) {
					Vector2 move = sports.GetBallMove();
					Vector2 oldpos = sports.lastCenter;
					Vector2 newpos = oldpos + move;
					float radius = sports.ballRadius;
					AABB2D ballbox = AABB2D.Default;
					// This swept box covers the ball at both ends of this frame's move, padded by
					// its radius, and serves as a cheap overlap test before the exact checks.
					ballbox.Include(oldpos, newpos);
					ballbox.Grow(radius);
					bool hit_rule = sports.liveconfig.activeBall;
					bool bounce_on_edge = sports.liveconfig.bounceOnGoalEdge;
					int addscore = sports.liveconfig.goalScore;
					
					for (int j=0; j<goalcount; j++) {
						SportsHoop.HoopGoal g = goals[j];
						if (ballbox.Intersects(g.bbox)) {
							Vector2 reposition;
							// Endpoint a is tested first, and b only if a did not hit. On a hit
							// the ball is shifted by HitEdge's correction and then sent away from
							// the endpoint.
							if (bounce_on_edge) {
								if (ballbox.Inside(g.a) && HitEdge(g.a, oldpos, move, radius, out reposition)) {
									GameAgentMovement movement;
									if (sports.Agent.TryGetMovement(out movement)) {
										Vector2 goalpos = movement.WorldPos;
										goalpos += (reposition - newpos);
										movement.TeleportTo(goalpos);
										movement.EffectTeleport();
										sports.ResetCenter();
										Vector2 bbdir = sports.lastCenter - g.a;
										Vector2 bounce = bbdir.normalized;
										// A bounce within 10 degrees of straight up is replaced by
										// up rotated 0.17453293 radians (10 degrees): toward +x
										// when the ball is at negative x, otherwise toward -x.
										if (Vector2.Angle(Vector2.up, bounce) < 10f) {
											bounce = Vector3.RotateTowards(Vector2.up, (goalpos.x < 0f ? Vector2.right : Vector2.left), 0.17453293f * 1f,0f);
										}
										Vector2 movedir = movement.moveVel;
										// A resting ball leaves at unit speed along the bounce; a
										// moving one keeps 70% of its speed, so speed 5 becomes
										// 3.5.
										if (movedir == Vector2.zero) {
											movedir = bounce;
										} else {
											movedir = bounce * movedir.magnitude * 0.7f;
										}
										movement.moveVel = movedir;
									}
								}
								else if (ballbox.Inside(g.b) && HitEdge(g.b, oldpos, move, radius, out reposition)) {
									GameAgentMovement movement;
									if (sports.Agent.TryGetMovement(out movement)) {
										Vector2 goalpos = movement.WorldPos;
										goalpos += (reposition - newpos);
										movement.TeleportTo(goalpos);
										movement.EffectTeleport();
										sports.ResetCenter();
										Vector2 bbdir = sports.lastCenter - g.b;
										Vector2 bounce = bbdir.normalized;
										if (Vector2.Angle(Vector2.up, bounce) < 10f) {
											bounce = Vector3.RotateTowards(Vector2.up, (goalpos.x < 0f ? Vector2.right : Vector2.left), 0.17453293f * 1f,0f);
										}
										Vector2 movedir = movement.moveVel;
										if (movedir == Vector2.zero) {
											movedir = bounce;
										} else {
											movedir = bounce * movedir.magnitude * 0.7f;
										}
										movement.moveVel = movedir;
									}
								}
							}
							// A goal counts only when the move runs along goalDir and the
							// old-to-new centre segment crosses the goal line; both positions date
							// from before any edge bounce. A rightHandTeam goal credits
							// leftHandScore, and the break limits each ball to one goal per
							// update.
							if (hit_rule && Vector2.Dot(move, g.goalDir) > 0f) {
								Vector2 g_hit_point_a, g_hit_point_b;
								if (LineMath.intersect2D_2Segments(oldpos, newpos, g.a, g.b, out g_hit_point_a, out g_hit_point_b) > 0) {
									if (g.rightHandTeam) {
										leftHandScore += addscore;
									} else {
										rightHandScore += addscore;
									}
									GameAgentCombat combat;
									if (sports.Agent.TryGetCombat(out combat)) {
										context.stats.Goal(combat.launchedByPlayerIndex, context.GetGameTeamForPlayerIndex(combat.launchedByPlayerIndex), (g.rightHandTeam ? 1 : 0), addscore);
									}
									sports.Goal();
									context.fx.SpawnFX(context.fx.GetFxId(goalFXID), g_hit_point_a, Vector3.forward);
									break;
								}
							}
						}
					}
					
					GameAgentMovement move_agent;
					// Every other pusher within the ball radius plus its push radius, and moving
					// toward the ball, adds its velocity to lastBallPush.
					if (sports.Agent.TryGetMovement(out move_agent) && move_agent.liveconfig.crowdPushing) {
						for (int j=0; j<pushcount; j++) {
							if (ball_idx[i] == pusher_idx[j]) {continue;}
							GameAgentMovement pusher = pushers[j];
							Vector2 pusher_dist = newpos - (Vector2)pusher.Agent.GetCenter();
							float push_radius = radius + pusher.liveconfig.crowdPushRadius;
							if (pusher_dist.sqrMagnitude < push_radius * push_radius && Vector2.Dot(pusher.moveVel, pusher_dist) > 0f) {
								sports.lastBallPush += pusher.moveVel;
							}
						}
					}
					
					sports.ResetCenter();
				}
			}
		}
		
		/// <summary>
		/// Finds where the ball centre should sit along its move so that its circle just touches
		/// edgePt, backed off by 0.01. For start (0,0), move (4,0), radius 1 and edge (3,0.6), the
		/// projection is (3,0) and the offset 0.6, so the back-off is sqrt(1-0.36)=0.8, giving
		/// (2.19,0). That lies within the move length of 4, so the result is true.
		/// </summary>
		bool HitEdge(Vector2 edgePt, Vector2 start, Vector2 movement, float radius, out Vector2 reposition) {
			// first, see if the point is inside radius
			Vector2 diff = edgePt - start;
			if (diff.magnitude < radius) {
				// An overlapping ball with no movement is pushed straight out from the point to
				// radius distance; otherwise it is placed before or after the touch point,
				// depending on which side of the start the point projects.
				if (movement == Vector2.zero) {
					reposition = start + (diff.normalized * radius);
					return true;
				} else {
					// project edgePt onto the movement direction
					Vector2 mdir = movement.normalized;
					float projlength = Vector2.Dot(diff, mdir);
					Vector2 mproj = start + (mdir * projlength);
					float p = (edgePt - mproj).magnitude;
					float togoalsize = Mathf.Sqrt(Mathf.Max(0f, (radius * radius) - (p * p)));
					reposition = (projlength > 0f ? (mproj - (mdir * togoalsize) - (mdir * (0.01f))) : (mproj + (mdir * togoalsize) + (mdir * (0.01f))));
					return true;
				}
			}
			Vector2 movedir = movement.normalized;
			float len = Vector2.Dot(diff, movedir);
			Vector2 proj = start + (movedir * len);
			float dist = (edgePt - proj).magnitude;
			// When the path passes farther than radius from the point, this root is NaN, the
			// length check below fails and false is returned.
			float radSqrd = Mathf.Sqrt((radius * radius) - (dist * dist));
			Vector2 re = proj - (movedir * radSqrd) - (movedir * (0.01f));
			if ((re - start).magnitude < movement.magnitude) {
				reposition = re;
				return true;
			}
			reposition = Vector2.zero;
			return false;
		}
	}
}

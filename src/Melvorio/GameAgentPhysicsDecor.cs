/*
 * Animates an agent's decor objects. Single items spring toward an offset point on a parent item.
 * In chains, the two end links follow their own transforms and the links between them sag and
 * settle. Prepare must run before UpdateDecor. Each UpdateDecor builds one collision list, moves
 * the items in array order, then updates every chain, pushing any point found inside a box outward
 * from the given center.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public class GameAgentPhysicsDecor : MonoBehaviour
	{
		/// <summary>
		/// A chain whose first and last transforms are moved from outside, while the transforms
		/// between them are simulated by Update.
		/// </summary>
		[System.Serializable]
		public class DecorChain
		{
			public Transform[] chain;

			public float maxDist = 1f;

			/// <summary>
			/// Link i may be at most i times this from the first link and (last index - i) times
			/// this from the last link.
			/// </summary>
			public float maxDistEnds = 1.1f;

			public float minDist;

			public float spring = 10f;

			public float maxSpring = 10f;

			public float verticalGravity = 10f;

			public float inertia = 0.1f;

			public LinkState[] links;

			private float maxSqr;

			private float maxSqrEnds;

			private float minSqr;

			public struct LinkState
			{
				public Vector3 lastPosition;

				public Vector3 inertia;
			}

			/// <summary>
			/// Runs only while links is null, so maxSqr and minSqr keep the maxDist and minDist
			/// values from the first call.
			/// </summary>
			public void Initialize()
			{
				if (links == null)
				{
					links = new LinkState[chain.Length];
					for (int i = 0; i < links.Length; i++)
					{
						Vector3 position = chain[i].position;
						links[i] = new LinkState
						{
							lastPosition = position,
							inertia = Vector3.zero
						};
					}
					maxSqr = maxDist * maxDist;
					maxSqrEnds = maxDistEnds * maxDistEnds;
					minSqr = minDist * minDist;
				}
			}

			/// <summary>
			/// The ends only record their movement. Each interior link from index 1 upward then
			/// gets gravity and inertia, neighbour and end corrections, and collision pushes.
			/// Because links[i] is stored before i+1 is handled, a link sees its previous
			/// neighbour's new position but its next neighbour's old one. With fewer than three
			/// links, no link is simulated.
			/// </summary>
			public void Update(float dt_f, Vector3 center, int hc, List<ColBox> collision)
			{
				int num = links.Length - 1;
				LinkState linkState = links[0];
				LinkState linkState2 = links[num];
				Vector3 position = chain[0].position;
				linkState.inertia = position - linkState.lastPosition;
				linkState.lastPosition = position;
				Vector3 position2 = chain[num].position;
				linkState2.inertia = position2 - linkState2.lastPosition;
				linkState2.lastPosition = position2;
				links[0] = linkState;
				links[num] = linkState2;
				for (int i = 1; i < num; i++)
				{
					LinkState linkState3 = links[i - 1];
					LinkState linkState4 = links[i];
					LinkState linkState5 = links[i + 1];
					// Example: with 5 links (num 4) and i 1, num3 is 0.25 and num4 is 0.75, so the
					// pull toward the previous neighbour counts more near the start.
					float num3 = (float)i / (float)num;
					float num4 = 1f - num3;
					Vector3 vector = linkState4.lastPosition;
					vector += verticalGravity * dt_f * Vector3.down;
					vector += linkState4.inertia * dt_f;
					Vector3 vector2 = linkState3.lastPosition - vector;
					Vector3 vector3 = linkState5.lastPosition - vector;
					// The correction step grows with how far past maxDist the link is, and both
					// offsets are recomputed so the later checks see the moved point.
					if (vector2.sqrMagnitude > maxSqr)
					{
						float d = maxSpring * (vector2.magnitude / maxDist) * dt_f * num4;
						Vector3 to = linkState3.lastPosition - vector2.normalized * maxDist;
						vector = Vector3.MoveTowards(vector, to, d);
						vector2 = linkState3.lastPosition - vector;
						vector3 = linkState5.lastPosition - vector;
					}
					if (vector3.sqrMagnitude > maxSqr)
					{
						float d2 = maxSpring * (vector3.magnitude / maxDist) * dt_f * num3;
						Vector3 to2 = linkState5.lastPosition - vector3.normalized * maxDist;
						vector = Vector3.MoveTowards(vector, to2, d2);
						vector2 = linkState3.lastPosition - vector;
						vector3 = linkState5.lastPosition - vector;
					}
					// At most one minimum-distance push applies per step. With minDist 0, minSqr
					// is 0 and neither condition can hold, so the division is never reached.
					if (vector2.sqrMagnitude < minSqr)
					{
						float d3 = spring * (1f - vector2.sqrMagnitude / minSqr) * dt_f;
						Vector3 to3 = linkState3.lastPosition - vector2.normalized * minDist;
						vector = Vector3.MoveTowards(vector, to3, d3);
					}
					else if (vector3.sqrMagnitude < minSqr)
					{
						float d4 = spring * (1f - vector3.sqrMagnitude / minSqr) * dt_f;
						Vector3 to4 = linkState5.lastPosition - vector3.normalized * minDist;
						vector = Vector3.MoveTowards(vector, to4, d4);
					}
					Vector3 vector4 = linkState.lastPosition - vector;
					Vector3 vector5 = linkState2.lastPosition - vector;
					// Example: with maxDistEnds 1.1, link 2 of five may be 2.2 from either end,
					// and any overshoot is pulled back with the same position weights.
					float num5 = (float)i * maxDistEnds;
					float num6 = (float)(num - i) * maxDistEnds;
					Vector3 vector6 = Vector3.zero;
					if (vector4.sqrMagnitude > num5 * num5)
					{
						vector6 += (linkState.lastPosition - vector4.normalized * num5 - vector) * num4;
					}
					if (vector5.sqrMagnitude > num6 * num6)
					{
						vector6 += (linkState2.lastPosition - vector5.normalized * num6 - vector) * num3;
					}
					vector += vector6;
					// Taken before the collision push, so push-outs do not carry into the next
					// step. Example: with dt_f 1/60 and inertia 0.1, a move of d becomes 6d here
					// and adds 0.1d on the next step.
					linkState4.inertia = (vector - linkState4.lastPosition) * 60f * inertia;
					if (hc > 0)
					{
						Vector3 normalized = (vector - center).normalized;
						for (int j = 0; j < hc; j++)
						{
							ColBox colBox = collision[j];
							if (colBox.Bbox.Inside(vector) && colBox.Intersect(vector))
							{
								HitLine hitline = colBox.Hitline;
								float f = 0f;
								// f is the distance to p0, or to the infinite line through p0 and
								// p1, because the projection is not clamped to the segment.
								if (hitline.p0 == hitline.p1)
								{
									f = (hitline.p0 - vector).magnitude;
								}
								else
								{
									Vector3 lhs = vector - hitline.p0;
									Vector3 vector7 = hitline.p1 - hitline.p0;
									float d5 = Vector3.Dot(lhs, vector7.normalized);
									f = (hitline.p0 + vector7.normalized * d5 - vector).magnitude;
								}
								// f is never negative, so this equals radius minus f, and a link
								// lying on the line moves out by the full radius, along the
								// direction from center.
								float d6 = Mathf.Min(hitline.radius, hitline.radius - f);
								vector += normalized * d6;
							}
						}
					}
					linkState4.lastPosition = vector;
					links[i] = linkState4;
					chain[i].position = vector;
					chain[i].LookAt(chain[i - 1]);
				}
			}
		}

		/// <summary>
		/// connection is the index of the parent item, or a negative value for an item that follows
		/// its own transform.
		/// </summary>
		[System.Serializable]
		public struct DecorItem
		{
			public Transform obj;

			public int connection;

			public Vector3 targetOffset;

			public float verticalGravity;

			public float spring;

			public float minEffect;

			public float minDist;

			public float maxDist;
		}

		public struct DecorState
		{
			public Vector3 lastPosition;

			public Vector3 lastTarget;

			public Vector3 inertia;
		}

		[System.Serializable]
		public struct AddColbox
		{
			public Transform a;

			public Transform b;

			public float radius;
		}

		/// <summary>
		/// An item reads decorStates[connection] as it stands when it is reached, so a parent at a
		/// lower index has already moved this step.
		/// </summary>
		[SerializeField]
		[Tooltip("Make sure these are sorted in order")]
		private DecorItem[] decor;

		private DecorState[] decorStates;

		[SerializeField]
		private DecorChain[] decorChains;

		/// <summary>
		/// Each chain's maxDistEnds as recorded by the first Prepare; ResetChainDists writes these
		/// back.
		/// </summary>
		private float[] resetChainsMaxDistEnds;

		private List<ColBox> collision = new List<ColBox>();

		[SerializeField]
		private AddColbox[] addCollision;

		/// <summary>
		/// DecorChain is a class, so this returns the live chain, and edits such as to maxDistEnds
		/// last until ResetChainDists.
		/// </summary>
		public bool TryGetDecorChain(int index, out DecorChain chain)
		{
			if (index > -1 && index < decorChains.Length)
			{
				chain = decorChains[index];
				return true;
			}
			chain = null;
			return false;
		}

		/// <summary>
		/// The first call allocates item state, initializes the chains and saves their maxDistEnds.
		/// Every call then snaps connected items to their parent's target point and puts
		/// unconnected items back at their stored lastPosition.
		/// </summary>
		public void Prepare()
		{
			if (decorStates == null)
			{
				decorStates = new DecorState[decor.Length];
				for (int i = 0; i < decor.Length; i++)
				{
					Vector3 position = decor[i].obj.position;
					decorStates[i] = new DecorState
					{
						lastPosition = position,
						inertia = Vector3.zero
					};
				}
				resetChainsMaxDistEnds = new float[decorChains.Length];
				for (int j = 0; j < decorChains.Length; j++)
				{
					decorChains[j].Initialize();
					resetChainsMaxDistEnds[j] = decorChains[j].maxDistEnds;
				}
			}
			for (int k = 0; k < decor.Length; k++)
			{
				DecorItem decorItem = decor[k];
				DecorState decorState = decorStates[k];
				if (decorItem.connection > -1)
				{
					Vector3 vector = decor[decorItem.connection].obj.TransformPoint(decorItem.targetOffset);
					decorState.lastPosition = vector;
					decorState.lastTarget = vector;
					decorStates[k] = decorState;
				}
				decorItem.obj.position = decorState.lastPosition;
			}
		}

		/// <summary>
		/// Needs Prepare to have run first, since that is where the saved values are filled in.
		/// </summary>
		public void ResetChainDists()
		{
			for (int i = 0; i < decorChains.Length; i++)
			{
				decorChains[i].maxDistEnds = resetChainsMaxDistEnds[i];
			}
		}

		/// <summary>
		/// num ends as the total number of boxes, hurtset boxes first, and each chain receives it
		/// as hc.
		/// </summary>
		public void UpdateDecor(float dt_f, bool hasHurtset, GameAgentHurtset hurtset, Vector3 center)
		{
			collision.Clear();
			int num = 0;
			if (hasHurtset)
			{
				num = hurtset.HurtBoxCount;
				for (int i = 0; i < num; i++)
				{
					collision.Add(hurtset.GetHurtBox(i).cb);
				}
			}
			if (addCollision.Length != 0)
			{
				num += addCollision.Length;
				for (int j = 0; j < addCollision.Length; j++)
				{
					AddColbox addColbox = addCollision[j];
					collision.Add(ColBox.GetNonTracked(addColbox.a.position, addColbox.b.position, addColbox.radius));
				}
			}
			for (int k = 0; k < decor.Length; k++)
			{
				DecorItem decorItem = decor[k];
				DecorState decorState = decorStates[k];
				// Unconnected items only record how far they moved, and connected children add
				// that to their own inertia.
				if (decorItem.connection < 0)
				{
					Vector3 position = decorItem.obj.position;
					decorState.inertia = position - decorState.lastPosition;
					decorState.lastPosition = position;
					decorStates[k] = decorState;
					continue;
				}
				DecorState decorState2 = decorStates[decorItem.connection];
				Vector3 lastPosition = decorState2.lastPosition;
				Vector3 vector = decor[decorItem.connection].obj.TransformPoint(decorItem.targetOffset);
				// vector2 is how far the target moved since the last step, and the item aims at
				// the target plus this amount, leading a moving target.
				Vector3 vector2 = vector - decorState.lastTarget;
				decorState.lastTarget = vector;
				Vector3 lastPosition2 = decorState.lastPosition;
				Vector3 vector3 = lastPosition2 - lastPosition;
				// Beyond maxDist the item is clamped onto the maxDist sphere, where the weight
				// falls to minEffect, and no gravity is added in this branch.
				if (vector3.sqrMagnitude > decorItem.maxDist * decorItem.maxDist)
				{
					lastPosition2 = lastPosition + vector3.normalized * decorItem.maxDist;
					vector3 = lastPosition2 - lastPosition;
					float num2 = Mathf.Clamp(Mathf.InverseLerp(decorItem.maxDist, decorItem.minDist, vector3.magnitude), decorItem.minEffect, 1f);
					lastPosition2 = Vector3.MoveTowards(lastPosition2, vector + vector2, decorItem.spring * dt_f * num2);
					lastPosition2 += decorState.inertia * dt_f;
				}
				else
				{
					if (vector3.sqrMagnitude < decorItem.minDist * decorItem.minDist)
					{
						Vector3 to = lastPosition + vector3.normalized * decorItem.minDist;
						lastPosition2 = Vector3.MoveTowards(lastPosition2, to, decorItem.spring * dt_f);
						vector3 = lastPosition2 - lastPosition;
					}
					// The weight is 1 at minDist and 0 at maxDist, floored at minEffect. Example:
					// with minDist 0.2, maxDist 1 and distance 0.6, it is 0.5, which scales the
					// spring and gravity.
					float num3 = Mathf.Clamp(Mathf.InverseLerp(decorItem.maxDist, decorItem.minDist, vector3.magnitude), decorItem.minEffect, 1f);
					lastPosition2 = Vector3.MoveTowards(lastPosition2, vector + vector2, decorItem.spring * dt_f * num3);
					lastPosition2 += decorState.inertia * dt_f;
					lastPosition2 += decorItem.verticalGravity * dt_f * Vector3.down * num3;
				}
				// Combines this step's move, the parent's inertia and the target's motion, taken
				// before the collision push.
				decorState.inertia = lastPosition2 - decorState.lastPosition + decorState2.inertia + vector2;
				if (num > 0)
				{
					// Pushes follow the direction from center to the target point, not to the
					// item.
					Vector3 normalized = (vector - center).normalized;
					for (int l = 0; l < num; l++)
					{
						ColBox colBox = collision[l];
						if (colBox.Bbox.Inside(lastPosition2) && colBox.Intersect(lastPosition2))
						{
							HitLine hitline = colBox.Hitline;
							float f = 0f;
							if (hitline.p0 == hitline.p1)
							{
								f = (hitline.p0 - lastPosition2).magnitude;
							}
							else
							{
								Vector3 lhs = lastPosition2 - hitline.p0;
								Vector3 vector4 = hitline.p1 - hitline.p0;
								float d = Vector3.Dot(lhs, vector4.normalized);
								f = (hitline.p0 + vector4.normalized * d - lastPosition2).magnitude;
							}
							float d2 = Mathf.Min(hitline.radius, hitline.radius - f);
							lastPosition2 += normalized * d2;
						}
					}
				}
				decorState.lastPosition = lastPosition2;
				decorStates[k] = decorState;
				decorItem.obj.position = lastPosition2;
				decorItem.obj.LookAt(lastPosition);
			}
			for (int m = 0; m < decorChains.Length; m++)
			{
				decorChains[m].Update(dt_f, center, num, collision);
			}
		}
	}
}

/*
 * Drives one agent's animation: PrepareAnimation resets the animator and caches the bone and
 * movement components, and UpdateAnimation then runs once per step. Each update counts down queued
 * map-point animations and applies them when due, measures root-motion displacement by sampling
 * the root clip at two times, and then advances and samples the animator. Root-clip progress (clip
 * name, rate, elapsed frames) is kept here, separate from the animator, and the measured
 * displacement is left in lastRootAnim. CopyState duplicates the queue, the root state and the
 * animator state from another instance.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Melvorio;

namespace Melvorio
{
	public class GameAgentAnimation : AttachedGameAgent
	{
		public GameAnimator ganim = new GameAnimator ();

		[SerializeField] Animation   anim;
		
		[SerializeField] string	restoreAnimClip;

		bool hasBones;
		GameAgentBones bones;

		bool hasMovement;
		GameAgentMovement move;

		/// <summary>
		/// inFrames is reduced by the agent's state_dt on every update, and the map point is
		/// applied once it reaches zero.
		/// </summary>
		public struct TimedMapAnimation
		{
			public float inFrames;
			public SAMapAnimation.MapPointInfo mappoint;
		}

		List<TimedMapAnimation> mapAnims = new List<TimedMapAnimation> ();

		public void PrepareAnimation ()
		{
			if (ganim.anim == null) {
				ganim.anim = anim;
			}
			ganim.SampleAllAnimations ();
			ganim.tween = false;
			ganim.PutSomethingInLastSample ();
			ganim.notimejustadded = true;
			ganim.addframe = 0; // little hack for making reloading work nicer
			ganim.Reset ();
			ganim.ClearAnims ();

			ResetRootAnim ();

			// The update methods only read these flags, so PrepareAnimation must run before bones
			// or movement are used.
			hasBones = agent.TryGetBones (out bones);
			hasMovement = agent.TryGetMovement (out move);
		}

		public void CopyState (GameAgentAnimation other)
		{
			mapAnims.Clear ();
			mapAnims.AddRange (other.mapAnims);

			rootAnim = other.rootAnim;
			rootrate = other.rootrate;
			rootElapsed = other.rootElapsed;
			lastRootAnim = other.lastRootAnim;

			ganim.CopyState (other.ganim);
		}

		public void DestroyCleanup ()
		{
			// release things to help avoid memory leaks
			ganim.Reset ();
			ganim.ClearAnims ();
			ResetRootAnim ();
			bones = null;
			move = null;
		}

		void OnDestroy ()
		{
			// need to clean up clip refs or unity stops us from saving the item
			ganim.DestroyCleanUpClipRefs ();			
		}

		public void AnimatePoint (SAMapAnimation.MapPointInfo mp)
		{
			// Clip frames to advance per agent frame: start 10, end 40 and 15 frames give 2. A
			// frame count below 1 is treated as 1, which avoids dividing by zero.
			float frate = (mp.endAnimFrame - mp.startAnimFrame) / Mathf.Max (mp.frames, 1.0f);
			if (mp.rootanim) {
				StartRootAnim (mp.animid, frate);
				SetRootFrame (mp.startAnimFrame);
			} else {
				var cfg = AnimConfig.Default;
				cfg.wrap = WrapMode.ClampForever; // these are entered point by point
				GameAnimator.AnimPlaying oldanim;
				// Later points of a map keep the weight of the clip that is already playing, so
				// its blend weight is not reset.
				if ((mp.mapindex > 0) && ganim.TryGetAnimPlaying (mp.animid, out oldanim)) {
					cfg.weight = oldanim.cfg.weight;
				}
				ganim.SetAnim (mp.animid, cfg); // NOT ForceAnim!
				ganim.SetFrame (mp.animid, mp.startAnimFrame);
				ganim.SetRate (mp.animid, frate);
				ganim.SnapWeights ();
			}
		}

		public void TimeAnimatePoint (SAMapAnimation.MapPointInfo mp)
		{
			var ta = new TimedMapAnimation ();
			ta.inFrames = mp.atFrame + 1.0f; // make sure we do do this on first cycle, even with 0 delay
			ta.mappoint = mp;
			mapAnims.Add (ta);
		}

		public void ClearTimedMapAnims ()
		{
			mapAnims.Clear ();
		}

		public void UpdateAnimation ()
		{
			ganim.RestoreWithClip (restoreAnimClip);

			// handle timed animations
			int totalsrc = mapAnims.Count;
			// The index advances only when an entry is kept, because RemoveAt shifts the next
			// entry into slot i. totalsrc shrinks to match.
			for (int i = 0; i < totalsrc; ) {
				var ma = mapAnims [i];
				// The entry is a struct copy, so the reduced count must be written back to the
				// list.
				ma.inFrames = Mathf.MoveTowards (ma.inFrames, 0.0f, agent.state_dt);
				// Exact comparison works because MoveTowards returns the target exactly once it is
				// within the step.
				if (ma.inFrames == 0.0f) {
					AnimatePoint (ma.mappoint);
					mapAnims.RemoveAt (i);
					totalsrc--;
				} else {
					mapAnims [i] = ma;
					++i;
				}
			}

			// do root animation
			GameAgentMovement.Direction savedir = GameAgentMovement.Direction.Right;
			if (hasMovement) {
				// play root animation right instead of flipping for left
				savedir = move.direction;
				move.direction = GameAgentMovement.Direction.Right;
			}

			Transform root = transform;
			if (hasBones) {
				root = bones.rootBone;
				bones.SetConfigRotations (); // need so we can do mirroring
			}

			// The measured displacement is taken while the direction is forced to Right.
			lastRootAnim = UpdateRootAnim (agent.state_dt, root);

			if (hasMovement) {
				move.direction = savedir;
				// x is multiplied by ForwardDir unless the agent faces Left and its bones mirror
				// by direction.
				if (savedir != GameAgentMovement.Direction.Left
				   || !hasBones || !bones.liveconfig.mirrorByDirection) {
					lastRootAnim.x *= move.ForwardDir;
				}
			}

			if (hasBones) {
				bones.SetConfigRotations ();
			}

			ganim.Upd (agent.state_dt); // needs to know dt to animate
			ganim.Sample ();

			// Puts the root bone back at its base position after sampling, so the clip's root
			// movement does not remain on the bone.
			if (hasMovement && hasBones && move.liveconfig.rootPosReset) {
				bones.rootBone.localPosition = bones.rootBasePosition;
			}
		}

		/// <summary>
		/// Left out of Unity serialization, so it only holds the last displacement computed at
		/// runtime.
		/// </summary>
		[NonSerialized]
		public Vector3 lastRootAnim = Vector3.zero;

		// for preview state in the editor
		public void UpdAnimOnly ()
		{
			// Same steps as UpdateAnimation except root motion and the direction swap.
			ganim.RestoreWithClip (restoreAnimClip);

			// handle timed animations
			int totalsrc = mapAnims.Count;
			for (int i = 0; i < totalsrc; ) {
				var ma = mapAnims [i];
				ma.inFrames = Mathf.MoveTowards (ma.inFrames, 0.0f, agent.state_dt);
				if (ma.inFrames == 0.0f) {
					AnimatePoint (ma.mappoint);
					mapAnims.RemoveAt (i);
					totalsrc--;
				} else {
					mapAnims [i] = ma;
					++i;
				}
			}

			ganim.Upd (agent.state_dt); // needs to know dt to animate
			ganim.Sample ();

			if (hasMovement && hasBones && move.liveconfig.rootPosReset) {
				bones.rootBone.localPosition = bones.rootBasePosition;
			}
		}

		string rootAnim = string.Empty;
		float rootrate = 1.0f;

		public void ResetRootAnim ()
		{
			rootAnim = string.Empty;
			rootrate = 1.0f;
			rootElapsed = 0.0f;
			lastRootAnim = Vector3.zero;
		}

		public void DoRestoreClip ()
		{
			ganim.RestoreWithClip (restoreAnimClip);
		}

		public void StartRootAnim (string clip, float rate)
		{
			rootAnim = clip;
			// Negative rates are clamped to zero, which freezes the root clip.
			rootrate = rate > 0.0f ? rate : 0.0f;
			rootElapsed = 0.0f;
		}

		public float RootRate
		{ get { return rootrate; } }

		public void SetRootRate (float rate)
		{
			rootrate = rate > 0.0f ? rate : 0.0f;
		}

		float rootElapsed = 0.0f;

		public float RootFrame
		{ get { return rootElapsed; } }

		public void SetRootFrame (float frame)
		{
			rootElapsed = frame;
		}

		/// <summary>
		/// Samples the clip at the current elapsed frame and then at the advanced frame, and
		/// returns the root's world-space movement between the two samples. Frames convert to
		/// seconds at 60 per second, so 30 frames gives 0.5 s. If the clip is not found, for
		/// example when rootAnim is empty, it returns zero and elapsed time does not advance. The
		/// state is disabled at the end so that the regular sample does not include it.
		/// </summary>
		public Vector3 UpdateRootAnim (float dt, Transform root)
		{
			AnimationState aState;
			if (ganim.TryGetAnimState (rootAnim, out aState)) {
				aState.enabled = true;
				aState.wrapMode = WrapMode.ClampForever;
				aState.weight = 1.0f;
				aState.time = rootElapsed * (1.0f / 60.0f);
				ganim.SampleAnimForRootMotion ();
				Vector3 pos1 = root.position;
				rootElapsed += dt * rootrate;
				aState.time = rootElapsed * (1.0f / 60.0f);
				ganim.SampleAnimForRootMotion ();
				Vector3 pos2 = root.position;
				aState.enabled = false;
				return pos2 - pos1;
			} else {
				return Vector3.zero;
			}
		}

		public AnimationClip GetAnimation (string animationName)
		{
			return anim.GetClip (animationName);
		}
	}
}

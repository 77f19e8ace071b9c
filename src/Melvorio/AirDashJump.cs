/*
 * An airdash move that, while it runs, overwrites the agent's moveVel with a direction times an
 * eased speed. PrepareJump binds every float source to the agent. BeginJump samples the direction,
 * speeds, multipliers and frame counts. UpdateJump then re-reads the direction during the redirect
 * window and reapplies velocity until the timer reaches the end frame. Landing forces the timer to
 * the end, and bouncing reflects the direction. WriteSerial and ReadSerial must keep the same
 * field order.
 */
using UnityEngine;
using System;
using Melvorio.BulkSerialize;

namespace Melvorio {
	public class AirDashJump : Jump {
		public EliasEase.Ease easeSpeed = EliasEase.Ease.ExpIn;
		public FloatSourceContainer xDir, yDir, speedStart, speedEnd, speedUpMult, speedDownMult, frames, redirectFrames;

		Vector2 dir;
		/// <summary>
		/// speedA and speedB are the start and end speeds, speedM scales upward dashes and speedD
		/// scales straight-down dashes; the timers count in the same units as the dt passed to
		/// UpdateJump.
		/// </summary>
		float speedA, speedB, speedM, speedD, timerEnd, timerRedirect, timer;

		public override TypeId GetTypeId() {
			return TypeId.AirdashId;
		}

		public override void EditDraw(EditDrawer ed) {
			ed.Vertical(0, (r) => {
				ed.Colorize(XKCDColors.HashMe(this.GetType().Name), () => {
					GUI.Box(r, GUIContent.none);
				});
				GUILayout.Label("Jump that overwrites moveVel with airdash speed");
				EnsureFSC();
				ed.Horizontal(0, (rr) => {
					GUILayout.Label("X Dir");
					xDir.EditDraw(ed);
					GUILayout.Label("Y Dir");
					yDir.EditDraw(ed);
					GUILayout.Label("Frames");
					frames.EditDraw(ed);
					GUILayout.Label("Redirect\nFrames");
					redirectFrames.EditDraw(ed);
				});
				ed.Horizontal(0, (rr) => {
					GUILayout.Label("Speed Start");
					speedStart.EditDraw(ed);
					GUILayout.Label("Speed End");
					speedEnd.EditDraw(ed);
				});
				ed.Horizontal(0, (rr) => {
					GUILayout.Label("Speed Up Mult");
					speedUpMult.EditDraw(ed);
					GUILayout.Label("Speed Down Mult");
					speedDownMult.EditDraw(ed);
					GUILayout.Label("Speed Easing");
					easeSpeed = (EliasEase.Ease)ed.EnumPopup(easeSpeed);
				});
			});
		}

		public void CopyState(AirDashJump other) {
			dir = other.dir;
			speedA = other.speedA;
			speedB = other.speedB;
			speedM = other.speedM;
			speedD = other.speedD;
			timerEnd = other.timerEnd;
			timerRedirect = other.timerRedirect;
			timer = other.timer;
		}

		/// <summary>
		/// Creates any missing float source so editor drawing, preparation and serialization never
		/// meet null; speedDownMult defaults to 1 so an unset value leaves downward speed
		/// unchanged.
		/// </summary>
		void EnsureFSC() {
			if (xDir == null) xDir = new FloatSourceContainer(new FloatSource());
			if (yDir == null) yDir = new FloatSourceContainer(new FloatSource());
			if (speedStart == null) speedStart = new FloatSourceContainer(new FloatSource());
			if (speedEnd == null) speedEnd = new FloatSourceContainer(new FloatSource());
			if (speedUpMult == null) speedUpMult = new FloatSourceContainer(new FloatSource());
			if (speedDownMult == null) speedDownMult = new FloatSourceContainer(new FloatSource(1.0f));
			if (frames == null) frames = new FloatSourceContainer(new FloatSource());
			if (redirectFrames == null) redirectFrames = new FloatSourceContainer(new FloatSource());
		}

		/// <summary>
		/// Snaps any diagonal-down direction to one fixed angle, e.g. (0.9, -0.3) becomes (0.5, -1)
		/// normalized, about (0.447, -0.894); straight down, horizontal and upward directions keep
		/// their raw length.
		/// </summary>
		void FineAdjustDir() {
			if (dir.y < 0 && dir.x != 0) {
				dir.x = Mathf.Sign(dir.x) * 0.5f;
				dir.y = -1;
				dir.Normalize();
			}
		}

		#region Runtime
		public override void PrepareJump(GameAgent ga) {
			base.PrepareJump(ga);
			EnsureFSC();
			xDir.PrepareFS(agent);
			yDir.PrepareFS(agent);
			speedStart.PrepareFS(agent);
			speedEnd.PrepareFS(agent);
			speedUpMult.PrepareFS(agent);
			speedDownMult.PrepareFS(agent);
			frames.PrepareFS(agent);
			redirectFrames.PrepareFS(agent);
		}

		public override void BeginJump() {
			dir.x = xDir.GetValue(agent);
			dir.y = yDir.GetValue(agent);
			FineAdjustDir();
			speedA = speedStart.GetValue(agent);
			speedB = speedEnd.GetValue(agent);
			speedM = speedUpMult.GetValue(agent);
			speedD = speedDownMult.GetValue(agent);
			timerEnd = frames.GetValue(agent);
			timerRedirect = redirectFrames.GetValue(agent);
			// Keeps the timer / timerEnd division in SetVelocity finite; a zero or negative frame
			// count becomes a one-unit dash.
			if (timerEnd <= 0) timerEnd = 1;
			timer = 0;
			SetVelocity();
		}

		private void SetVelocity() {
			GameAgentMovement ginem;
			if (agent.TryGetMovement(out ginem)) {
				// Progress t = timer / timerEnd runs from 0 to 1 and, after easing, picks a speed
				// between speedA and speedB; e.g. timer 5 of 10 eases t = 0.5. Speed also scales
				// with the length of dir.
				ginem.moveVel = dir * Mathf.Lerp(speedA, speedB, EliasEase.Evaluate(0, 1, timer / timerEnd, easeSpeed));
				// Upward dashes use speedM; only exactly vertical downward dashes use speedD, so
				// diagonal-down and horizontal dashes keep the unscaled speed.
				if (dir.y > 0)
					ginem.moveVel *= speedM;
				else if (dir.y < 0 && dir.x == 0)
					ginem.moveVel *= speedD;
			}
		}

		public override void UpdateJump(float dt) {
			// Inside the redirect window, any nonzero input replaces the direction; all-zero input
			// keeps the previous one, so releasing input does not stop the dash.
			if (timer < timerRedirect) {
				float x = xDir.GetValue(agent), y = yDir.GetValue(agent);
				if (x != 0 || y != 0) {
					dir.x = x;
					dir.y = y;
					FineAdjustDir();
				}
			}
			// Once finished, the dash stops rewriting moveVel, leaving movement to other code.
			if (timer >= timerEnd)
				return;
			// Velocity is applied before the timer advances, so the first update uses the same
			// progress as BeginJump.
			SetVelocity();
			timer += dt;
		}

		public override bool JumpIsDone() {
			return timer >= timerEnd;
		}

		public override void EndJump() {
			SetVelocity();
		}

		public override void Landed() {
			SetVelocity();
			// Jumping the timer to the end makes JumpIsDone true and stops later updates from
			// overwriting velocity.
			timer = timerEnd;
		}

		public override void Bounced() {
			GameAgentMovement ginem;
			if (agent.TryGetMovement(out ginem)) {
				// Only the direction is reflected; velocity picks it up on the next SetVelocity.
				dir = VectorUtility.ReflectAway(dir, ginem.MovementState.eventData.bounceNormal);
			}
		}

		#endregion

		#region Serialization
		public override void WriteSerial(Writer w) {
			// ReadSerial skips the leading 3 and reads the second int as the version that gates
			// speedDownMult.
			w.AddInt(3);
			w.AddInt(1);// internal version number
			EnsureFSC();
			w.AddInt((int)easeSpeed);
			xDir.WriteSerial(w);
			yDir.WriteSerial(w);
			speedStart.WriteSerial(w);
			speedEnd.WriteSerial(w);
			speedUpMult.WriteSerial(w);
			speedDownMult.WriteSerial(w);
			frames.WriteSerial(w);
			redirectFrames.WriteSerial(w);
		}

		public static AirDashJump ReadSerial(Reader r) {
			r.GetNextInt();
			int internalVersionNumber = r.GetNextInt();
			AirDashJump newAirDashJump = new AirDashJump();
			newAirDashJump.easeSpeed = (EliasEase.Ease)r.GetNextInt();

			newAirDashJump.xDir = FloatSourceContainer.ReadSerial(r);
			newAirDashJump.yDir = FloatSourceContainer.ReadSerial(r);
			newAirDashJump.speedStart = FloatSourceContainer.ReadSerial(r);
			newAirDashJump.speedEnd = FloatSourceContainer.ReadSerial(r);
			newAirDashJump.speedUpMult = FloatSourceContainer.ReadSerial(r);
			// Version 0 data has no speedDownMult entry, so it gets the same neutral 1.0 that
			// EnsureFSC uses.
			if (internalVersionNumber > 0) {
				newAirDashJump.speedDownMult = FloatSourceContainer.ReadSerial(r);
			} else {
				newAirDashJump.speedDownMult = new FloatSourceContainer(new FloatSource(1.0f));
			}
			newAirDashJump.frames = FloatSourceContainer.ReadSerial(r);
			newAirDashJump.redirectFrames = FloatSourceContainer.ReadSerial(r);
			return newAirDashJump;
		}

		#endregion
	}
}

/*
 * Drives a knockback launch that covers a set distance over a set duration. BeginJump reads the
 * direction, distance, duration and DI settings, and picks a speed multiplier that starts high for
 * fast launches and decays. SetSpeeds then turns these into a fly velocity plus working gravity
 * and fall-speed values. UpdateJump applies a single DI rotation and bends the vertical velocity
 * with gravity. After a while it eases the gravity and fall speed back toward the mover's
 * remembered values. GetJumpVel reports flyVel scaled by rate, and EndJump adds that to the
 * mover's velocity before clearing it.
 */
using UnityEngine;

namespace Melvorio {
  public class KnockbackJump : Jump {
    public FloatSourceContainer xDir;
    public FloatSourceContainer yDir;
    public FloatSourceContainer launchDist;
    public FloatSourceContainer frames;
    public FloatSourceContainer diType;
    public FloatSourceContainer diAngleIn;
    public FloatSourceContainer diAngleOut;
    float travelDist;
    /// <summary>
    /// Multiplier applied to flyVel in GetJumpVel; set in BeginJump and decayed toward 0.5 in
    /// UpdateJump.
    /// </summary>
    float rate = 1f;
    float targetRate = 1f;
    Vector2 baseVel; // un-DI'd normalized velocity
    Vector2 flyVel; // velocity, includes DI (if active)
    /// <summary>
    /// Jump length, in the same units as the dt passed to UpdateJump; never below 1.
    /// </summary>
    float timerEnd;
    float timer;
    bool didDI = false;
    int diTypeInt;
    float diIn;
    float diOut;

    /// <summary>
    /// The mem values are the mover's grounded flag, fall speed and gravity captured at BeginJump;
    /// the act values are working copies that SetSpeeds lowers and UpdateJump eases back.
    /// </summary>
    bool memGrounded;
    float memFallSpeed;
    float memGravity;
    float actFallSpeed;
    float actGravity;

    /// <summary>
    /// Thresholds on combinedSpeed that choose between a constant rate, a full decay and a blend of
    /// the two.
    /// </summary>
    const float distGateLow = 5f;
    const float distGateHigh = 15f;
    const float increaseGravityAfterFrames = 15f;
    float changeRate;

    /// <summary>
    /// Predicted landing point taken from combat at start and recomputed on a bounce; combat's own
    /// value is pulled toward it each update.
    /// </summary>
    Vector2 approxDestination;

    public override TypeId GetTypeId() {
      return TypeId.KnockbackId;
    }

    public override void EditDraw(EditDrawer ed) {
      ed.Vertical(0f, (r) => {
        ed.Colorize(XKCDColors.HashMe(GetType().Name, 0.5f, 1f), () => {
          GUI.Box(r, GUIContent.none);
        });
        GUILayout.Label("Jump that exposes knockback speed");
        EnsureFSC();
        ed.Horizontal(0f, (rr) => {
          GUILayout.Label("X Dir");
          xDir.EditDraw(ed);

          GUILayout.Label("Y Dir");
          yDir.EditDraw(ed);
        });
        ed.Horizontal(0f, (rr) => {
          GUILayout.Label("Launch Distance");
          launchDist.EditDraw(ed);

          GUILayout.Label("Frames");
          frames.EditDraw(ed);
        });
        ed.Horizontal(0f, (rr) => {
          GUILayout.Label("DI type");
          diType.EditDraw(ed);

          GUILayout.Label("Angle In");
          diAngleIn.EditDraw(ed);

          GUILayout.Label("Angle Out");
          diAngleOut.EditDraw(ed);
        });
      });
    }

    /// <summary>
    /// Copies only the runtime state, not the configuration containers.
    /// </summary>
    public void CopyState(KnockbackJump other) {
      travelDist = other.travelDist;
      baseVel = other.baseVel;
      flyVel = other.flyVel;
      timerEnd = other.timerEnd;
      timer = other.timer;
      didDI = other.didDI;
      diTypeInt = other.diTypeInt;
      diIn = other.diIn;
      diOut = other.diOut;
      memGrounded = other.memGrounded;
      memFallSpeed = other.memFallSpeed;
      memGravity =other.memGravity;
      actFallSpeed = other.actFallSpeed;
      actGravity = other.actGravity;
      rate = other.rate;
      targetRate = other.targetRate;
      changeRate = other.changeRate;
      approxDestination = other.approxDestination;
    }

    void EnsureFSC() {
      if (xDir == null) {
        xDir = new FloatSourceContainer(new FloatSource());
      }
      if (yDir == null) {
        yDir = new FloatSourceContainer(new FloatSource());
      }
      if (launchDist == null) {
        launchDist = new FloatSourceContainer(new FloatSource());
      }
      if (frames == null) {
        frames = new FloatSourceContainer(new FloatSource());
      }
      if (diType == null) {
        diType = new FloatSourceContainer(new FloatSource());
      }
      if (diAngleIn == null) {
        diAngleIn = new FloatSourceContainer(new FloatSource());
      }
      if (diAngleOut == null) {
        diAngleOut = new FloatSourceContainer(new FloatSource());
      }
    }

    public override Vector2 GetJumpVel() {
      return flyVel * rate;
    }

    public override void PrepareJump(GameAgent ga) {
      base.PrepareJump(ga);
      EnsureFSC();
      xDir.PrepareFS(agent);
      yDir.PrepareFS(agent);
      launchDist.PrepareFS(agent);
      frames.PrepareFS(agent);
      diType.PrepareFS(agent);
      diAngleIn.PrepareFS(agent);
      diAngleOut.PrepareFS(agent);
    }

    public override void BeginJump() {
      if (agent.TryGetCombat(out var combat)) {
        approxDestination = combat.lastLaunchApproximateDestination;
      }
      if (agent.TryGetMovement(out var mover)) {
        memGrounded = mover.MovementState.grounded;
        memFallSpeed = mover.liveconfig.fallSpeed;
        memGravity = mover.liveconfig.gravity;
      } else {
        memGrounded = false;
        memFallSpeed = 0f;
        memGravity = 0f;
      }
      timer = 0f;
      didDI = false;
      baseVel.x = xDir.GetValue(agent);
      baseVel.y = yDir.GetValue(agent);
      // Only the direction is kept; distance is applied separately in SetSpeeds.
      baseVel.Normalize();
      travelDist = launchDist.GetValue(agent);
      timerEnd = frames.GetValue(agent);
      // Keeps the divisions by timerEnd here and in SetSpeeds off zero.
      if (timerEnd < 1f) {
        timerEnd = 1f;
      }
      diTypeInt = Mathf.RoundToInt(diType.GetValue(agent));
      diIn = diAngleIn.GetValue(agent);
      diOut = diAngleOut.GetValue(agent);
      // For example, distance 20 over 60 frames gives 20·30/60 = 10; over 10 frames the duration
      // is clamped to 30, giving 20.
      float combinedSpeed = travelDist * (30f / Mathf.Clamp(timerEnd, 30f, 120f));
      if(combinedSpeed < distGateLow) {
        // maintain constant speed
        rate = 1f;
        targetRate = 1f;
        changeRate = 0f;
      }
      else if(combinedSpeed > distGateHigh) {
        rate = 1.5f;
        targetRate = 0.5f;
        changeRate = 1f / timerEnd;
      }
      else {
        // For example, combinedSpeed 10 gives scalar 0.25; with timerEnd 60, changeRate is 0.5/60
        // and the starting rate is about 1.258.
        float scalar = Mathf.Lerp(0f, 0.5f, Mathf.InverseLerp(distGateLow, distGateHigh, combinedSpeed));
        rate = 1f + scalar;
        targetRate = 1f - scalar;
        changeRate = (scalar + scalar) / timerEnd;
        rate += changeRate;
      }
      SetSpeeds(baseVel, travelDist, timerEnd);
    }

    /// <summary>
    /// Velocities are per second, treating frames as 1/60 s: direction (1,0), distance 10 over 30
    /// frames gives flyVel.x 20.
    /// </summary>
    void SetSpeeds(Vector2 dir, float distance, float frames) {
      actFallSpeed = memFallSpeed;
      // Gravity starts active only for upward launches; the sideways case below may set it
      // instead.
      actGravity = dir.y>0f ? memGravity : 0f;
      float dx = dir.x * distance;
      float dy = dir.y * distance;
      float frameRate = frames * (1f / 60f); // frames to seconds
      flyVel.x = dx / frames * 60f;
      if (dir.y > 0f) {
        // moving up
        // v^2 = 2 g h (energy formula)
        float absVel = 2f * actGravity * dy;
        if(absVel > 0f) {
          flyVel.y = Mathf.Sqrt(absVel);
        } else {
          flyVel.y = 0f;
        }
        // If gravity over the whole duration would drop more than twice dy, the fall-speed cap is
        // lowered toward dy's per-second rate, but never below half the remembered cap.
        if (0.5f * actGravity * frameRate * frameRate > dy * 2f) {
          actFallSpeed = Mathf.Max(Mathf.Min(dy / frames * 60f, actFallSpeed), actFallSpeed * 0.5f);
        }
      }
      else {
        float absx = Mathf.Abs(dir.x);
        float absy = Mathf.Abs(dir.y);
        // Mostly sideways or downward launch: no vertical speed, and gravity is chosen so the drop
        // over the duration is about -dy. For example, dy -6 over 60 frames gives 6, floored at
        // 30% of the remembered gravity.
        if(absx > absy && frameRate > 0f) {
          flyVel.y = 0f;
          actGravity = Mathf.Max(-dy / frameRate / frameRate, memGravity * 0.3f);
        } else {
          // s = vt
          flyVel.y = dy / frames * 60f;
        }
      }
    }

    public override void UpdateJump(float dt) {
      // EndJump sets timer to timerEnd, so this also stops updates after an early end.
      if (timer >= timerEnd) {
        return;
      }
      // DI is applied once, on the first update with positive dt, using the newest control
      // direction; with no controls the rotation stays 0.
      if (!didDI && dt > 0f) {
        // do the DI here by rotating flyVel
        float rotationDegree = 0f;
        if (agent.TryGetControls(out var inp)) {
          rotationDegree = GameRules.GetDIRotation(flyVel.normalized, agent.ForwardDir, (AtkProp.DIType)diTypeInt, inp.LastBuffer[0].state.ControlDir, diIn, diOut);
        }
        if (rotationDegree != 0f) {
          flyVel = VectorUtility.Rotate(flyVel, rotationDegree);
        }
        didDI = true;
      }
      timer += dt;
      rate = Mathf.MoveTowards(rate, 0.5f, changeRate * dt);

      // A launch that started grounded keeps its vertical speed; otherwise y eases toward minus
      // the fall speed, by gravity scaled by dt/60 and by rate.
      if (!memGrounded) {
        flyVel.y = Mathf.MoveTowards(flyVel.y, -1f * actFallSpeed, actGravity * dt * (1f / 60f) * rate);
      }
      if(timer > increaseGravityAfterFrames) {
        // after a while, increase gravity to ensure we fall reasonably fast towards ground
        actGravity = Mathf.MoveTowards(actGravity, memGravity, memGravity * dt * (1f / 60f));
        actFallSpeed = Mathf.MoveTowards(actFallSpeed, memFallSpeed, memGravity * dt * (1f / 60f));
      }

      // Halves the gap each update: an offset of 8 becomes 4, then 2.
      if(agent.TryGetCombat(out var combat2) && combat2.lastLaunchApproximateDestination != approxDestination) {
        combat2.lastLaunchApproximateDestination = Vector2.Lerp(combat2.lastLaunchApproximateDestination, approxDestination, 0.5f);
      }

      // Ending here hands the remaining velocity to the mover in the same update.
      if(timer >= timerEnd) {
        EndJump();
      }
    }

    public override bool JumpIsDone() {
      return timer >= timerEnd;
    }

    /// <summary>
    /// The velocity is added before flyVel is zeroed, so the launch momentum carries into the
    /// mover.
    /// </summary>
    public override void EndJump() {
      timer = timerEnd;
      if (agent.TryGetMovement(out var mover)) {
        mover.moveVel += GetJumpVel();
      }
      flyVel = Vector2.zero;
      baseVel = Vector2.zero;
      rate = 1f;
    }

    /// <summary>
    /// Reflects the current direction away from the bounce normal and keeps the speed. Gravity is
    /// re-enabled only if the new direction rises, and the destination is re-predicted as a
    /// straight line over the remaining time.
    /// </summary>
    public override void Bounced() {
      if(agent.TryGetMovement(out var move)) {
        baseVel = VectorUtility.ReflectAway(GetJumpVel().normalized, move.MovementState.eventData.bounceNormal);
        actGravity = baseVel.y > 0f ? memGravity : 0f;
        flyVel = baseVel * flyVel.magnitude;
        approxDestination = (Vector2)agent.GetCenter() + flyVel * (1f / 60f) * (timerEnd - timer);
      }
    }

    /// <summary>
    /// Writes type tag 4 and version 0, then the seven containers in the order that ReadSerial
    /// reads them.
    /// </summary>
    public override void WriteSerial(BulkSerialize.Writer w) {
      w.AddInt(4); // type
      w.AddInt(0); // version
      EnsureFSC();
      xDir.WriteSerial(w);
      yDir.WriteSerial(w);
      launchDist.WriteSerial(w);
      frames.WriteSerial(w);
      diType.WriteSerial(w);
      diAngleIn.WriteSerial(w);
      diAngleOut.WriteSerial(w);
    }

    public static KnockbackJump ReadSerial(BulkSerialize.Reader r) {
      r.GetNextInt();//type
      r.GetNextInt();//version
      return new KnockbackJump {
        xDir = FloatSourceContainer.ReadSerial(r),
        yDir = FloatSourceContainer.ReadSerial(r),
        launchDist = FloatSourceContainer.ReadSerial(r),
        frames = FloatSourceContainer.ReadSerial(r),
        diType = FloatSourceContainer.ReadSerial(r),
        diAngleIn = FloatSourceContainer.ReadSerial(r),
        diAngleOut = FloatSourceContainer.ReadSerial(r)
      };
    }

  }
}

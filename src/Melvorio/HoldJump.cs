/*
 * Launches the agent upward with the speed needed to reach a configured height, then may cut that
 * speed short if the jump button is let go. BeginJump sets the vertical velocity from v² = 2gh and
 * records whether the button is already released. Each UpdateJump then steps a three-state
 * machine: Auto until the timer reaches the auto-hold value, then CheckEnd, then End. Reaching End
 * either clamps the upward speed once after a release or happens when the agent starts falling.
 * PrepareJump must run before BeginJump, because it fills the containers and prepares them against
 * the agent.
 */
using UnityEngine;

namespace Melvorio {
  public class HoldJump : Jump {
    public FloatSourceContainer height;
    public FloatSourceContainer autoHoldFrames;
    public FloatSourceContainer yVelMaxOnRelease;

    /// <summary>
    /// Auto means the release is still being sampled and no clamp can happen yet; CheckEnd means
    /// the hold window is over and a release clamps; End is terminal until BeginJump resets it.
    /// </summary>
    public enum State { Auto, CheckEnd, End }
    State state = State.Auto;
    bool released = false;
    float timer = 0f;

    public override TypeId GetTypeId() {
      return TypeId.HoldId;
    }

    public override void EditDraw(EditDrawer ed) {
      ed.Vertical(0f, (r) => {
        ed.Colorize(XKCDColors.HashMe(GetType().Name, 0.5f, 1f), () => {
          GUI.Box(r, GUIContent.none);
        });
        GUILayout.Label("Sets Y vel to go as high as height, then clamps Y vel after a few frames if jump button has been released");
        EnsureFSC();
        ed.Horizontal(0f, (rr) => {
          GUILayout.Label("Height");
          height.EditDraw(ed);
        });
        ed.Horizontal(0f, (rr) => {
          GUILayout.Label("Auto Hold Frames");
          autoHoldFrames.EditDraw(ed);
        });
        ed.Horizontal(0f, (rr) => {
          GUILayout.Label("Y Vel Max");
          yVelMaxOnRelease.EditDraw(ed);
        });
      });
    }

    /// <summary>
    /// Copies only the runtime state; the configuration containers are left as they are.
    /// </summary>
    public void CopyState(HoldJump other) {
      state = other.state;
      released = other.released;
      timer = other.timer;
    }

    /// <summary>
    /// Fills any missing container with a default, so editing, preparing and serializing never see
    /// a null container.
    /// </summary>
    void EnsureFSC() {
      if (height == null) {
        height = new FloatSourceContainer(new FloatSource(5f));
      }
      if (autoHoldFrames == null) {
        autoHoldFrames = new FloatSourceContainer(new FloatSource(3f));
      }
      if (yVelMaxOnRelease == null) {
        yVelMaxOnRelease = new FloatSourceContainer(new FloatSource(5f));
      }
    }

    public override void PrepareJump(GameAgent ga) {
      base.PrepareJump(ga);
      EnsureFSC();
      height.PrepareFS(agent);
      autoHoldFrames.PrepareFS(agent);
      yVelMaxOnRelease.PrepareFS(agent);
    }

    public override void BeginJump() {
      if (agent.TryGetMovement(out var mover)) {
        // From v² = 2gh: gravity 10 and height 5 give 100, so y velocity 10; if the product is not
        // positive, the current y velocity is kept.
        float yVel2 = 2f * mover.liveconfig.gravity * height.GetValue(agent);
        if (yVel2 > 0f) {
          mover.moveVel.y = Mathf.Sqrt(yVel2);
        }
      }
      state = State.Auto;
      released = false;
      timer = 0f;
      if (agent.TryGetControls(out var inp)) {
        // Uses the newest buffered input; any jump state ordered below DOWN counts as released,
        // even on the first frame.
        if (inp.LastBuffer[0].state.jump<GameInputState.btnState.DOWN) {
          released = true;
        }
      }
    }

    public override void UpdateJump(float dt) {
      if(state == State.End) {
        return;
      }
      // Release is only sampled during Auto; if the button is still held when Auto ends, released
      // stays false and the jump only ends by falling.
      if (state==State.Auto && !released) {
        if (agent.TryGetControls(out var inp)) {
          if (inp.LastBuffer[0].state.jump < GameInputState.btnState.DOWN) {
            released = true;
          }
        }
      }
      // The timer is increased after these checks, so with autoHoldFrames 3 and dt 1 the switch to
      // CheckEnd happens on the fourth update.
      if (state == State.Auto && timer >= autoHoldFrames.GetValue(agent)) {
        state = State.CheckEnd;
      }
      if (agent.TryGetMovement(out var mover)) {
        // Once the agent stops rising, the jump ends in any state.
        if (mover.moveVel.y <= 0f) {
          state = State.End;
        }
        // The clamp is applied once: y velocity 12 with yMax 5 becomes 5, and 3 stays 3.
        if (released && state == State.CheckEnd) {
          state = State.End;
          float yMax = yVelMaxOnRelease.GetValue(agent);
          if (mover.moveVel.y > yMax) {
            mover.moveVel.y = yMax;
          }
        }
      }
      timer += dt;
    }

    public override void EndJump() {
      state = State.End;
    }

    public override bool JumpIsDone() {
      return state == State.End;
    }

    public override void Landed() {
      state = State.End;
    }

    /// <summary>
    /// Writes type tag 2 and version 0, then the three containers in the order that ReadSerial
    /// reads them back.
    /// </summary>
    public override void WriteSerial(BulkSerialize.Writer w) {
      w.AddInt(2); // type
      w.AddInt(0); // version
      EnsureFSC();
      height.WriteSerial(w);
      autoHoldFrames.WriteSerial(w);
      yVelMaxOnRelease.WriteSerial(w);
    }

    public static HoldJump ReadSerial(BulkSerialize.Reader r) {
      // The tag and version are read and discarded; the containers follow in write order.
      r.GetNextInt();//type
      r.GetNextInt();//version
      return new HoldJump {
        height = FloatSourceContainer.ReadSerial(r),
        autoHoldFrames = FloatSourceContainer.ReadSerial(r),
        yVelMaxOnRelease = FloatSourceContainer.ReadSerial(r)
      };
    }
  }
}

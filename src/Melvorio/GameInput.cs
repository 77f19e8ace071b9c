/*
 * Keeps a rolling history of up to 128 input frames and turns raw button levels into edge states.
 * InputRing preallocates every frame and recycles slots, with index 0 the newest frame and higher
 * indexes older ones; GameInput owns one ring plus a running frame number. Each PollFrame,
 * TakeState or TakeStateMenu call first advances the ring, then fills the new frame from a
 * controller or a supplied state, then compares it with the frame before to classify each button
 * as NOT, DOWN, HOLD or UP. Rewind and CopyFrames drop the newest frames or duplicate another
 * history.
 */
using UnityEngine;
namespace Melvorio
{
    public class InputRing
    {
        public static readonly InputRing empty = new InputRing();
        /// <summary>
        /// Fixed pool of GameInput.buffer frames; slots are reused and not replaced, so a frame
        /// returned by the indexer is overwritten once AdvanceHead wraps back to its slot.
        /// </summary>
        private GameInputFrame[] arr;
        /// <summary>
        /// head is the array slot of the newest frame; length counts valid frames and is capped at
        /// the pool size.
        /// </summary>
        private int head, length;

        public InputRing()
        {
            // Every slot gets its own frame and state up front, because AdvanceHead and CopyFrom
            // only reset or copy into existing objects.
            arr = new GameInputFrame[GameInput.buffer];
            for (int i = 0; i < GameInput.buffer; i++)
            {
                var gif = new GameInputFrame();
                gif.state = new GameInputState();
                arr[i] = gif;
            }
            head = 0;
            length = 0;
        }

        public int Length
        {
            get { return length; }
        }

        /// <summary>
        /// Maps an age to a slot: 0 is the newest frame, each higher index one frame older,
        /// wrapping around the array. With head 127, index 0 is arr[127] and index 1 is arr[0]. The
        /// index is not checked against Length.
        /// </summary>
        public GameInputFrame this[int index]
        { get { return arr[(head + index) % arr.Length]; } }

        /// <summary>
        /// Makes room for a new newest frame by stepping head back one slot, which reuses the
        /// oldest slot once the ring is full. It then clears that slot's events and state and
        /// stamps it with setframe.
        /// </summary>
        public void AdvanceHead(int setframe)
        {
            length++;
            // Saturates at the pool size: on the 129th call length stays 128 and the slot reused
            // is the oldest one.
            if (length > GameInput.buffer) length = GameInput.buffer;
            head--;
            if (head < 0) head += GameInput.buffer;
            GameInputFrame it = arr[head];
            it.events = GIEV.None;
            it.number = setframe;
            it.state.reset();
        }
        /// <summary>
        /// Forgets all frames by resetting the counters only; slot contents stay until AdvanceHead
        /// reuses and resets them.
        /// </summary>
        public void Clear()
        {
            head = 0;
            length = 0;
        }
        /// <summary>
        /// Clears events and state of each valid frame but keeps their numbers and the ring's
        /// length.
        /// </summary>
        public void ResetFrames()
        {
            for (int i = 0; i < length; ++i)
            {
                GameInputFrame gif = this[i];
                gif.events = GIEV.None;
                gif.state.reset();
            }
        }

        /// <summary>
        /// Drops the rw newest frames by moving head toward older slots. With length 10 and rw 3,
        /// length becomes 7 and the old index 3 becomes index 0. An rw equal to or above length
        /// empties the ring.
        /// </summary>
        public void RewindHead(int rw)
        {
            if (rw >= length)
            {
                head = 0;
                length = 0;
                return;
            }
            length -= rw;
            head += rw;
            head %= GameInput.buffer;
        }

        /// <summary>
        /// Mirrors another ring's position and copies only its valid frames into this ring's own
        /// frame objects; both rings have GameInput.buffer slots, so positions line up.
        /// </summary>
        public void CopyFrom(InputRing other)
        {
            head = other.head;
            length = other.length;
            for (int i = 0; i < length; ++i)
            {
                this[i].CopyFrom(other[i]);
            }
        }
    }
    public class GameInput
    {
        /// <summary>
        /// Ring capacity: how many past frames are kept.
        /// </summary>
        public const int buffer = 128;
        public GameController controller;
        public int FrameCount { get { return ring.Length; } }
        /// <summary>
        /// Number stamped on the next frame; it rises by one per new frame and is lowered by
        /// Rewind.
        /// </summary>
        private int _frames = 0;
        private InputRing ring;
        public BufferHelp.SlicedBuffer GetBuffer()
        {
            return new BufferHelp.SlicedBuffer(ring, ring.Length);
        }

        /// <summary>
        /// frame is an age (0 is newest), not a frame number; an out-of-range age yields false and
        /// a null frame.
        /// </summary>
        public bool TryGetFrame(int frame, out GameInputFrame gif)
        {
            if (FrameCount > 0 && frame >= 0 && frame < FrameCount)
            {
                gif = ring[frame];
                return true;
            }
            gif = null;
            return false;
        }

        /// <summary>
        /// Undoes the length newest frames and lowers the frame counter by the same amount, so the
        /// next frames reuse those numbers.
        /// </summary>
        public void Rewind(int length)
        {
            _frames -= length;
            ring.RewindHead(length);
        }

        /// <summary>
        /// Copies history only; _frames and controller keep their current values.
        /// </summary>
        public void CopyFrames(GameInput other)
        {
            ring.CopyFrom(other.ring);
        }

        public GameInput()
        {
            ring = new InputRing();
        }

        public void DestroyCleanUp()
        {
            ClearFrames();
        }
        public void ClearFrames()
        {
            ring.Clear();
            _frames = 0;
        }
        public void ResetFrames()
        {
            ring.ResetFrames();
        }
        /// <summary>
        /// This will poll and do all events.
        /// </summary>
        public void PollFrame()
        {
            // The frame is created before polling, so an unplugged controller still produces a
            // frame, marked with the Unplugged event instead of input.
            ring.AdvanceHead(_frames++);
            GameInputFrame f0 = ring[0];
            if (controller != null && controller.PluggedIn)
            {
                // For these three types the controller is checked against the registry and
                // replaced by the result of Controllers.ReassignController when it is no longer
                // registered; other types are used as they are.
                switch (controller.type)
                {
                    case GameController.ctrlType.nGameController:
                    case GameController.ctrlType.nGameControllerGC:
                    case GameController.ctrlType.Disconnected:
                        if (!Controllers.ControllerRegistered(controller))
                        {
                            controller = Controllers.ReassignController(controller);
                        }
                        break;
                    default:
                        break;
                }
                // The type is read again after a possible reassignment; a Disconnected controller
                // leaves the reset state from AdvanceHead in place.
                if (controller.type != GameController.ctrlType.Disconnected)
                {
                    controller.PollIntoState(ref f0.state);
                }
            }
            else
            {
                f0.AddEvent(GIEV.Unplugged);
            }
            // Edge detection runs in every case, including unplugged frames.
            NewFrame(f0);
        }

        public void TakeState(GameInputState gis, bool grounded = true)
        {
            ring.AdvanceHead(_frames++);
            GameInputFrame f0 = ring[0];
            f0.state.CopyFrom(gis);
            NewFrame(f0);
        }
        /// <summary>
        /// Same as TakeState but evaluated with the menu rules.
        /// </summary>
        public void TakeStateMenu(GameInputState gis, bool grounded = true)
        {
            ring.AdvanceHead(_frames++);
            GameInputFrame f0 = ring[0];
            f0.state.CopyFrom(gis);
            NewFrameMenu(f0);
        }

        /// <summary>
        /// The previous frame is ring[1] only once at least two frames exist; on the first frame,
        /// null selects the first-frame rules.
        /// </summary>
        private void NewFrame(GameInputFrame gif)
        {
            if (ring.Length > 1)
            {
                EvaluateButtonStateDetail(ring[1], ref gif);
            }
            else
            {
                EvaluateButtonStateDetail(null, ref gif);
            }
        }
        private void NewFrameMenu(GameInputFrame gif)
        {
            if (ring.Length > 1)
            {
                EvaluateButtonStateDetailMenu(ring[1], ref gif);
            }
            else
            {
                EvaluateButtonStateDetailMenu(null, ref gif);
            }
        }

        /// <summary>
        /// Converts raw button levels in now into edge states using prev. In gameplay it also maps
        /// a fresh push of the secondary direction onto the main direction plus a forced button.
        /// </summary>
        private void EvaluateButtonStateDetail(GameInputFrame prev, ref GameInputFrame now)
        {
            if (prev == null)
            {
                // With no previous frame, direction change is computed from the frame's own bytes.
                // Any pressed button is reported as HOLD rather than DOWN, so input held at the
                // start does not count as a new press.
                now.state.SetDirChanged(now.state.ctrlByte0);
                now.state.SetDirChanged2nd(now.state.ctrlByte3);
                now.state.attack = (DetailButtonStateFirst(now.state.attack));
                now.state.strong = (DetailButtonStateFirst(now.state.strong));
                now.state.special = (DetailButtonStateFirst(now.state.special));
                now.state.jump = (DetailButtonStateFirst(now.state.jump));
                now.state.defend = (DetailButtonStateFirst(now.state.defend));
                now.state.fun = (DetailButtonStateFirst(now.state.fun));
                now.state.pause = (DetailButtonStateFirst(now.state.pause));
                now.state.taunt = (DetailButtonStateFirst(now.state.taunt));
            }
            else
            {
                now.state.SetDirChanged2nd(prev.state.ctrlByte3);
                // The mapping below fires only on the frame the secondary direction leaves
                // neutral. While it stays held, prev is non-zero and only SetDirChanged runs.
                if (prev.state.ControlDir2nd == Vector2.zero)
                {
                    if (now.state.ControlDir2nd != Vector2.zero)
                    {
                        Vector2 use_dir = now.state.ControlDir;
                        // Vertical secondary input wins: it replaces only y and keeps the main x.
                        // Otherwise x comes from the secondary axis and y is zeroed, so main (0.5,
                        // -1) with secondary (1, 0) becomes (1, 0).
                        if (now.state.Vertical2nd != 0) { use_dir.y = now.state.Vertical2nd; }
                        else { use_dir.x = now.state.Horizontal2nd; use_dir.y = 0; }

                        now.state.ControlDir = use_dir;
                        // The button is forced to HOLD here, and DetailButtonState below turns it
                        // into DOWN when that button was released last frame: prev attack NOT with
                        // forced HOLD gives DOWN. A Grounded event on prev selects strong,
                        // otherwise attack. SetDirChanged is skipped on this frame.
                        if (prev.ContainsEvent(GIEV.Grounded))
                        {
                            now.state.strong = GameInputState.btnState.HOLD;
                        }
                        else
                        {
                            now.state.attack = GameInputState.btnState.HOLD;
                        }
                    }
                    else
                    {
                        now.state.SetDirChanged(prev.state.ctrlByte0);
                    }
                }
                else
                {
                    now.state.SetDirChanged(prev.state.ctrlByte0);
                }
                now.state.attack = (DetailButtonState(prev.state.attack, now.state.attack));
                now.state.strong = (DetailButtonState(prev.state.strong, now.state.strong));
                now.state.special = (DetailButtonState(prev.state.special, now.state.special));
                now.state.jump = (DetailButtonState(prev.state.jump, now.state.jump));
                now.state.defend = (DetailButtonState(prev.state.defend, now.state.defend));
                now.state.fun = (DetailButtonState(prev.state.fun, now.state.fun));
                now.state.pause = (DetailButtonState(prev.state.pause, now.state.pause));
                now.state.taunt = (DetailButtonState(prev.state.taunt, now.state.taunt));
            }
        }
        /// <summary>
        /// Menu variant: same edge rules as gameplay, without mapping the secondary direction or
        /// forcing a button.
        /// </summary>
        private void EvaluateButtonStateDetailMenu(GameInputFrame prev, ref GameInputFrame now)
        {
            if (prev == null)
            {
                now.state.SetDirChanged(now.state.ctrlByte0);
                now.state.SetDirChanged2nd(now.state.ctrlByte3);
                now.state.attack = (DetailButtonStateFirst(now.state.attack));
                now.state.strong = (DetailButtonStateFirst(now.state.strong));
                now.state.special = (DetailButtonStateFirst(now.state.special));
                now.state.jump = (DetailButtonStateFirst(now.state.jump));
                now.state.defend = (DetailButtonStateFirst(now.state.defend));
                now.state.fun = (DetailButtonStateFirst(now.state.fun));
                now.state.pause = (DetailButtonStateFirst(now.state.pause));
                now.state.taunt = (DetailButtonStateFirst(now.state.taunt));
            }
            else
            {
                now.state.SetDirChanged(prev.state.ctrlByte0);
                now.state.SetDirChanged2nd(prev.state.ctrlByte3);
                now.state.attack = (DetailButtonState(prev.state.attack, now.state.attack));
                now.state.strong = (DetailButtonState(prev.state.strong, now.state.strong));
                now.state.special = (DetailButtonState(prev.state.special, now.state.special));
                now.state.jump = (DetailButtonState(prev.state.jump, now.state.jump));
                now.state.defend = (DetailButtonState(prev.state.defend, now.state.defend));
                now.state.fun = (DetailButtonState(prev.state.fun, now.state.fun));
                now.state.pause = (DetailButtonState(prev.state.pause, now.state.pause));
                now.state.taunt = (DetailButtonState(prev.state.taunt, now.state.taunt));
            }
        }

        /// <summary>
        /// Edge table for one button, where any value above UP counts as pressed. Pressed then
        /// pressed gives HOLD, pressed then released gives UP, released then pressed gives DOWN,
        /// and released then released gives NOT. This relies on the declaration order of btnState.
        /// </summary>
        private GameInputState.btnState DetailButtonState(GameInputState.btnState prev, GameInputState.btnState now)
        {
            if (prev > GameInputState.btnState.UP)
            {
                if (now > GameInputState.btnState.UP) return GameInputState.btnState.HOLD;
                else return GameInputState.btnState.UP;
            }
            else
            {
                if (now > GameInputState.btnState.UP) return GameInputState.btnState.DOWN;
                else return GameInputState.btnState.NOT;
            }
        }

        private GameInputState.btnState DetailButtonStateFirst(GameInputState.btnState now)
        {
            if (now > GameInputState.btnState.UP) return GameInputState.btnState.HOLD;
            else return GameInputState.btnState.NOT;
        }

    }
    /// <summary>
    /// One slot of the history: input state, the frame number it was stamped with, and a flag set
    /// of events.
    /// </summary>
    public class GameInputFrame
    {
        public GameInputState state;
        public int number;
        public GIEV events;
        /// <summary>
        /// state is not created here; InputRing allocates it, and CopyFrom needs it set on both
        /// frames.
        /// </summary>
        public GameInputFrame()
        {
            events = GIEV.None;
            number = 0;
        }

        public void CopyFrom(GameInputFrame other)
        {
            state.CopyFrom(other.state);
            number = other.number;
            events = other.events;
        }

        public void AddEvent(GIEV ev)
        {
            events |= ev;
        }
        /// <summary>
        /// True if any flag of ev is set, so passing several flags tests for at least one of them.
        /// </summary>
        public bool ContainsEvent(GIEV ev)
        {
            return (events & ev) > 0;
        }
    }
}

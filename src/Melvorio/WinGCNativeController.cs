/*
 * Reads GameCube controllers through a four-port adapter and turns their input into game and menu
 * input. GameCubeAdapterState keeps one static record per port: ReceiveData splits each adapter
 * packet into 9-byte blocks and decodes buttons, sticks and triggers, re-centring the sticks when
 * a port starts reporting. WinGCNativeController wraps one port. Each poll first calls
 * UpdateState, which copies that port's record into its own GCState, applies disabled axes and
 * trigger limits, and then maps bound buttons onto GameInputState fields. Binding slots are gcbtn
 * names, so the defaults, saved bindings and GetFirstRealButton all use that same string form.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Wraps one adapter port, chosen by the zero-based index given to the constructor; all input
    /// is read fresh from GameCubeAdapterState on each poll.
    /// </summary>
    public class WinGCNativeController : GameController
    {
        /// <summary>
        /// Per-controller snapshot of one port after UpdateState has applied disabled axes and
        /// trigger limits; nplug holds the plugged-in flag read by PluggedIn.
        /// </summary>
        public class GCState
        {
            public bool A;
            public bool B;
            public bool X;
            public bool Y;
            public bool dpadU, dpadD, dpadL, dpadR;
            public bool start;
            public bool Z;
            public bool RTFull;
            public bool LTFull;
            public float RT;
            public float LT;
            public bool nplug;
            public Vector2 stick = Vector2.zero;
            public Vector2 cstick = Vector2.zero;

            /// <summary>
            /// Copies every field, so the two snapshots share no further link afterwards.
            /// </summary>
            public void CopyFrom(GCState s)
            {
                this.stick = s.stick; this.cstick = s.cstick;
                A = s.A; B = s.B; X = s.X; Y = s.Y;
                dpadU = s.dpadU; dpadD = s.dpadD; dpadL = s.dpadL; dpadR = s.dpadR;
                start = s.start; Z = s.Z; RTFull = s.RTFull; LTFull = s.LTFull;
                RT = s.RT; LT = s.LT; nplug = s.nplug;
            }
            /// <summary>
            /// Returns the snapshot to the unplugged idle state: all buttons up, sticks centred,
            /// triggers at 0.
            /// </summary>
            public void Reset()
            {
                stick = Vector2.zero;
                cstick = Vector2.zero;
                A = false; B = false; X = false; Y = false;
                dpadU = false; dpadD = false; dpadL = false; dpadR = false;
                start = false; Z = false; RTFull = false; LTFull = false;
                RT = 0; LT = 0;
                nplug = false;
            }
        }
        /// <summary>
        /// Ties a binding slot to a physical gcbtn; the base values given here are placeholders
        /// that loadBinding overwrites with the slot name and action.
        /// </summary>
        public class GCBinding : ControlBinding
        {
            public gcbtn btn;
            public GCBinding() : base((string)null, GIA.Attack) { }
        }

        /// <summary>
        /// The member names double as slot keys, which loadBinding parses back with Enum.Parse, so
        /// renaming a member breaks stored bindings and the defaults table.
        /// </summary>
        public enum gcbtn
        {
            A, B, X, Y, dpad, start, Z, RT, LT, RTFull, LTFull, CStick
        }

        /// <summary>
        /// Result of GetState: isBtn is true for digital buttons and false for the analog triggers,
        /// and press is 0 or 1 for buttons and the analog value for triggers.
        /// </summary>
        public struct gcbtnState
        {
            public bool isBtn;
            public GameInputState.btnState state;
            public float press;
        }

        protected GCState state = new GCState();
        /// <summary>
        /// Zero-based port index into GameCubeAdapterState.states, so it must be 0 to 3.
        /// </summary>
        protected int joypadindex;
        /// <summary>
        /// One-based port number as text, used in Name and FancyName.
        /// </summary>
        protected string jpi = "0";


        /// <summary>
        /// Axis keys checked against nonsync.disabledAxes in UpdateState by position: 0 C-stick x,
        /// 1 C-stick y, 2 left trigger, 3 right trigger. dis_Axes_Names is the parallel list of
        /// display names, so both lists must keep the same order.
        /// </summary>
        protected static List<string> dis_Axes = new List<string> { "cx", "cy", "L", "R" };
        protected static List<string> dis_Axes_Names = new List<string> { "C-Stick X", "C-Stick Y", "L Analog", "R Analog" };
        public override List<string> CanDisableAxes { get { return dis_Axes; } }
        public override List<string> CanDisableAxesNames { get { return dis_Axes_Names; } }
        public WinGCNativeController(int index)
        {
            joypadindex = index;
            // For example, index 0 gives "1", so Name returns "WINGCNCTRL_1" and FancyName returns
            // "GameCube 1".
            jpi = "" + (joypadindex + 1);
            this.type = ctrlType.GameCube;
        }
        /// <summary>
        /// Swaps both the base binding data and the physical button, but only when both bindings
        /// are GCBinding; otherwise it logs a warning and changes nothing.
        /// </summary>
        public override void SwapBinding(ControlBinding bd1, ControlBinding bd2)
        {
            GCBinding gd1 = bd1 as GCBinding;
            GCBinding gd2 = bd2 as GCBinding;
            if (gd1 != null && gd2 != null)
            {
                base.SwapBinding(bd1, bd2);
                gcbtn t = gd1.btn;
                gd1.btn = gd2.btn;
                gd2.btn = t;
            }
            else Debug.LogWarning("Invalid Control Binding Type");
        }
        public override string Name() { return "WINGCNCTRL_" + jpi; }
        public override string FancyName() { return "GameCube " + jpi; }
        public override bool PluggedIn { get { return state.nplug; } }
        /// <summary>
        /// Reports the first input held right now, checked in the order A, B, X, Y, Z, right
        /// trigger, left trigger, then any d-pad direction, and returns an empty string if nothing
        /// is held. Triggers count only above 0.2 so that a light rest does not register. The
        /// returned strings are gcbtn names and can therefore be used as binding slots.
        /// </summary>
        public override string GetFirstRealButton()
        {
            UpdateState();
            if (state.A) return "A";
            else if (state.B) return "B";
            else if (state.X) return "X";
            else if (state.Y) return "Y";
            else if (state.Z) return "Z";
            else if (state.RT > 0.2f) return "RT";
            else if (state.LT > 0.2f) return "LT";
            else if (state.dpadU || state.dpadD || state.dpadL || state.dpadR) return "dpad";
            else return "";
        }
        /// <summary>
        /// A null table falls back to the defaults. Otherwise the bindings array is replaced
        /// entirely with one GCBinding per entry, and a key that is not a gcbtn name makes
        /// Enum.Parse throw before anything is assigned.
        /// </summary>
        public override void loadBinding(Dictionary<string, GIA> bindingData)
        {
            if (bindingData == null)
            {
                AssignDefaults();
                return;
            }
            List<GCBinding> blist = new List<GCBinding>();
            foreach (KeyValuePair<string, GIA> g in bindingData)
            {
                GCBinding gd = new GCBinding();
                gd.slotName = g.Key;
                gd.action = g.Value;
                gd.btn = (gcbtn)System.Enum.Parse(typeof(gcbtn), g.Key);
                blist.Add(gd);
            }
            bindings = blist.ToArray();
        }
        /// <summary>
        /// Default slot-to-action table, also used by IsDefault as the reference.
        /// </summary>
        protected static Dictionary<string, GIA> defaults = new Dictionary<string, GIA>
        {
            { gcbtn.start.ToString(), GIA.Pause },
            { gcbtn.A.ToString(), GIA.Attack },
            { gcbtn.B.ToString(), GIA.Special },
            { gcbtn.RT.ToString(), GIA.Defend },
            { gcbtn.LT.ToString(), GIA.Fun },
            { gcbtn.X.ToString(), GIA.Strong },
            { gcbtn.Y.ToString(), GIA.Jump },
            { gcbtn.Z.ToString(), GIA.GrabMacro },
            { gcbtn.dpad.ToString(), GIA.Taunt }
        };
        public override void AssignDefaults()
        {
            this.loadBinding(defaults);
        }
        /// <summary>
        /// True only when there are exactly as many bindings as defaults, each slot exists in the
        /// defaults with the same action, and the base class also agrees.
        /// </summary>
        public override bool IsDefault()
        {
            if (bindings.Length != defaults.Count) return false;
            for (int i = 0; i < bindings.Length; i++)
            {
                string sn = bindings[i].slotName;
                GIA ga = bindings[i].action;
                if (defaults.ContainsKey(sn))
                {
                    if (ga != defaults[sn]) return false;
                }
                else return false;
            }
            return base.IsDefault();
        }
        /// <summary>
        /// Sticks are zoned first, then each binding merges its button into the action field by
        /// keeping the larger state. Because of this, two buttons bound to the same action combine
        /// instead of the later one overwriting the earlier one. Bindings that are not GCBinding
        /// are skipped.
        /// </summary>
        public override void PollIntoState(ref GameInputState sis)
        {
            UpdateState();

            sis.ControlDir = GetZonedCtrlDir(state.stick);
            sis.ControlDir2nd = GetZonedCtrlDir(state.cstick);

            gcbtnState gs = new gcbtnState();
            for (int i = 0; i < bindings.Length; i++)
            {
                GCBinding gpb = bindings[i] as GCBinding;
                if (gpb != null)
                {
                    GetState(gpb.btn, ref gs);
                    switch (gpb.action)
                    {
                        case GIA.Attack:
                            if(gs.state > sis.attack)
                                sis.attack = gs.state;
                            break;
                        case GIA.Strong:
                            if (gs.state > sis.strong)
                                sis.strong = gs.state;
                            break;
                        case GIA.Special:
                            if (gs.state > sis.special)
                                sis.special = gs.state;
                            break;
                        case GIA.Jump:
                            if (gs.state > sis.jump)
                                sis.jump = gs.state;
                            break;
                        case GIA.Defend:
                            if (gs.state > sis.defend)
                                sis.defend = gs.state;
                            break;
                        case GIA.Pause:
                            if (gs.state > sis.pause)
                                sis.pause = gs.state;
                            break;
                        case GIA.Fun:
                            if (gs.state > sis.fun)
                                sis.fun = gs.state;
                            break;
                        case GIA.Taunt:
                            if (gs.state > sis.taunt)
                                sis.taunt = gs.state;
                            break;
                        // The grab macro raises both attack and defend from one button.
                        case GIA.GrabMacro:
                            if (gs.state > sis.attack)
                                sis.attack = gs.state;
                            if (gs.state > sis.defend)
                                sis.defend = gs.state;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Menu input uses a fixed button layout and ignores the player's bindings; each field is
        /// only raised, never lowered, so other controllers polled into the same state are
        /// preserved.
        /// </summary>
        public override void PollMenuIntoState(ref GameInputState sis)
        {
            UpdateState();
            sis.ControlDir = GetZonedCtrlDirMenu(state.stick);
            gcbtnState gs = new gcbtnState();
            GetState(gcbtn.A, ref gs);
            if (gs.state > sis.menuYes)
                sis.menuYes = gs.state;

            GetState(gcbtn.B, ref gs);
            if (gs.state > sis.menuNo)
                sis.menuNo = gs.state;

            GetState(gcbtn.start, ref gs);
            if (gs.state > sis.menuStart)
                sis.menuStart = gs.state;

            GetState(gcbtn.Y, ref gs);
            if (gs.state > sis.menuOpt0)
                sis.menuOpt0 = gs.state;

            GetState(gcbtn.X, ref gs);
            if (gs.state > sis.menuOpt1)
                sis.menuOpt1 = gs.state;

            // Triggers count for the extra menu options only past half travel: a left trigger at
            // 0.6 sets menuOpt2 to HOLD, while 0.4 leaves it as it was.
            GetState(gcbtn.LT, ref gs);
            if (gs.press > 0.5f)
                sis.menuOpt2 = GameInputState.btnState.HOLD;
            GetState(gcbtn.RT, ref gs);
            if (gs.press > 0.5f)
                sis.menuOpt3 = GameInputState.btnState.HOLD;

        }
        /// <summary>
        /// Returns the left stick after menu zoning, using the same values PollMenuIntoState reads.
        /// </summary>
        public override Vector2 MenuCurrentCtrlMagnitude()
        {
            UpdateState();
            Vector2 v = this.state.stick;
            v = this.state.stick;
            return GetZonedCtrlDirMenu(v); ;
        }

        /// <summary>
        /// Fills gs from the current snapshot. The state is only ever HOLD or NOT, so no press or
        /// release edge is produced here. For the analog triggers, any value above 0 counts as
        /// HOLD, and press carries the raw amount.
        /// </summary>
        protected void GetState(gcbtn btn, ref gcbtnState gs)
        {
            switch (btn)
            {
                case gcbtn.A:
                    gs.isBtn = true;
                    gs.state = StateNow(state.A);
                    gs.press = gs.state > GameInputState.btnState.NOT ? 1 : 0;
                    break;
                case gcbtn.B:
                    gs.isBtn = true;
                    gs.state = StateNow(state.B);
                    gs.press = gs.state > GameInputState.btnState.NOT ? 1 : 0;
                    break;
                case gcbtn.X:
                    gs.isBtn = true;
                    gs.state = StateNow(state.X);
                    gs.press = gs.state > GameInputState.btnState.NOT ? 1 : 0;
                    break;
                case gcbtn.Y:
                    gs.isBtn = true;
                    gs.state = StateNow(state.Y);
                    gs.press = gs.state > GameInputState.btnState.NOT ? 1 : 0;
                    break;
                case gcbtn.Z:
                    gs.isBtn = true;
                    gs.state = StateNow(state.Z);
                    gs.press = gs.state > GameInputState.btnState.NOT ? 1 : 0;
                    break;
                case gcbtn.start:
                    gs.isBtn = true;
                    gs.state = StateNow(state.start);
                    gs.press = gs.state > GameInputState.btnState.NOT ? 1 : 0;
                    break;
                case gcbtn.dpad:
                    gs.isBtn = true;
                    gs.state = StateNow(state.dpadU || state.dpadD || state.dpadL || state.dpadR);
                    gs.press = gs.state > GameInputState.btnState.NOT ? 1 : 0;
                    break;
                case gcbtn.RTFull:
                    gs.isBtn = true;
                    gs.state = StateNow(state.RTFull);
                    gs.press = gs.state > GameInputState.btnState.NOT ? 1 : 0;
                    break;
                case gcbtn.LTFull:
                    gs.isBtn = true;
                    gs.state = StateNow(state.LTFull);
                    gs.press = gs.state > GameInputState.btnState.NOT ? 1 : 0;
                    break;
                case gcbtn.RT:
                    gs.isBtn = false;
                    gs.press = state.RT;
                    gs.state = (state.RT > 0) ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT;
                    break;
                case gcbtn.LT:
                    gs.isBtn = false;
                    gs.press = state.LT;
                    gs.state = (state.LT > 0) ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT;
                    break;
            }
        }

        /// <summary>
        /// Maps a raw boolean to HOLD or NOT.
        /// </summary>
        protected GameInputState.btnState StateNow(bool now)
        {
            return now ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT;
        }
        /// <summary>
        /// Refreshes the snapshot from this port's shared adapter record. After the reset, an
        /// unplugged port returns early and leaves every input idle.
        /// </summary>
        protected void UpdateState()
        {
            // Makes sure the adapter driver is running; the states array itself is filled by
            // ReceiveData.
            GameCubeAdapterState.UpdateStates();
            GameCubeAdapterState gd = GameCubeAdapterState.states[joypadindex];

            this.state.Reset();

            this.state.nplug = gd.pluggedIn;
            if (!this.state.nplug) return;
            
            this.state.A = gd.A;
            this.state.B = gd.B;
            this.state.cstick = gd.cStick;
            this.state.dpadD = gd.dpadDown;
            this.state.dpadL = gd.dpadLeft;
            this.state.dpadR = gd.dpadRight;
            this.state.dpadU = gd.dpadUp;
            this.state.LT = gd.LT;
            this.state.LTFull = gd.LF;
            this.state.RT = gd.RT;
            this.state.RTFull = gd.RF;
            this.state.start = gd.Start;
            this.state.stick = gd.controlStick;
            this.state.X = gd.X;
            this.state.Y = gd.Y;
            this.state.Z = gd.Z;

            // Analog trigger values are capped just under 1, so a value of 1 is reached only
            // through the full-press bit set below.
            if (this.state.LT > 0.99f) this.state.LT = 0.99f;
            if (this.state.RT > 0.99f) this.state.RT = 0.99f;

            // Disabled axes are zeroed before the full-press step, so a disabled trigger still
            // reads 1 when its full-press bit is set.
            if (nonsync.disabledAxes.Contains(dis_Axes[0])) this.state.cstick.x = 0;
            if (nonsync.disabledAxes.Contains(dis_Axes[1])) this.state.cstick.y = 0;
            if (nonsync.disabledAxes.Contains(dis_Axes[2])) this.state.LT = 0;
            if (nonsync.disabledAxes.Contains(dis_Axes[3])) this.state.RT = 0;

            if (this.state.RTFull) this.state.RT = 1;
            if (this.state.LTFull) this.state.LT = 1;
        }
        private void HandleAxes(GCState s)
        {
            if (s.stick.x > 0)
                s.stick.x = Mathf.Clamp(s.stick.x, 0, 0.6f) * poSx;
            else if (s.stick.x < 0)
                s.stick.x = Mathf.Clamp(s.stick.x, -0.6f, 0) * neSx;

            if (s.stick.y > 0)
                s.stick.y = Mathf.Clamp(s.stick.y, 0, 0.6f) * poSy;
            else if (s.stick.y < 0)
                s.stick.y = Mathf.Clamp(s.stick.y, -0.6f, 0) * neSy;

            if (s.cstick.x > 0)
                s.cstick.x = Mathf.Clamp(s.cstick.x, 0, 0.5f) * 2f;
            else if (s.cstick.x < 0)
                s.cstick.x = Mathf.Clamp(s.cstick.x, -0.5f, 0) * 2f;

            if (s.cstick.y > 0)
                s.cstick.y = Mathf.Clamp(s.cstick.y, 0, 0.5f) * 2f;
            else if (s.cstick.y < 0)
                s.cstick.y = Mathf.Clamp(s.cstick.y, -0.5f, 0) * 2f;

            if (s.stick.sqrMagnitude > 1)
                s.stick.Normalize();

            if (s.cstick.sqrMagnitude > 1)
                s.cstick.Normalize();

            if (s.RT > 0)
                s.RT = Mathf.Clamp(s.RT, 0, 1.6f) * trigger;

            if (s.RT < 0.4)
            {
                if (s.RT < 0.35f) s.RT = 0;
                else s.RT = 0.001f;
            }
            else s.RT = (s.RT - 0.4f) * 1.666666f;


            if (s.LT > 0)
                s.LT = Mathf.Clamp(s.LT, 0, 1.6f) * trigger;

            if (s.LT < 0.4)
            {
                if (s.LT < 0.35f) s.LT = 0;
                else s.LT = 0.001f;
            }
            else s.LT = (s.LT - 0.4f) * 1.666666f;
        }

        private const float poSx = (1f / 0.6f);
        private const float poSy = (1f / 0.6f);

        private const float neSx = (1f / 0.6f);
        private const float neSy = (1f / 0.6f);

        private const float trigger = 0.625f;
        /// <summary>
        /// Builds photo-mode input from the same snapshot. The d-pad directions are added as
        /// vectors, so opposite directions cancel to zero and a diagonal has length of about 1.41.
        /// </summary>
        public override PhotoModeControls.InputState GetPhotoModeInput()
        {
            UpdateState();

            return new PhotoModeControls.InputState()
            {
                LeftStick = state.stick,
                RightStick = state.cstick,
                Dpad = (state.dpadU ? Vector2.up : Vector2.zero) +
                    (state.dpadD ? Vector2.down : Vector2.zero) +
                    (state.dpadR ? Vector2.right : Vector2.zero) +
                    (state.dpadL ? Vector2.left : Vector2.zero),
                Confirm = state.A ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                Deny = state.B ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                FaceButtonTop = state.Y ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                FaceButtonSide = state.X ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                RightBumper = state.Z ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT,
                RightTrigger = state.RT,
                LeftTrigger = state.LT
            };
        }
    }

    /// <summary>
    /// Decoded state of one adapter port, shared by every controller object that reads that port.
    /// </summary>
    public class GameCubeAdapterState
    {
        /// <summary>
        /// One record per adapter port, created once by the static constructor and indexed 0 to 3.
        /// </summary>
        public static GameCubeAdapterState[] states;

        public bool pluggedIn;
        public Vector2 controlStick = Vector2.zero;
        public Vector2 cStick = Vector2.zero;
        public bool dpadUp;
        public bool dpadDown;
        public bool dpadRight;
        public bool dpadLeft;
        public bool Start;
        public bool A;
        public bool B;
        public bool X;
        public bool Y;
        public bool Z;

        public float RT;
        public float LT;

        public bool RF; //Set to true when fully held analog
        public bool LF; //^

        /// <summary>
        /// Stick bytes centred on 128 are scaled into roughly -1 to 1, trigger bytes into 0 to 1,
        /// and stickMult stretches the 0.7 clamp of the main stick back up to 1.
        /// </summary>
        private const float stickDiv = 1f / 128f;
        private const float trigDiv = 1f / 255f;
        private const float stickMult = 1f / 0.7f;

        /// <summary>
        /// Stick centre offsets taken when a port starts reporting, subtracted from every later
        /// reading.
        /// </summary>
        private int stickOriginX = 0;
        private int stickOriginY = 0;
        private int cstickOriginX = 0;
        private int cstickOriginY = 0;

        /// <summary>
        /// Latest 9-byte block for this port; its first byte is kept between packets to detect when
        /// a port starts reporting.
        /// </summary>
        private byte[] myBytes = new byte[9];

        private static System.Diagnostics.Stopwatch updLeniency;
        static GameCubeAdapterState()
        {
            updLeniency = new System.Diagnostics.Stopwatch();
            updLeniency.Reset();
            updLeniency.Start();

            states = new GameCubeAdapterState[4]{
                new GameCubeAdapterState(),
                new GameCubeAdapterState(),
                new GameCubeAdapterState(),
                new GameCubeAdapterState()
            };
        }
        /// <summary>
        /// Only starts or keeps the driver running; it does not decode any data itself.
        /// </summary>
        public static void UpdateStates()
        {
            GamecubeAdapterDriver.EnsureGamecubeAdapterDriver();
        }
        static List<DateTime> receivedTimes = new List<DateTime>();
        /// <summary>
        /// Counts packets received within the last second and removes older timestamps from the
        /// list while counting, so reading this property changes the list.
        /// </summary>
        public static int DataPerSecond
        {
            get
            {
                int count = 0;
                DateTime t = DateTime.Now;
                for (int i = receivedTimes.Count - 1; i >= 0; i--)
                {
                    if(t.Subtract(receivedTimes[i]).TotalSeconds > 1)
                    {
                        receivedTimes.RemoveAt(i);
                    }
                    else count++;
                }
                return count;
            }
        }
        /// <summary>
        /// Raw copy of the last packet: one leading byte followed by 4 blocks of 9 bytes, 37 bytes
        /// in all.
        /// </summary>
        public static byte[] lastbytes = new byte[4 * 9 + 1];
        /// <summary>
        /// A zero leading byte clears all four ports. Otherwise port i is decoded from the block
        /// that starts at 1 + 9*i, that is at offsets 1, 10, 19 and 28.
        /// </summary>
        public static void ReceiveData(ref byte[] gcdata)
        {
            receivedTimes.Add(DateTime.Now);
            gcdata.CopyTo(lastbytes, 0);
            if (gcdata[0] == 0x00)
            {
                for (int i = 0; i < 4; i++)
                    states[i].ClearState();
                return;
            }

            for (int i = 0; i < 4; i++)
                states[i].UpdateState(gcdata, (0x01) + (9 * i));
        }
        private void ClearState()
        {
            this.pluggedIn = false;
            this.controlStick = Vector2.zero;
            this.cStick = Vector2.zero;
            this.dpadUp = false;
            this.dpadDown = false;
            this.dpadRight = false;
            this.dpadLeft = false;
            this.Start = false;
            this.A = false;
            this.B = false;
            this.X = false;
            this.Y = false;
            this.Z = false;
            this.RT = 0;
            this.LT = 0;
            this.RF = false;
            this.LF = false;
        }
        /// <summary>
        /// Debug view using Unity's immediate-mode GUILayout, so it draws only when called during
        /// an OnGUI pass.
        /// </summary>
        public void DrawGUI()
        {
            GUILayout.BeginVertical();
            GUILayout.Label("Plugged in: " + this.pluggedIn);
            GUILayout.Label("A: " + this.A);
            GUILayout.Label("B: " + this.B);
            GUILayout.Label("X: " + this.X);
            GUILayout.Label("Y: " + this.Y);
            GUILayout.Label("Z: " + this.Z);
            GUILayout.Label("Start: " + this.Start);
            GUILayout.Label("RT: " + this.RT);
            GUILayout.Label("RF: " + this.RF);
            GUILayout.Label("LT: " + this.LT);
            GUILayout.Label("LF: " + this.LF);
            GUILayout.Label("Stick X: " + this.controlStick.x);
            GUILayout.Label("Stick Y: " + this.controlStick.y);
            GUILayout.Label("Cstick X: " + this.cStick.x);
            GUILayout.Label("Cstick Y: " + this.cStick.y);
            GUILayout.Label("DPAD U: " + this.dpadUp);
            GUILayout.Label("DPAD D: " + this.dpadDown);
            GUILayout.Label("DPAD R: " + this.dpadRight);
            GUILayout.Label("DPAD L: " + this.dpadLeft);

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Decodes one 9-byte block. Byte 0 is zero when nothing is plugged in, bytes 1 and 2 hold
        /// the button bits, bytes 3 to 6 the stick axes, and bytes 7 and 8 the left and right
        /// triggers.
        /// </summary>
        void UpdateState(byte[] data, int startindex)
        {
            // True when the previous block for this port had a nonzero first byte; when it is
            // false, this block supplies new stick origins.
            bool ppp_wasnt = myBytes[0] > 0;
            for (int i = 0; i < 9; i++)
                myBytes[i] = data[startindex + i];
            if (myBytes[0] == 0)
            {
                ClearState();
                return;
            }
            this.pluggedIn = true;

            byte b1 = myBytes[1];
            byte b2 = myBytes[2];
            // Bits 0 to 3 of b1 are A, B, X and Y, and bits 4 to 7 are d-pad left, right, down and
            // up; bits 0 to 3 of b2 are Start, Z and the two full-press trigger bits.
            this.A = ByteUtility.GetBit(b1, 0);
            this.B = ByteUtility.GetBit(b1, 1);
            this.X = ByteUtility.GetBit(b1, 2);
            this.Y = ByteUtility.GetBit(b1, 3);


            this.dpadLeft = ByteUtility.GetBit(b1, 4);
            this.dpadRight = ByteUtility.GetBit(b1, 5);
            this.dpadDown = ByteUtility.GetBit(b1, 6);
            this.dpadUp = ByteUtility.GetBit(b1, 7);

            this.Start = ByteUtility.GetBit(b2, 0);
            this.Z = ByteUtility.GetBit(b2, 1);
            this.RF = ByteUtility.GetBit(b2, 2);
            this.LF = ByteUtility.GetBit(b2, 3);

            // Raw axis bytes are centred by subtracting 128, so a byte of 192 becomes 64.
            int stickX = myBytes[3] - 128;
            int stickY = myBytes[4] - 128;
            int cstickX = myBytes[5] - 128;
            int cstickY = myBytes[6] - 128;

            int LTInt = myBytes[7];
            int RTInt = myBytes[8];

            // Zeroing the stored first byte makes the next block count as a fresh plug-in, so
            // stick origins are taken again from that block.
            if (myBytes[3] == 0 && myBytes[4] == 0)//Fix for adapter bugs
                myBytes[0] = 0;

            if (!ppp_wasnt)
            {
                this.stickOriginX = stickX;
                this.stickOriginY = stickY;
                this.cstickOriginX = cstickX;
                this.cstickOriginY = cstickY;
            }

            stickX -= this.stickOriginX;
            stickY -= this.stickOriginY;
            cstickX -= this.cstickOriginX;
            cstickY -= this.cstickOriginY;

            // Example with origin 0 and a raw value of 64: 64/128 = 0.5, which stays inside the
            // ±0.7 clamp and is multiplied by 1/0.7 to give about 0.714.
            this.controlStick.x = Mathf.Clamp(stickDiv * stickX, -0.7f, 0.7f) * stickMult;
            this.controlStick.y = Mathf.Clamp(stickDiv * stickY, -0.7f, 0.7f) * stickMult;


            // Values under 0.15 are treated as centred.
            if(Mathf.Abs(this.controlStick.x) < 0.15f)
            {
                this.controlStick.x = 0;
            }
            if(Mathf.Abs(this.controlStick.y) < 0.15f)
            {
                this.controlStick.y = 0;
            }

            // Rescales the range from 0.15 to 1 onto 0 to 1 while keeping the sign, so 0.714
            // becomes (0.714 - 0.15) / 0.85, about 0.664; zeroed axes stay 0 because their sign is
            // 0.
            this.controlStick.x = Mathf.Clamp(Mathf.Sign(this.controlStick.x) * Mathf.InverseLerp(0.15f, 1, Mathf.Abs(this.controlStick.x)), -1, 1);
            this.controlStick.y = Mathf.Clamp(Mathf.Sign(this.controlStick.y) * Mathf.InverseLerp(0.15f, 1, Mathf.Abs(this.controlStick.y)), -1, 1);

            // The C-stick is clamped to ±0.5 and then doubled, so a raw offset of 64 or more
            // already reaches full deflection before the same dead zone and rescale are applied.
            this.cStick.x = Mathf.Clamp(stickDiv * cstickX, -0.5f, 0.5f) * 2f;
            this.cStick.y = Mathf.Clamp(stickDiv * cstickY, -0.5f, 0.5f) * 2f;

            if (Mathf.Abs(this.cStick.x) < 0.15f)
            {
                this.cStick.x = 0;
            }
            if (Mathf.Abs(this.cStick.y) < 0.15f)
            {
                this.cStick.y = 0;
            }

            this.cStick.x = Mathf.Clamp(Mathf.Sign(this.cStick.x) * Mathf.InverseLerp(0.15f, 1, Mathf.Abs(this.cStick.x)), -1, 1);
            this.cStick.y = Mathf.Clamp(Mathf.Sign(this.cStick.y) * Mathf.InverseLerp(0.15f, 1, Mathf.Abs(this.cStick.y)), -1, 1);

            // A full-press bit forces 1, and a raw byte above 250 reads as 0. Otherwise the 0.35
            // to 0.8 band of the byte/255 value maps onto 0 to 1: a raw 140 gives 0.549, and
            // (0.549 - 0.35) / 0.45 is about 0.44.
            this.RT = this.RF ? 1 : (RTInt > 250 ? 0 : Mathf.InverseLerp(0.35f, 0.8f, Mathf.Clamp(trigDiv * RTInt, 0.35f, 0.8f)));
            this.LT = this.LF ? 1 : (LTInt > 250 ? 0 : Mathf.InverseLerp(0.35f, 0.8f, Mathf.Clamp(trigDiv * LTInt, 0.35f, 0.8f)));
        }
    }
}

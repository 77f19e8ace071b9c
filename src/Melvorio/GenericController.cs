/*
 * Reads a generic joystick through UnityEngine.Input axes named after its joystick index, can
 * remap those raw readings through a profile of mapping rules, and turns the result into game
 * input state. GenericState holds 16 buttons and 10 axes as raw (base) arrays and mapped arrays.
 * UpdateNames must fill the input names before Update can read anything. Each poll method
 * refreshes that shared state, zeroes axes the user disabled, builds direction vectors from the
 * sticks and d-pad, and converts buttons and triggers to btnState values through GetState. Action
 * bindings come from a slot-name dictionary or the built-in defaults, and GenericControllerProfile
 * parses loosely typed dictionaries and lists into mapping rules.
 */
using System.Collections.Generic;

namespace Melvorio {
    public class GenericController : GameController {

        /// <summary>
        /// Prefix of every input name UpdateNames builds; for joystick "0" and button 3 the name is
        /// "Generic0B3".
        /// </summary>
        public const string AxisBase = "Generic";
        /// <summary>
        /// {0} takes the joystick index and {1} the axis number, the same shape UpdateNames builds
        /// by concatenation, e.g. "Generic0A1".
        /// </summary>
        public const string AxisAxisFormat = "Generic{0}A{1}";
        public const string AxisButtonFormat = "Generic{0}B{1}";

        /// <summary>
        /// Per-joystick buffers: the names to query, the raw readings, and the values after
        /// mapping. Arrays of the same kind share indexes, so buttons[3], basebuttons[3] and
        /// buttonNames[3] all describe button 3.
        /// </summary>
        public class GenericState {
            public bool[] buttons;
            public string[] buttonNames;
            public float[] axes;
            public string[] axisNames;
            /// <summary>
            /// Raw readings used only when a profile is present; Update fills them first and then
            /// derives buttons and axes from them through the mappings.
            /// </summary>
            public bool[] basebuttons;
            public float[] baseaxes;

            /// <summary>
            /// The sizes 16 and 10 match genericBtn's button0–button15 and axis1–axis10, which
            /// Update turns into indexes into these arrays.
            /// </summary>
            public GenericState() {
                buttons = new bool[16];
                basebuttons = new bool[16];
                buttonNames = new string[16];
                axes = new float[10];
                baseaxes = new float[10];
                axisNames = new string[10];
            }
            /// <summary>
            /// Clears only the mapped values; names and raw arrays keep their contents.
            /// </summary>
            public void Reset()
            {
                for (int i = 0; i < buttons.Length; i++) {
                    buttons[i] = false;
                }
                for (int i = 0; i < axes.Length; i++)
                {
                    axes[i] = 0f;
                }
            }
            /// <summary>
            /// With no profile the mapped arrays are read straight from input. With a profile the
            /// raw arrays are read and every mapped output is rebuilt from the mapping list.
            /// </summary>
            public void Update(GenericControllerProfile gcp = null)
            {
                if (gcp == null)
                {
                    for (int i = 0; i < buttons.Length; i++) {
                        // Buttons are also read with GetAxis and count as pressed only above zero,
                        // so a negative reading counts as released.
                        buttons[i] = UnityEngine.Input.GetAxis(buttonNames[i]) > 0f;
                    }
                    for (int i = 0; i < axes.Length; i++) {
                        axes[i] = UnityEngine.Input.GetAxis(axisNames[i]);
                    }
                }
                else {

                    // Ingest raw controller inputs first
                    // Reset all post-mapping inputs
                    for (int i = 0; i < buttons.Length; i++) {
                        // The mapped outputs are cleared every call because a button target is
                        // written only while it is still false. A true left over from the previous
                        // frame would otherwise never be released.
                        basebuttons[i] = UnityEngine.Input.GetAxis(buttonNames[i]) > 0f;
                        buttons[i] = false;
                    }
                    for (int i = 0; i < axes.Length; i++) {
                        baseaxes[i] = UnityEngine.Input.GetAxis(axisNames[i]);
                        axes[i] = 0f;
                    }

                    // Mappings run in list order. Any output no mapping targets stays false or
                    // zero, so with a profile only mapped inputs reach the game.
                    int mappingCount = gcp.mappings.Count;

                    for (int i = 0; i < mappingCount; i++) {
                        var m = gcp.mappings[i];

                        // Mapping offset
                        int from = (int)m.from;
                        int to = (int)m.to;

                        // Transform offsets into usable indexes
                        float baseState = 0f;
                        // Enum values are offsets, not indexes: button0 is 1, so from − 1 gives
                        // button indexes 0–15, and axis1 is 17, so from − 17 gives axis indexes
                        // 0–9. For example, button3 (4) reads basebuttons[3] and axis3 (19) reads
                        // baseaxes[2].
                        if (from < (int)GenericController.genericBtn.axis1)
                        {
                            // A button source contributes exactly 0 or 1.
                            baseState = (basebuttons[from - 1]) ? 1f : 0f;

                            // Handle button types here
                            if (m.zeroDeadzone != 0f && UnityEngine.Mathf.Abs(baseState) < m.zeroDeadzone)
                            {
                                baseState = 0f;
                            }
                        }
                        else
                        {
                            // Axis sources pass their raw reading through unchanged; the threshold
                            // range decides how much of it matters.
                            baseState = baseaxes[from - (int)GenericController.genericBtn.axis1];
                        }
                        // Assign our new target
                        if (to < (int)GenericController.genericBtn.axis1) {
                            // Do not overwrite
                            if (buttons[to - 1] == false) {
                                // InverseLerp places baseState between thresholdMin and
                                // thresholdMax clamped to 0–1, and Lerp maps that onto
                                // valueMin–valueMax. The button is on when the result is above
                                // zero. Example: thresholds 0.2–1 and values 0–1 with an axis at
                                // 0.1 give t = 0 and stay off; at 0.5 they give 0.375 and turn on.
                                // Once a mapping sets a button true, later mappings cannot clear
                                // it this frame.
                                buttons[to - 1] = UnityEngine.Mathf.Lerp(m.valueMin, m.valueMax, UnityEngine.Mathf.InverseLerp(m.thresholdMin, m.thresholdMax, baseState)) > 0f;
                            }
                        }
                        else {
                            // Sum allowed / extended from default functionality
                            if (axes[to - (int)GenericController.genericBtn.axis1] == 0f)
                            {
                                // Both branches amount to summing every mapping aimed at this
                                // axis, unclamped. For example, a right button mapped to axis1
                                // with values 0 to 1 and a left button with values 0 to −1 give 1,
                                // −1, or 0 when both are held.
                                axes[to - (int)GenericController.genericBtn.axis1] = UnityEngine.Mathf.Lerp(m.valueMin, m.valueMax, UnityEngine.Mathf.InverseLerp(m.thresholdMin, m.thresholdMax, baseState));
                            }
                            else {
                                axes[to - (int)GenericController.genericBtn.axis1] += UnityEngine.Mathf.Lerp(m.valueMin, m.valueMax, UnityEngine.Mathf.InverseLerp(m.thresholdMin, m.thresholdMax, baseState));
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Builds the query names for joystick jpi. With jpi "1" the buttons become
            /// "Generic1B0"…"Generic1B15" (zero-based) and the axes "Generic1A1"…"Generic1A10"
            /// (one-based, matching axis1–axis10). Update reads these names, so this must run
            /// first.
            /// </summary>
            public void UpdateNames(string jpi)
            {
                for (int i = 0; i < buttons.Length; i++)
                {
                    buttonNames[i] = AxisBase + jpi + "B" + i;
                }
                for (int i = 0; i < axes.Length; i++)
                {
                    axisNames[i] = AxisBase + jpi + "A" + (i+1);
                }
            }
        }

        /// <summary>
        /// Value 0 is not a member because button0 starts at 1; buttons span 1–16 and axes 17–26.
        /// Member names double as binding slot keys: loadBinding parses them back, and
        /// GetFirstRealButton returns them.
        /// </summary>
        public enum genericBtn { button0 = 1,button1,button2,button3,button4,button5,button6,button7,button8,button9,button10,button11,button12,button13,button14,button15,axis1,axis2,axis3,axis4,axis5,axis6,axis7,axis8,axis9,axis10 };
        /// <summary>
        /// Scratch result of GetState: whether the source is a button, its game state, and an
        /// analog amount (1/0 for buttons, the raw value for axes).
        /// </summary>
        public struct genericBtnState {
            public bool isBtn;
            public GameInputState.btnState state;
            public float press;
        }

        /// <summary>
        /// Binds one genericBtn slot to a game action; loadBinding sets slotName, action and btn
        /// after construction.
        /// </summary>
        public class GenericBinding : ControlBinding {
            public GenericController.genericBtn btn;
            public GenericBinding() : base((string)null, GIA.Attack) {

            }
        }

        /// <summary>
        /// Optional remapping profile; when null, GenericState.Update reads inputs without mapping.
        /// </summary>
        public GenericControllerProfile gcp;
        /// <summary>
        /// Must be above zero for PluggedIn and for the poll methods to read input.
        /// </summary>
        public int joysticknumber;
        public string jpi = "0"; //Joystick Number in 0 base
        public string truename = string.Empty;
        public string fancyname = string.Empty;

        /// <summary>
        /// Shared by every poll method. Each call re-runs Update and may zero disabled axes in
        /// place, so the arrays always hold the most recent poll's results.
        /// </summary>
        public GenericState state = new GenericState();

        public override string Name()
        {
            // For example, jpi "0" gives "GENERICCTRL_0".
            return "GENERICCTRL_" + jpi;
        }
        public override string FancyName()
        {
            if (!string.IsNullOrEmpty(fancyname))
            {
                return fancyname;
            }
            // Without a configured fancyname, joystick "0" shows as "Joystick 0".
            return "Joystick " + jpi;
        }
        public override bool PluggedIn
        {
            get { return joysticknumber > 0; }
        }
        /// <summary>
        /// Parallel to dis_Axes_Names by position. The poll methods tie entry i to state.axes index
        /// 2, 3, 6, 7, 8, 9 respectively, so reordering either list changes which axis gets
        /// disabled.
        /// </summary>
        private static List<string> dis_Axes = new List<string>() { "cx", "cy", "a6", "a7", "a8", "a9" };
        private static List<string> dis_Axes_Names = new List<string>() { "2nd Stick X", "2nd Stick Y", "Axis 7", "Axis 8", "Axis 9", "Axis 10" };
        public override List<string> CanDisableAxes
        {
            get { return dis_Axes; }
        }
        public override List<string> CanDisableAxesNames
        {
            get { return dis_Axes_Names; }
        }
        /// <summary>
        /// Refreshes the state and returns the genericBtn name of the first active input, checked
        /// in a fixed order: buttons 0–7, then 10–15, then axes 7–10 above 0.2. It returns "" when
        /// unplugged or when nothing qualifies. axes[6] is reported as "axis7" because axis names
        /// are one-based.
        /// </summary>
        public override string GetFirstRealButton()
        {
            if (joysticknumber <= 0)
            {
                return "";
            }
            else
            {
                state.Update(gcp);
                if (state.buttons[0])
                {
                    return "button0";
                }
                if (state.buttons[1])
                {
                    return "button1";
                }
                if (state.buttons[2])
                {
                    return "button2";
                }
                if (state.buttons[3])
                {
                    return "button3";
                }
                if (state.buttons[4])
                {
                    return "button4";
                }
                if (state.buttons[5])
                {
                    return "button5";
                }
                if (state.buttons[6])
                {
                    return "button6";
                }
                if (state.buttons[7])
                {
                    return "button7";
                }
                if (state.buttons[10])
                {
                    return "button10";
                }
                if (state.buttons[11])
                {
                    return "button11";
                }
                if (state.buttons[12])
                {
                    return "button12";
                }
                if (state.buttons[13])
                {
                    return "button13";
                }
                if (state.buttons[14])
                {
                    return "button14";
                }
                if (state.buttons[15])
                {
                    return "button15";
                }
                if (state.axes[6] > 0.2f)
                {
                    return "axis7";
                }
                if (state.axes[7] > 0.2f)
                {
                    return "axis8";
                }
                if (state.axes[8] > 0.2f)
                {
                    return "axis9";
                }
                if (state.axes[9] > 0.2f)
                {
                    return "axis10";
                }
                return "";
            }
        }
        /// <summary>
        /// A null dictionary falls back to the defaults. Otherwise every entry becomes one binding,
        /// and the bindings array is replaced, not merged.
        /// </summary>
        public override void loadBinding(Dictionary<string, GIA> bindingData)
        {
            if (bindingData == null)
            {
                // Assume defaults for unknown controllers
                AssignDefaults();
                return;
            }

            List<GenericBinding> tbindings = new List<GenericBinding>();
            // For each data we got, enable and load accordingly
            foreach (var kvp in bindingData)
            {
                GenericBinding gb = new GenericBinding();
                gb.slotName = kvp.Key;
                gb.action = kvp.Value;
                // Enum.Parse is case-sensitive and throws on a key that names no genericBtn
                // member, which stops the load before the bindings array is replaced.
                gb.btn = (genericBtn)System.Enum.Parse(typeof(genericBtn), kvp.Key);
                tbindings.Add(gb);

            }
            this.bindings = tbindings.ToArray();
        }
        /// <summary>
        /// Thirteen slots: button8 and button9 both pause, and axes 7–10 all defend. IsDefault
        /// compares against this same table, so editing it changes both behaviours.
        /// </summary>
        private static Dictionary<string, GIA> defaults = new Dictionary<string, GIA> {
            { GenericController.genericBtn.button8.ToString(), GIA.Pause },
            { GenericController.genericBtn.button9.ToString(), GIA.Pause },
            { GenericController.genericBtn.button0.ToString(), GIA.Attack},
            { GenericController.genericBtn.button1.ToString(), GIA.Strong},
            { GenericController.genericBtn.button2.ToString(), GIA.Special},
            { GenericController.genericBtn.button3.ToString(), GIA.Jump},
            { GenericController.genericBtn.button4.ToString(), GIA.GrabMacro},
            { GenericController.genericBtn.button5.ToString(), GIA.Defend},
            { GenericController.genericBtn.button6.ToString(), GIA.Fun},
            { GenericController.genericBtn.axis7.ToString(), GIA.Defend },
            { GenericController.genericBtn.axis8.ToString(), GIA.Defend },
            { GenericController.genericBtn.axis9.ToString(), GIA.Defend },
            { GenericController.genericBtn.axis10.ToString(), GIA.Defend }
        };
        public override void AssignDefaults()
        {
            loadBinding(defaults);
        }
        public override bool IsDefault()
        {
            // Equal count plus the per-slot check below means the bindings hold exactly the
            // default slots with matching actions; slot names taken from a dictionary cannot
            // repeat.
            if (bindings.Length != defaults.Count)
            {
                return false;
            }
            for (int i = 0; i < bindings.Length; i++)
            {
                string slotid = bindings[i].slotName;
                GIA actionid = bindings[i].action;
                if (defaults.ContainsKey(slotid))
                {
                    if (actionid != defaults[slotid])
                    {
                        return false;
                    }
                }
                else
                {
                    // Mismatching binding type, 
                    // should not occur
                    return false;
                }
            }
            // The local table check passing still defers to the base class's own default check.
            return base.IsDefault();
        }
        public override void PollIntoState(ref GameInputState sis)
        {
            if (joysticknumber <= 0)
            {
                return;
            }
            // Mapping must run before the disabled-axis zeroing, or a mapping could write a value
            // back into an axis the user turned off.
            state.Update(gcp);

            // Adjust for disabled axes
            if (nonsync.disabledAxes.Contains(dis_Axes[0]))
            {
                // dis_Axes[0] ("cx") and dis_Axes[1] ("cy") are the second stick at axes 2 and 3;
                // entries 2–5 are axes 6–9.
                state.axes[2] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[1]))
            {
                state.axes[3] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[2]))
            {
                state.axes[6] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[3]))
            {
                state.axes[7] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[4]))
            {
                state.axes[8] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[5]))
            {
                state.axes[9] = 0;
            }

            UnityEngine.Vector2 vscratch;

            // Get Directional Ctrl
            vscratch = UnityEngine.Vector2.zero;
            // Stick Y is negated while d-pad Y (axes[5]) is not. A d-pad component above 0.5 in
            // magnitude replaces the stick's component; for example, stick x 0.3 with d-pad x −1
            // gives x = −1.
            vscratch.x = state.axes[0];
            vscratch.y = state.axes[1] * -1f;
            if (UnityEngine.Mathf.Abs(state.axes[4]) > 0.5f)
            {
                vscratch.x = state.axes[4];
            }
            if (UnityEngine.Mathf.Abs(state.axes[5]) > 0.5f)
            {
                vscratch.y = state.axes[5];
            }
            // Dead-zone shaping is left to GetZonedCtrlDir.
            sis.ControlDir = GetZonedCtrlDir(vscratch);
            // Secondary Stick
            vscratch = UnityEngine.Vector2.zero;
            // The second stick gets the same Y negation but no d-pad override.
            vscratch.x = state.axes[2];
            vscratch.y = state.axes[3] * -1f;
            sis.ControlDir2nd = GetZonedCtrlDir(vscratch);
            // Handle proper buttons and analog edge cases
            genericBtnState gs = new genericBtnState();
            // Entries that are not GenericBinding are skipped. gs is reused across iterations and
            // GetState rewrites it for buttons and axes 7–10.
            for (int i = 0; i < bindings.Length; i++)
            {
                GenericBinding gb = bindings[i] as GenericBinding;
                if (gb == null)
                {
                    continue;
                }
                // For slots GetState has no case for (axis1–axis6), gs keeps whatever the previous
                // call stored.
                GetState(gb.btn, ref gs);
                switch (gb.action)
                {
                    case GIA.Attack:
                        // Keeps the higher btnState ordinal, so several inputs bound to one action
                        // combine with the strongest winning, whatever their order. Values already
                        // in sis are only raised.
                        sis.attack = (int)gs.state > (int)sis.attack ? gs.state : sis.attack;
                        break;
                    case GIA.Strong:
                        sis.strong = (int)gs.state > (int)sis.strong ? gs.state : sis.strong;
                        break;
                    case GIA.Special:
                        sis.special = (int)gs.state > (int)sis.special ? gs.state : sis.special;
                        break;
                    case GIA.Jump:
                        sis.jump = (int)gs.state > (int)sis.jump ? gs.state : sis.jump;
                        break;
                    case GIA.Defend:
                        sis.defend = (int)gs.state > (int)sis.defend ? gs.state : sis.defend;
                        break;
                    case GIA.Pause:
                        sis.pause = (int)gs.state > (int)sis.pause ? gs.state : sis.pause;
                        break;
                    case GIA.Fun:
                        sis.fun = (int)gs.state > (int)sis.fun ? gs.state : sis.fun;
                        break;
                    case GIA.Taunt:
                        sis.taunt = (int)gs.state > (int)sis.taunt ? gs.state : sis.taunt;
                        break;
                    case GIA.GrabMacro:
                        // GrabMacro raises both attack and defend from the same input.
                        sis.attack = (int)gs.state > (int)sis.attack ? gs.state : sis.attack;
                        sis.defend = (int)gs.state > (int)sis.defend ? gs.state : sis.defend;
                        break;
                }
            }
        }
        /// <summary>
        /// Menus use a fixed button layout and ignore the user's bindings: button0 yes, button1 no,
        /// button8 and button9 start, buttons 2–5 the four options.
        /// </summary>
        public override void PollMenuIntoState(ref GameInputState sis)
        {
            if (joysticknumber <= 0)
            {
                return;
            }
            state.Update(gcp);

            // Adjust for disabled axes
            if (nonsync.disabledAxes.Contains(dis_Axes[0]))
            {
                state.axes[2] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[1]))
            {
                state.axes[3] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[2]))
            {
                state.axes[6] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[3]))
            {
                state.axes[7] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[4]))
            {
                state.axes[8] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[5]))
            {
                state.axes[9] = 0;
            }

            UnityEngine.Vector2 vscratch;

            // Get Directional Ctrl
            vscratch = UnityEngine.Vector2.zero;
            vscratch.x = state.axes[0];
            vscratch.y = state.axes[1] * -1f;
            if (UnityEngine.Mathf.Abs(state.axes[4]) > 0.5f)
            {
                vscratch.x = state.axes[4];
            }
            if (UnityEngine.Mathf.Abs(state.axes[5]) > 0.5f)
            {
                vscratch.y = state.axes[5];
            }
            // The direction is built the same way as in gameplay but zoned with the menu variant.
            sis.ControlDir = GetZonedCtrlDirMenu(vscratch);

            genericBtnState gs = new genericBtnState();

            GetState(genericBtn.button0, ref gs);
            if ((int)gs.state > (int)sis.menuYes)
            {
                sis.menuYes = gs.state;
            }

            GetState(genericBtn.button1, ref gs);
            if ((int)gs.state > (int)sis.menuNo)
            {
                sis.menuNo = gs.state;
            }

            GetState(genericBtn.button8, ref gs);
            if ((int)gs.state > (int)sis.menuStart)
            {
                sis.menuStart = gs.state;
            }

            // A second source for menuStart; whichever of button8 or button9 has the higher state
            // wins.
            GetState(genericBtn.button9, ref gs);
            if ((int)gs.state > (int)sis.menuStart)
            {
                sis.menuStart = gs.state;
            }

            GetState(genericBtn.button2, ref gs);
            if ((int)gs.state > (int)sis.menuOpt0)
            {
                sis.menuOpt0 = gs.state;
            }

            GetState(genericBtn.button3, ref gs);
            if ((int)gs.state > (int)sis.menuOpt1)
            {
                sis.menuOpt1 = gs.state;
            }

            GetState(genericBtn.button4, ref gs);
            if ((int)gs.state > (int)sis.menuOpt2)
            {
                sis.menuOpt2 = gs.state;
            }

            GetState(genericBtn.button5, ref gs);
            if ((int)gs.state > (int)sis.menuOpt3)
            {
                sis.menuOpt3 = gs.state;
            }
        }
        /// <summary>
        /// Only swaps when both bindings are GenericBinding. The base call handles the shared
        /// binding data, and the btn slots are exchanged here so each action moves along with its
        /// physical input.
        /// </summary>
        public override void SwapBinding(ControlBinding bd1, ControlBinding bd2)
        {
            GenericBinding bdCast1;
            GenericBinding pbCast2;
            if ((bdCast1 = (bd1 as GenericBinding)) != null && (pbCast2 = (bd2 as GenericBinding)) != null)
            {
                base.SwapBinding(bd1, bd2);
                GenericController.genericBtn bindingbtn_bd1 = bdCast1.btn;
                bdCast1.btn = pbCast2.btn;
                pbCast2.btn = bindingbtn_bd1;
                return;
            }
            // Mixed or foreign binding types leave both bindings untouched.
            UnityEngine.Debug.LogWarning("Invalid Control Binding Type");
        }
        /// <summary>
        /// Same direction pipeline as PollIntoState, returned directly instead of written into a
        /// state, and zoned with the gameplay variant rather than the menu one.
        /// </summary>
        public override UnityEngine.Vector2 MenuCurrentCtrlMagnitude()
        {
            if (joysticknumber <= 0)
            {
                return UnityEngine.Vector2.zero;
            }
            state.Update(gcp);

            // Adjust for disabled axes
            if (nonsync.disabledAxes.Contains(dis_Axes[0]))
            {
                state.axes[2] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[1]))
            {
                state.axes[3] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[2]))
            {
                state.axes[6] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[3]))
            {
                state.axes[7] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[4]))
            {
                state.axes[8] = 0;
            }
            if (nonsync.disabledAxes.Contains(dis_Axes[5]))
            {
                state.axes[9] = 0;
            }

            UnityEngine.Vector2 vscratch;

            // Get Directional Ctrl
            vscratch = UnityEngine.Vector2.zero;
            vscratch.x = state.axes[0];
            vscratch.y = state.axes[1] * -1f;
            if (UnityEngine.Mathf.Abs(state.axes[4]) > 0.5f)
            {
                vscratch.x = state.axes[4];
            }
            if (UnityEngine.Mathf.Abs(state.axes[5]) > 0.5f)
            {
                vscratch.y = state.axes[5];
            }
            return GetZonedCtrlDir(vscratch);
        }
        /// <summary>
        /// Converts one slot into gs. Buttons report HOLD or NOT with press 1 or 0. Axes 7–10
        /// report PRESS above 0.2, otherwise NOT, with the raw reading as press.
        /// </summary>
        private void GetState(genericBtn btn, ref genericBtnState gs)
        {
            switch (btn)
            {
                case genericBtn.button0:
                    gs.isBtn = true;
                    // StateNow yields only HOLD or NOT, so the press check is true exactly when
                    // the button is down.
                    gs.state = this.StateNow(state.buttons[0]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button1:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[1]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button2:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[2]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button3:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[3]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button4:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[4]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button5:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[5]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button6:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[6]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button7:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[7]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button8:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[8]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button9:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[9]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button10:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[10]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button11:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[11]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button12:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[12]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button13:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[13]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button14:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[14]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.button15:
                    gs.isBtn = true;
                    gs.state = this.StateNow(state.buttons[15]);
                    gs.press = (int)gs.state > (int)GameInputState.btnState.NOT ? 1f : 0f;
                    break;
                case genericBtn.axis7:
                    gs.isBtn = false;
                    // axis7 is stored at index 6 because axis numbering is one-based; press keeps
                    // the raw reading, including negative values.
                    gs.press = state.axes[6];
                    gs.state = gs.press > 0.2f ? GameInputState.btnState.PRESS : GameInputState.btnState.NOT;
                    break;
                case genericBtn.axis8:
                    gs.isBtn = false;
                    gs.press = state.axes[7];
                    gs.state = gs.press > 0.2f ? GameInputState.btnState.PRESS : GameInputState.btnState.NOT;
                    break;
                case genericBtn.axis9:
                    gs.isBtn = false;
                    gs.press = state.axes[8];
                    gs.state = gs.press > 0.2f ? GameInputState.btnState.PRESS : GameInputState.btnState.NOT;
                    break;
                case genericBtn.axis10:
                    gs.isBtn = false;
                    gs.press = state.axes[9];
                    gs.state = gs.press > 0.2f ? GameInputState.btnState.PRESS : GameInputState.btnState.NOT;
                    break;
                // axis1–axis6 (the sticks and d-pad) are not available as bindable slots and leave
                // gs unchanged.
                default:
                    break;
            }
        }
        private GameInputState.btnState StateNow(bool now)
        {
            // Buttons never report PRESS from here; only the axis cases in GetState produce it.
            return now ? GameInputState.btnState.HOLD : GameInputState.btnState.NOT;
        }
        public override PhotoModeControls.InputState GetPhotoModeInput()
        {
            // Only a negative joysticknumber returns the empty input; zero still refreshes and
            // reads the state.
            if (joysticknumber < 0)
            {
                return default(PhotoModeControls.InputState);
            }
            state.Update(gcp);
            // Fixed photo-mode layout: stick Y values are negated as in gameplay, the d-pad is
            // taken as read, and triggers pass through as raw axes 7 and 8.
            PhotoModeControls.InputState ipms2 = new PhotoModeControls.InputState {
                LeftStick = new UnityEngine.Vector2(state.axes[0], state.axes[1]*-1f),
                RightStick = new UnityEngine.Vector2(state.axes[2], state.axes[3]*-1f),
                Dpad = new UnityEngine.Vector2(state.axes[4], state.axes[5]),
                Confirm = StateNow(state.buttons[0]),
                Deny = StateNow(state.buttons[3]),
                FaceButtonSide = StateNow(state.buttons[1]),
                FaceButtonTop = StateNow(state.buttons[2]),
                RightBumper = StateNow(state.buttons[4]),
                RightTrigger = state.axes[6],
                LeftBumper = StateNow(state.buttons[5]),
                LeftTrigger = state.axes[7],
                OptionRight = StateNow(state.buttons[8]),
                OptionLeft = StateNow(state.buttons[9]),
                ClickStickLeft = StateNow(state.buttons[10]),
                ClickStickRight = StateNow(state.buttons[11])
            };
            return ipms2;
        }
    }
    /// <summary>
    /// Describes one controller model's remapping, with descriptive text and an ordered list of
    /// mapping rules that GenericState.Update applies each frame.
    /// </summary>
    public class GenericControllerProfile
    {
        public string exactControllerName;
        public string descriptiveControllerName;

        public string comments;

        /// <summary>
        /// One rule: read from, rescale its value through the threshold and value ranges, and write
        /// into to.
        /// </summary>
        public class Mapping
        {
            public GenericController.genericBtn from;
            public GenericController.genericBtn to;
            /// <summary>
            /// The input range thresholdMin–thresholdMax maps linearly onto valueMin–valueMax, with
            /// inputs outside the threshold range clamped to its ends.
            /// </summary>
            public float thresholdMin;
            public float thresholdMax;
            public float valueMin;
            public float valueMax;

            /// <summary>
            /// Zero disables the check; Update applies it only to button sources.
            /// </summary>
            public float zeroDeadzone;

            /// <summary>
            /// Identity defaults: button0 to itself, full 0–1 ranges, no deadzone.
            /// </summary>
            public Mapping()
            {
                from = GenericController.genericBtn.button0;
                to = GenericController.genericBtn.button0;
                thresholdMin = 0f;
                thresholdMax = 1f;
                valueMin = 0f;
                valueMax = 1f;
                zeroDeadzone = 0f;
            }
            /// <summary>
            /// Expects a list such as ["axis3", "axis1", -1, 1, -1, 1]; this example maps axis3
            /// onto axis1 unchanged. With fewer than six entries, or no list, every field keeps its
            /// type default rather than the values set by the parameterless constructor.
            /// </summary>
            public Mapping(object o)
            {
                List<object> l1 = o as List<object>;
                if (l1 != null)
                {
                    int c = l1.Count;
                    if (c >= 6)
                    {
                        // from and to are only set from strings; any other element leaves them at
                        // 0, which is no genericBtn member.
                        if (l1[0] is string)
                            from = GameParse.GetEnum<GenericController.genericBtn>(l1[0]);
                        if (l1[1] is string)
                            to = GameParse.GetEnum<GenericController.genericBtn>(l1[1]);
                        thresholdMin = GameParse.GetFloat(l1[2]);
                        thresholdMax = GameParse.GetFloat(l1[3]);
                        valueMin = GameParse.GetFloat(l1[4]);
                        valueMax = GameParse.GetFloat(l1[5]);

                        // An optional 7th value exists for a zero deadzone
                        // This is necessary for some odd devices
                        if (c >= 7)
                        {
                            zeroDeadzone = GameParse.GetFloat(l1[6]);
                        }
                    }
                }
            }
        }

        public List<Mapping> mappings;

        public GenericControllerProfile()
        {
            mappings = new List<Mapping>();
        }
        // Simple method of reading in a Dictionary Directly
        public GenericControllerProfile(object o)
        {
            // Expects a dictionary with optional text keys and a "mappings" list whose elements
            // each feed Mapping(object). Text values that are not strings become null, and a
            // missing or non-list "mappings" leaves the list empty.
            mappings = new List<Mapping>();
            Dictionary<string, object> o1 = o as Dictionary<string, object>;
            if (o1 != null)
            {
                if (o1.ContainsKey("exactControllerName"))
                    exactControllerName = o1["exactControllerName"] as string;
                if (o1.ContainsKey("descriptiveControllerName"))
                    descriptiveControllerName = o1["descriptiveControllerName"] as string;
                if (o1.ContainsKey("comments"))
                    comments = o1["comments"] as string;
                if (o1.ContainsKey("mappings"))
                {
                    List<object> l1 = o1["mappings"] as List<object>;
                    if (l1 != null)
                    {
                        int count = l1.Count;
                        for (int i = 0; i < count; i++)
                        {
                            Mapping m = new Mapping(l1[i]);
                            mappings.Add(m);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Load a new Generic Controller Profile from two divided
        /// parts, Info and Mappings
        /// </summary>
        /// <param name="infodict">A Dictionary of info values</param>
        /// <param name="mappingslist">An array of mappings</param>
        public GenericControllerProfile(object infodict, object mappingslist)
        {
            // Either argument may be null or of the wrong type; each part is skipped on its own,
            // and each mapping element is parsed as in the single-dictionary constructor.
            mappings = new List<Mapping>();
            Dictionary<string, object> o1 = infodict as Dictionary<string, object>;
            List<object> l1 = mappingslist as List<object>;

            if (o1 != null)
            {
                if (o1.ContainsKey("exactControllerName"))
                    exactControllerName = o1["exactControllerName"] as string;
                if (o1.ContainsKey("descriptiveControllerName"))
                    descriptiveControllerName = o1["descriptiveControllerName"] as string;
                if (o1.ContainsKey("comments"))
                    comments = o1["comments"] as string;
            }
            if (l1 != null)
            {
                int count = l1.Count;
                for (int i = 0; i < count; i++)
                {
                    Mapping m = new Mapping(l1[i]);
                    mappings.Add(m);
                }
            }
        }
    }
}

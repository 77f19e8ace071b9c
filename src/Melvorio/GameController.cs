using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// A source of one player's input: a device, the CPU, a replay or a remote player. It fills a
    /// GameInputState on each poll, and its bindings map device buttons (slots) to game actions.
    /// </summary>
    public class GameController
    {
        public enum ctrlType { NONE, Keyboard, GenericJoyPad, XInput, GameCube, nGameController, nGameControllerGC, Joycon, SwitchPro, PlayStation4, PlayStation5, CPU, Online, Replay, Disconnected }

        /// <summary>
        /// Settings that stay on this machine and are never sent to other players.
        /// </summary>
        public class NonSyncSettings
        {
            public List<string> disabledAxes = new List<string>();
        }

        static readonly List<string> noAxes = new List<string>();

        public ctrlType type = ctrlType.NONE;
        public NonSyncSettings nonsync = new NonSyncSettings();
        protected ControlBinding[] bindings = new ControlBinding[0];

        public ControlBinding[] Bindings { get { return bindings; } }

        public virtual bool PluggedIn { get { return true; } }
        public virtual List<string> CanDisableAxes { get { return noAxes; } }
        public virtual List<string> CanDisableAxesNames { get { return noAxes; } }

        /// <summary>
        /// The id its bindings are saved under.
        /// </summary>
        public virtual string Name()
        {
            return type.ToString();
        }

        public virtual string FancyName()
        {
            return type.ToString();
        }

        public virtual int ControllerSubType()
        {
            return 0;
        }

        public virtual void PollIntoState(ref GameInputState sis)
        {
        }

        public virtual void PollMenuIntoState(ref GameInputState sis)
        {
        }

        public virtual Vector2 MenuCurrentCtrlMagnitude()
        {
            return Vector2.zero;
        }

        public virtual PhotoModeControls.InputState GetPhotoModeInput()
        {
            return default(PhotoModeControls.InputState);
        }

        /// <summary>
        /// The slot name of the first held button, for rebinding; empty when none is held.
        /// </summary>
        public virtual string GetFirstRealButton()
        {
            return "";
        }

        public virtual void loadBinding(Dictionary<string, GIA> bindingData)
        {
            List<ControlBinding> list = new List<ControlBinding>();
            if (bindingData != null)
            {
                foreach (var pair in bindingData)
                    list.Add(new ControlBinding(pair.Key, pair.Value));
            }
            bindings = list.ToArray();
        }

        public virtual void AssignDefaults()
        {
            loadBinding(null);
        }

        /// <summary>
        /// The subclasses check their bindings against their defaults; this adds that no axis is
        /// disabled.
        /// </summary>
        public virtual bool IsDefault()
        {
            return nonsync.disabledAxes.Count == 0;
        }

        /// <summary>
        /// Exchanges the slots of two bindings, so each action moves to the other's button.
        /// </summary>
        public virtual void SwapBinding(ControlBinding bd1, ControlBinding bd2)
        {
            string slot = bd1.slotName;
            bd1.slotName = bd2.slotName;
            bd2.slotName = slot;
        }

        /// <summary>
        /// Writes the bindings to the "controls" save as {slot: action} under Name().
        /// </summary>
        public void SaveCurrentConfig()
        {
            Dictionary<string, object> cfg = new Dictionary<string, object>();
            for (int i = 0; i < bindings.Length; i++)
                cfg[bindings[i].slotName] = bindings[i].action.ToString();
            ControlSave.Instance.SetSavedControls(Name(), cfg);
            ControlSave.Instance.WriteAndSave();
        }

        /// <summary>
        /// Loads the bindings saved under Name(); keeps the current ones when none are saved.
        /// </summary>
        public void LoadSavedConfig()
        {
            object saved;
            Dictionary<string, object> cfg;
            if (!ControlSave.Instance.TryGetSavedControls(Name(), out saved) || (cfg = saved as Dictionary<string, object>) == null)
                return;
            Dictionary<string, GIA> data = new Dictionary<string, GIA>();
            foreach (var pair in cfg)
            {
                GIA action;
                if (pair.Value is string s && Enum.TryParse(s, out action))
                    data[pair.Key] = action;
            }
            loadBinding(data);
        }

        /// <summary>
        /// An analog stick as a direction of -1, 0 or 1 per axis in eight 45-degree sectors, zero
        /// inside the dead zone.
        /// </summary>
        protected Vector2 GetZonedCtrlDir(Vector2 stick)
        {
            return Zoned(stick, 0.3f);
        }

        /// <summary>
        /// The same with a wider dead zone, so a resting stick never scrolls a menu.
        /// </summary>
        protected Vector2 GetZonedCtrlDirMenu(Vector2 stick)
        {
            return Zoned(stick, 0.5f);
        }

        static Vector2 Zoned(Vector2 stick, float deadzone)
        {
            if (stick.magnitude < deadzone)
                return Vector2.zero;
            float sector = Mathf.Round(Mathf.Atan2(stick.y, stick.x) / (Mathf.PI * 0.25f)) * (Mathf.PI * 0.25f);
            return new Vector2(Mathf.Round(Mathf.Cos(sector)), Mathf.Round(Mathf.Sin(sector)));
        }
    }
}

/*
 * Keeps a static registry of game controllers, binds each one to a GameInput slot, and polls those
 * slots for gameplay and menu input. Controllers are registered first, UpdateInputs pairs them
 * with slots, and the Inputs array snapshot is what PollAllControllers and the queries walk. Menu
 * polling funnels through one shared scratch GameInputState that each poll method resets before
 * use, which is why none of it may run on more than one thread at once. The Menu helpers then read
 * edges from the newest frames of a buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Melvorio
{
    public class Controllers
    {
        /// <summary>
        /// Every registered controller, in registration order; UpdateInputs binds them to slots in
        /// this order.
        /// </summary>
        static List<GameController> controllers;
        /// <summary>
        /// Input slots are only ever appended, so a slot keeps its index until ClearControllers
        /// empties the list.
        /// </summary>
        static List<GameInput> inputs;
        /// <summary>
        /// Separate array copy of inputs, rebuilt by UpdateArray, so walking Inputs is not affected
        /// by later list edits.
        /// </summary>
        static GameInput[] inputsArray;
        /// <summary>
        /// Controllers already handed out by ReassignController.
        /// </summary>
        static List<GameController> assignedControllers;
        /// <summary>
        /// Scratch state shared by every poll method below; each one resets it first.
        /// </summary>
        static GameInputState gis;
        static Controllers()
        {
            gis = new GameInputState();
            controllers = new List<GameController>();
            inputs = new List<GameInput>();
            assignedControllers = new List<GameController>();
            // Builds the empty snapshot so Inputs is not null before any controller is registered.
            UpdateArray();
        }
        public static GameInput[] Inputs { get { return inputsArray; } }
        static void UpdateArray()
        {
            inputsArray = inputs.ToArray();
        }
        public static GameController ReassignController(GameController sc)
        {
            if (sc == null)
                return null;
            // Hands out the first registered controller not yet given out and records it; once all
            // are taken, the passed controller is marked Disconnected and returned itself.
            foreach(var other in controllers)
            {
                if (!assignedControllers.Contains(other))
                {
                    assignedControllers.Add(other);
                    return other;
                }
            }
            sc.type = GameController.ctrlType.Disconnected;
            return sc;
        }
        public static bool RegisterController(GameController sc)
        {
            if (!controllers.Contains(sc))
            {
                controllers.Add(sc);
                // A new controller gets no input slot until UpdateInputs runs.
                UpdateArray();
                return true;
            }
            return false;
        }
        public static void UnregisterController(GameController sc)
        {
            // Leaves its input slot bound; the next UpdateInputs clears that binding.
            controllers.Remove(sc);
        }
        public static void ClearControllers()
        {
            controllers.Clear();
            inputs.Clear();
            assignedControllers.Clear();
            UpdateArray();
        }
        public static bool AreThereRegisteredControllers()
        {
            return controllers.Count > 0;
        }
        public static bool ControllerRegistered(GameController sc)
        {
            return controllers.Contains(sc);
        }
        /// <summary>
        /// NOT thread safe
        /// </summary>
        public static void UpdateInputs()
        {
            int ctrlcnt = controllers.Count, inputcnt = inputs.Count;
            for (int i = 0; i < inputcnt; ++i)
            {
                // First pass frees slots whose controller is no longer registered, so they can be
                // reused below.
                if (!ControllerRegistered(inputs[i].controller))
                    inputs[i].controller = null;
            }
            // Each controller keeps its existing slot, else takes the first free one, else gets a
            // new slot at the end. Example: slots [A, B, C] with B unregistered and D newly
            // registered become [A, D, C].
            for (int i = 0; i < ctrlcnt; ++i)
            {
                // Re-read on each pass because an earlier pass may have appended a slot.
                inputcnt = inputs.Count;
                bool done = false;
                for (int j = 0; j < inputcnt; ++j)
                {
                    if (inputs[j].controller == controllers[i])
                    {
                        done = true;
                        break;
                    }
                }
                if (!done)
                {
                    for (int j = 0; j < inputcnt; ++j)
                    {
                        if (inputs[j].controller == null)
                        {
                            inputs[j].controller = controllers[i];
                            done = true;
                            break;
                        }
                    }
                }
                if (!done)
                {
                    var input = new GameInput();
                    input.controller = controllers[i];
                    inputs.Add(input);
                }
            }
            UpdateArray();
        }
        /// <summary>
        /// NOT thread safe
        /// </summary>
        public static void PollAllControllers()
        {
            foreach (var it in Inputs)
            {
                it.PollFrame();
            }
        }
        /// <summary>
        /// NOT thread safe
        /// </summary>
        public static List<GameInput> GetInputsUsingStick()
        {
            List<GameInput> usingStick = new List<GameInput>();
            foreach (var input in Inputs)
            {
                var buffer = input.GetBuffer();
                // Looks only at the newest buffered frame; a positive ctrlByte0 there counts as
                // stick use, and a slot with an empty buffer is skipped.
                if (buffer.Length > 0 && buffer[0].state.ctrlByte0>0)
                    usingStick.Add(input);
            }
            return usingStick;
        }
        /// <summary>
        /// Appends to ctrls without clearing it and skips free slots.
        /// </summary>
        public static void GetControllersMovingStick(ref List<GameController> ctrls)
        {
            gis.reset();
            for(int i=0;i<inputsArray.Length;++i)
            {
                if (inputs[i].controller == null)
                    continue;
                // Resetting before every controller keeps one controller's input from leaking into
                // the next one's test.
                gis.reset();
                inputs[i].controller.PollMenuIntoState(ref gis);
                if (gis.ctrlByte0 > 0)
                    ctrls.Add(inputsArray[i].controller);
            }
        }
        public static void PollMenuWith(ref GameInput pollinto, GameController ctrl)
        {
            gis.reset();
            ctrl.PollMenuIntoState(ref gis);
            pollinto.TakeStateMenu(gis, true);
        }
        /// <summary>
        /// Merges all given controllers into one menu state: buttons pile up because the shared
        /// state is reset only once, and the direction read after each poll is summed. Returns the
        /// first controller whose poll changed the button mask, or null; a button an earlier
        /// controller already set is no change for a later one.
        /// </summary>
        public static GameController PollMenuWith(ref GameInput pollinto, GameController[] ctrls)
        {
            gis.reset();
            int ctrlcount = ctrls.Length;
            GameController noctrl = null;
            Vector2 dirsum = Vector2.zero;
            for (int i = 0; i < ctrlcount; ++i)
            {
                int startbtns = gis.MenuButtonMask;
                ctrls[i].PollMenuIntoState(ref gis);
                dirsum += gis.ControlDir;
                if (gis.MenuButtonMask != startbtns&&noctrl==null)
                    noctrl = ctrls[i];
            }
            // Writes the summed direction over whatever the last poll left before handing the
            // merged state to the target input.
            gis.ControlDir = dirsum;
            pollinto.TakeStateMenu(gis, true);
            return noctrl;
        }
        public static void PollMenuWithEverything(ref GameInput pollinto)
        {
            gis.reset();
            int ctrlcount = inputsArray.Length;
            Vector2 dirsum = Vector2.zero;
            // Same merge over every bound slot, skipping free ones, without reporting a
            // controller.
            for (int i = 0; i < ctrlcount; ++i)
            {
                if (inputs[i].controller == null)
                    continue;
                inputs[i].controller.PollMenuIntoState(ref gis);
                dirsum += gis.ControlDir;
            }
            gis.ControlDir = dirsum;
            pollinto.TakeStateMenu(gis, true);
        }
        public static void PollMenuWithEverythingExcept(ref GameInput pollinto, GameController dontpoll)
        {
            gis.reset();
            int ctrlcount = inputsArray.Length;
            Vector2 dirsum = Vector2.zero;
            for (int i = 0; i < ctrlcount; ++i)
            {
                var ctrl = inputs[i].controller;
                if (ctrl != dontpoll)
                {
                    ctrl.PollMenuIntoState(ref gis);
                    dirsum += gis.ControlDir;
                }
            }
            gis.ControlDir = dirsum;
            pollinto.TakeStateMenu(gis, true);
        }
        public static GameController PollMenuWithEverythingGetController(ref GameInput pollinto)
        {
            gis.reset();
            // Emptying the reassignment record lets the next ReassignController calls hand out any
            // registered controller again.
            assignedControllers.Clear();
            GameController noctrl = null;
            Vector2 dirsum = Vector2.zero;
            int ctrlcount = inputsArray.Length;
            for (int i = 0; i < ctrlcount; ++i)
            {
                if (inputs[i].controller == null)
                    continue;
                int startbtns = gis.MenuButtonMask;
                inputs[i].controller.PollMenuIntoState(ref gis);
                dirsum += gis.ControlDir;
                // Unlike PollMenuWith, a stick pushed off centre also counts, so the first
                // controller with any button change or nonzero direction is returned.
                if (gis.MenuButtonMask != startbtns || gis.ControlDir!=Vector2.zero)
                {
                    if (noctrl == null)
                        noctrl = inputs[i].controller;
                }
            }
            gis.ControlDir = dirsum;
            pollinto.TakeStateMenu(gis, true);
            return noctrl;
        }
        /// <summary>
        /// Same as PollMenuWithEverythingGetController but over a caller-given list, and the
        /// reassignment record is left alone.
        /// </summary>
        public static GameController PollMenuWithAndGetController(ref GameInput pollinto, List<GameController> ctrls)
        {
            gis.reset();
            GameController noctrl = null;
            Vector2 dirsum = Vector2.zero;
            int ctrlcount = ctrls.Count;
            for (int i = 0; i < ctrlcount; ++i)
            {
                int startbtns = gis.MenuButtonMask;
                ctrls[i].PollMenuIntoState(ref gis);
                dirsum += gis.ControlDir;
                if (gis.MenuButtonMask != startbtns || gis.ControlDir != Vector2.zero)
                {
                    if (noctrl == null)
                        noctrl = ctrls[i];
                }
            }
            gis.ControlDir = dirsum;
            pollinto.TakeStateMenu(gis, true);
            return noctrl;
        }

        /// <summary>
        /// Button in general is down
        /// </summary>
        public static bool MenuAny(BufferHelp.SlicedBuffer bfr)
        {
            // Each query reads bfr[0] as the current frame and returns false on an empty buffer.
            return bfr.Length > 0 && bfr[0].state.AnyMenuDown();
        }
        /// <summary>
        /// Start button is down
        /// </summary>
        public static bool MenuStart(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 0 && bfr[0].state.menuStart == GameInputState.btnState.DOWN;
        }
        /// <summary>
        /// Yes button is down
        /// </summary>
        public static bool MenuYes(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 0 && bfr[0].state.menuYes == GameInputState.btnState.DOWN;
        }
        /// <summary>
        /// Yes button is held
        /// </summary>
        public static bool MenuYesHold(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 0 && bfr[0].state.menuYes == GameInputState.btnState.HOLD;
        }
        /// <summary>
        /// No button is down
        /// </summary>
        public static bool MenuNo(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 0 && bfr[0].state.menuNo == GameInputState.btnState.DOWN;
        }
        /// <summary>
        /// No button is held
        /// </summary>
        public static bool MenuNoHold(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 0 && bfr[0].state.menuNo == GameInputState.btnState.HOLD;
        }
        /// <summary>
        /// Toggle button is down
        /// </summary>
        public static bool MenuOpt0(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 0 && bfr[0].state.menuOpt0 == GameInputState.btnState.DOWN;
        }
        /// <summary>
        /// Toggle button is down or held
        /// </summary>
        public static bool MenuOpt0Hold(BufferHelp.SlicedBuffer bfr)
        {
            // Compares by enum order, so DOWN and any btnState declared after it count.
            return bfr.Length > 0 && bfr[0].state.menuOpt0>=GameInputState.btnState.DOWN;
        }
        /// <summary>
        /// Option 1 button is down
        /// </summary>
        public static bool MenuOpt1(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 0 && bfr[0].state.menuOpt1 == GameInputState.btnState.DOWN;
        }
        /// <summary>
        /// Option 2 button is down
        /// </summary>
        public static bool MenuOpt2(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 0 && bfr[0].state.menuOpt2 == GameInputState.btnState.DOWN;
        }
        /// <summary>
        /// Option 3 button is down
        /// </summary>
        public static bool MenuOpt3(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 0 && bfr[0].state.menuOpt3 == GameInputState.btnState.DOWN;
        }
        /// <summary>
        /// Use the analog stick to push scrolling one direction, if it was neutral or the other direction before
        /// </summary>
        public static bool MenuUp(BufferHelp.SlicedBuffer bfr)
        {
            // Needs two frames, with bfr[1] as the previous one, and only the change into up
            // counts, so holding up scrolls once: Vertical 1 after 0 or -1 fires, 1 after 1 does
            // not.
            return bfr.Length > 1 && bfr[0].state.Vertical > 0 && !(bfr[1].state.Vertical > 0);
        }
        /// <summary>
        /// Use the analog stick to push scrolling one direction, if it was neutral or the other direction before
        /// </summary>
        public static bool MenuDown(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 1 && bfr[0].state.Vertical < 0 && !(bfr[1].state.Vertical < 0);
        }
        /// <summary>
        /// Use the analog stick to push scrolling one direction, if it was neutral or the other direction before
        /// </summary>
        public static bool MenuRight(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 1 && bfr[0].state.Horizontal > 0 && !(bfr[1].state.Horizontal > 0);
        }
        /// <summary>
        /// Use the analog stick to push scrolling one direction, if it was neutral or the other direction before
        /// </summary>
        public static bool MenuLeft(BufferHelp.SlicedBuffer bfr)
        {
            return bfr.Length > 1 && bfr[0].state.Horizontal < 0 && !(bfr[1].state.Horizontal < 0);
        }
        public static List<GameController> GetControllers()
        {
            // Returns the live list, so a caller's edits change the registry directly.
            return controllers;
        }
        public static int GetAmountOfControllers()
        {
            return controllers.Count;
        }
    }
}

/*
 * Training-mode overlay that moves between Play, Menu and FrameStep with the Start button and
 * wires menu controls to practice settings. Prepare stores the runner, game and current menu
 * system, and disables normal pausing. It seeds each menu source with a starting value paired with
 * a setter, and builds the item list. UpdateUI reapplies the damage reset, handles the hold-Start
 * exit from frame stepping, routes one menu event to the current state, and updates the open menu.
 * DestroyCleanUp clears runner and context, which the game-touching setters check first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Melvorio
{
    public class TrainingUI : GameUIObject
    {
        [SerializeField]
        private MenuInputFlow _inputFlow;

        [SerializeField]
        private MenuIntSource _cpuLevel;
        [SerializeField]
        private MenuBoolSource _showHitboxes;

        [SerializeField]
        private MenuIntSource _item;
        [SerializeField]
        private MenuIntSource _damage;
        [SerializeField]
        private MenuBoolSource _resetDamageOnGround;

        [SerializeField]
        private MenuActionFunc _onItem;
        [SerializeField]
        private MenuActionFunc _onFramestep;
        [SerializeField]
        private MenuActionFunc _onQuit;

        [SerializeField]
        private GameObject menuObject;
        [SerializeField]
        private GameObject frameStepObject;

        public enum State
        {
            Play,
            Menu,
            FrameStep,
        }

        /// <summary>
        /// Starts in Play. Only Start presses and the frame-step action change the state.
        /// </summary>
        private State state = State.Play;

        /// <summary>
        /// Bound to MenuSystem.MainInput when the component is constructed.
        /// </summary>
        MenuInput input = MenuSystem.MainInput;

        /// <summary>
        /// Seconds Start has been held during FrameStep. UpdateUI adds 1/60 per update and leaves
        /// once the total passes 0.8, after roughly 48 to 49 held updates.
        /// </summary>
        float exitFrameStep;
        /// <summary>
        /// Reached from the menu's frame-step action. It pauses the game and timescale, gives
        /// training control back, and swaps the menu for the frame-step panel.
        /// </summary>
        private void ClickedFramestep()
        {
            exitFrameStep = 0;
            state = State.FrameStep;
            runner.PauseGame();
            TimescalePausing.PauseTimescale();
            runner.SpawnedMode.SetControlForTraining(true);

            menuObject.SetActive(false);
            frameStepObject.SetActive(true);
        }

        /// <summary>
        /// Undoes each step of ClickedFramestep in the same order and returns to Menu, not Play.
        /// </summary>
        private void EndFramestep()
        {
            exitFrameStep = 0;
            state = State.Menu;
            runner.UnpauseGame();
            TimescalePausing.UnpauseTimescale();
            runner.SpawnedMode.SetControlForTraining(false);

            menuObject.SetActive(true);
            frameStepObject.SetActive(false);
        }

        private void ClickedQuit()
        {
            // Clears the menu, re-shows the Mid UI that was hidden while the menu was open, then
            // ends the game as cancelled.
            if (runner != null)
            {
                if (menuSys != null)
                {
                    menuSys.ClearMenu(false);
                }
                runner.ui.Mid.gameObject.SetActive(true);
                runner.EndGame(GameRunner.EndMode.Cancel);
            }
            else
            {
                Debug.LogWarning("No runner for quitting game");
            }
        }

        /// <summary>
        /// Applies the level to every CPU-controlled agent in slots 0 to 3 and has each recompute
        /// its tactics. Human agents keep their level.
        /// </summary>
        private void SetCPULevel(int cpulevel)
        {
            if (context == null)
            {
                return;
            }

            // Set controlsystem levels for all players
            for (int i = 0; i < 4; i++)
            {
                if (context.GetAgentFromPlayerIndex(i, out GameAgent agent))
                {
                    if (agent.TryGetCPU(out GameAgentCPU cpu))
                    {
                        if (cpu.IsCPU)
                        {
                            cpu.skillLevel = cpulevel;
                            cpu.UpdateTacticsForLevel();
                        }
                    }
                }
            }
        }

        private void SetHitboxes(bool hb)
        {
            if (context == null)
            {
                return;
            }

            // Turns combat hitbox drawing on and movement drawing off together, and does the
            // reverse when hb is false.
            context.hitboxvisuals.visualize = hb;
            context.hitboxvisuals.visualizeCombat = hb;
            context.hitboxvisuals.visualizeMovement = !hb;
        }

        bool resetDamage = false;
        /// <summary>
        /// The damage value written back to agents, set from the int damage menu.
        /// </summary>
        float resetDamageLevel = 0;
        private void SetResetDamage(bool rd)
        {
            resetDamage = rd;
        }

        /// <summary>
        /// Stores the level and applies it at once to every agent with a combat component, whether
        /// human or CPU.
        /// </summary>
        private void SetDamageLevel(int damage)
        {
            resetDamageLevel = damage;
            if (context != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (context.GetAgentFromPlayerIndex(i, out GameAgent agent))
                    {
                        if (agent.TryGetCombat(out GameAgentCombat combat))
                        {
                            combat.DamageTaken = resetDamageLevel;
                        }
                    }
                }
            }
        }

        int spawnItem = 0;
        [SerializeField]
        ItemMetaData items;
        ItemMetaData.Item[] activeItems;

        [SerializeField]
        MenuStringListApplier applyItems;

        private void SetItem(int item)
        {
            spawnItem = item;
        }

        /// <summary>
        /// The menu index selects from activeItems, and an index past its end does nothing. The
        /// item spawns at player slot 0's centre offset along x by its ForwardDir, or at the origin
        /// if slot 0 has no agent.
        /// </summary>
        private void TrySpawnItem()
        {
            if (context == null)
            {
                return;
            }

            if (spawnItem < activeItems.Length)
            {
                ItemMetaData.Item go = activeItems[spawnItem];

                Vector2 spawnPos = Vector2.zero;

                GameAgent ga;
                if (context.GetAgentFromPlayerIndex(0, out ga))
                {
                    spawnPos = ga.GetCenter() + Vector3.right * ga.ForwardDir;
                }

                context.items.SpawnItemForTraining(GameIDs.GetId(go.agent.GameUniqueIdentifier), spawnPos, context);
            }
        }

        private GameRunner runner;
        private GameInstance context;
        private MenuSystem menuSys;

        /// <summary>
        /// Null when no menu system was current at Prepare.
        /// </summary>
        MenuSharedState MenuShared => (menuSys != null) ? menuSys.sharedState : null;
        public override void Prepare(GameRunner gr, GameInstance game)
        {
            menuSys = MenuSystem.CurrentSystem;

            if (_onFramestep != null) _onFramestep.Func = (_) => { ClickedFramestep(); };
            if (_onQuit != null) _onQuit.Func = (_) => { ClickedQuit(); };
            _inputFlow.SetFocus(0);

            // Training takes over Start, so regular pausing and the pause-time update are turned
            // off before the settings are set up.
            gr.SpawnedMode.DisableRegularPausingForTraining();
            gr.DisablePauseUpdateForTraining();
            runner = gr;
            context = game;

            // Ends up as the skill of the highest-numbered CPU slot, or 0 when there is none, and
            // the CPU menu starts on it.
            int savedCpuLevel = 0;
            for (int i = 0; i < 4; i++)
            {
                if (game.GetAgentFromPlayerIndex(i, out GameAgent agent))
                {
                    if (agent.TryGetCPU(out GameAgentCPU cpu))
                    {
                        if (cpu.IsCPU)
                        {
                            savedCpuLevel = cpu.skillLevel;
                        }
                    }
                }
            }

            _cpuLevel.PushAndRegister(savedCpuLevel, SetCPULevel);

            _showHitboxes.PushAndRegister(false, SetHitboxes);

            _damage.PushAndRegister(0, SetDamageLevel);
            _resetDamageOnGround.PushAndRegister(resetDamage, SetResetDamage);

            // Only items flagged active are offered. The order of their localized names matches
            // activeItems, so the index chosen in SetItem points straight into activeItems.
            List<ItemMetaData.Item> testedItems = new List<ItemMetaData.Item>();
            List<string> testedItemStrings = new List<string>();
            for (int i = 0; i < items.items.Length; i++)
            {
                if (items.items[i].active)
                {
                    testedItems.Add(items.items[i]);
                    testedItemStrings.Add(items.items[i].locName);
                }
            }
            activeItems = testedItems.ToArray();
            applyItems.Apply(testedItemStrings.ToArray());
            _item.PushAndRegister(0, SetItem);
            _onItem.Func = (_) => { TrySpawnItem(); };
        }

        public override void DestroyCleanUp()
        {
            runner = null;
            context = null;
        }

        public override void UpdateUI()
        {
            if (context != null)
            {
                // The reset applies only to grounded agents with standard input whose trigger is
                // active on this update.
                if (resetDamage)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (context.GetAgentFromPlayerIndex(i, out GameAgent agent))
                        {
                            if (agent.TryGetStandardInput(out GameAgentStandardInput gasi))
                            {
                                if (agent.Grounded && gasi.StandardInputTriggerActive && agent.TryGetCombat(out GameAgentCombat combat))
                                {
                                    combat.DamageTaken = resetDamageLevel;
                                }
                            }
                        }
                    }
                }
            }

            // This check reads the raw held state before any event. Holding Start leaves
            // FrameStep, while single presses handled in the switch below each run one frame.
            if (state == State.FrameStep)
            {
                if (input.IsButtonDown(MenuAction.ActionButton.Start))
                {
                    exitFrameStep += 1f / 60f;
                    if (exitFrameStep > 0.8f)
                    {
                        EndFramestep();
                    }
                }
                else
                {
                    exitFrameStep = 0;
                }
            }
            
            // At most one event is handled per update. Exceptions are logged instead of escaping,
            // and the finally block always returns the event to input.
            if (input.Update(out MenuInputEvent ev, 1f / 60f))
            {
                try
                {
                    switch (state)
                    {
                        case State.Play:
                            {
                                // Opening the menu hides the Mid UI and takes control away from
                                // the player.
                                if (ev.ConsumeButton(MenuAction.ActionButton.Start))
                                {
                                    state = State.Menu;
                                    runner.ui.Mid.gameObject.SetActive(false);
                                    menuObject.SetActive(true);
                                    runner.SpawnedMode.SetControlForTraining(false);
                                }
                            }
                            break;
                        case State.Menu:
                            {
                                if (ev.ConsumeButton(MenuAction.ActionButton.Start))
                                {
                                    state = State.Play;
                                    runner.ui.Mid.gameObject.SetActive(true);
                                    menuObject.SetActive(false);
                                    runner.SpawnedMode.SetControlForTraining(true);
                                }
                                // Skips the menu flow for an event whose Start press just switched
                                // back to Play.
                                if (state == State.Menu)
                                {
                                    _inputFlow.ConsumeInput(new MenuSystem.UpdContext(menuSys, MenuShared), ev);
                                }
                            }
                            break;
                        case State.FrameStep:
                            {
                                if (ev.ConsumeButton(MenuAction.ActionButton.Start))
                                {
                                    // Each Start press runs one game frame and steps the paused
                                    // timescale once.
                                    runner.RunGameFrameTrainingFrameStep();
                                    TimescalePausing.Framestep();
                                }
                            }
                            break;
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
                finally
                {
                    input.RecycleEvent(ev);
                }
            }

            // Runs after event handling, so a menu opened on this update is already updated.
            if (state == State.Menu)
            {
                _inputFlow.MenuStateUpdate(new MenuSystem.UpdContext(menuSys, MenuShared));
            }
        }
    }
}

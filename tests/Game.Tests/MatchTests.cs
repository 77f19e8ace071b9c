/*
 * Runs whole local matches one frame at a time and checks the fighting rules from outside:
 * walking, hits, shields, grabs, throws, blastzones, stock respawns, items, projectiles, air
 * moves, techs, ledges and the CPU. NewGame builds the GameInstance. AddStage and AddFighter
 * instantiate agents from resources into it, and Run steps DoFrame. Press holds a pad state for
 * some frames and then clears it. Expected damage comes from the moveset through PropDamage rather
 * than being written as a number. Helpers such as Thrown, Struck, LandAfterAThrow and AfterAStrong
 * rebuild one scene on demand, so that the same situation can be replayed with different input
 * timing.
 */
using System.Collections.Generic;
using Melvorio;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>
    /// A local match stepped through GameInstance.DoFrame as GameRunner.RunGameFrame steps it, with
    /// the host's data (Host.MatchData): its GameInstance, stage, fighter and item, the fighter's
    /// moveset written with BulkSerialize. A pad (a ComputerController the test sets) drives a
    /// fighter whose CPU part is taken off; a CPU slot keeps it.
    /// </summary>
    public class MatchTests
    {
        /// <summary>
        /// The host's GameInstance prefab, prepared as GameRunner prepares it, with 3 stocks each.
        /// </summary>
        static GameInstance NewGame(GameModeSetup.ItemConfig items = default)
        {
            // The VO source prefab is registered under Sound/VO_AS before the game prefab is
            // instantiated and prepared.
            UnityStandIn.Player.Reset();
            Host.MatchData.Register();
            // The voice-over source prefab a KO's announcer line plays through.
            var vo = new GameObject("VO_AS");
            vo.AddComponent<AudioSource>();
            vo.AddComponent<GameVOSource>();
            UnityStandIn.Player.RegisterResource("Sound/VO_AS", vo);
            var game = Object.Instantiate(Resources.Load<GameInstance>("Prefabs/game"));
            game.items.itemcfg = items;
            game.PrepareInstance(7);
            // The blastzone box reads top 20, bottom -20, left -30, right 30.
            // TheBlastzoneNearest... relies on these values.
            game.stockindex.SetAllStocks(3);
            game.blastzones.AutoSetupBlastzones(game, new AABB2D(20f, -20f, -30f, 30f), 0f, 0f, 0f);
            return game;
        }

        /// <summary>
        /// The host's stage, as GameMode prepares it: the floor from x -10 to 10 at y 0, a platform
        /// at y 4 over x -2 to 2, and the parts the CPU reads.
        /// </summary>
        static GameAgent AddStage(GameInstance game)
        {
            var agent = Object.Instantiate(Resources.Load<GameAgent>("Agents/" + Host.MatchData.StageId));
            // The stage's teams are -1, outside the 0 and 1 that the fighters use. AssignContext
            // comes before Initiate. The stage's CPU infos are copied into game.stage after
            // Initiate.
            agent.attackteam = -1;
            agent.defendteam = -1;
            agent.AssignContext(game);
            agent.Initiate(false, false);
            agent.TryGetStage(out var stage);
            game.stage.cpuInfos = stage.GetStageCpuInfos();
            return agent;
        }

        /// <summary>
        /// The host's fighter as GameMode spawns one: placed by its position bone, given its player
        /// and teams and a controller, then Initiate, facing the middle and idle. A pad's fighter
        /// has no CPU part.
        /// </summary>
        static GameAgent AddFighter(GameInstance game, int player, Vector2 at, ComputerController ctrl, int cpuLevel = -1)
        {
            var agent = Object.Instantiate(Resources.Load<GameAgent>("Agents/" + Host.MatchData.CharId));
            // The default cpuLevel of -1 means a pad-driven fighter. Its GameAgentCPU is destroyed
            // immediately, so it is already gone when Initiate runs. Any other level is written
            // into the component instead.
            if (cpuLevel < 0)
                Object.DestroyImmediate(agent.GetComponent<GameAgentCPU>());
            else
                agent.GetComponent<GameAgentCPU>().skillLevel = cpuLevel;
            agent.TryGetBones(out var bones);
            bones.posBone.position = at;
            agent.TryGetControls(out var controls);
            controls.controller = ctrl;
            agent.playerIndex = player;
            // Every team number equals the player index, so players 0 and 1 are always opponents.
            agent.gameteam = agent.attackteam = agent.defendteam = player;
            agent.AssignContext(game);
            agent.Initiate(false, false);
            agent.TryGetMovement(out var move);
            // Faces the fighter toward x 0. Only a start right of 0 faces left (-1), so a fighter
            // placed at x 0 faces right.
            move.SetDirection(at.x > 0f ? -1f : 1f);
            agent.TryGetStateMachine(out var sm);
            sm.CancelToState(sm.GetStateId("idle"));
            return agent;
        }

        static void Run(GameInstance game, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // Control is allowed again before each step, so every frame runs with input on.
                // Each DoFrame advances by 1.
                game.allowControl = true;
                game.DoFrame(1f);
            }
        }

        static void Press(GameInstance game, ComputerController pad, ComputerController.State state, int frames = 1)
        {
            // Holds the state for the given number of frames, then clears it without running a
            // frame. The release first takes effect on the next Run.
            pad.Set(state);
            Run(game, frames);
            pad.Set(new ComputerController.State());
        }

        static string State(GameAgent agent)
        {
            agent.TryGetStateMachine(out var sm);
            return sm.GetStateName(sm.CurrentStateId);
        }

        static float Damage(GameAgent agent)
        {
            agent.TryGetCombat(out var combat);
            return combat.DamageTaken;
        }

        static float PropDamage(GameAgent agent, string prop)
        {
            agent.TryGetAttack(out var attack);
            // Reads the named prop's total damage in the agent's context. Damage asserts therefore
            // follow the moveset data.
            return attack.GetProp(attack.GetPropId(prop)).dmgtot(agent.Context);
        }

        [Fact]
        public void HoldingRightWalksRightAndLandsOnTheFloor()
        {
            var game = NewGame();
            AddStage(game);
            var pad = new ComputerController(0);
            var fighter = AddFighter(game, 0, new Vector2(-4f, 3f), pad);
            fighter.TryGetMovement(out var move);

            pad.Set(new ComputerController.State { Joystick = Vector2.right });
            // Starting at (-4, 3), the fighter falls 3 to the floor at y 0 while walking. Ending
            // past x -2 means it covered more than 2 units.
            Run(game, 60);

            Assert.True(move.MovementState.grounded);
            Assert.Equal(StageLine.WallType.FLOOR, move.MovementState.parent.type);
            Assert.Equal(0f, fighter.GetPosition().y, 3);
            Assert.True(fighter.GetPosition().x > -2f);
            Assert.True(move.moveVel.x > 0f);
        }

        [Fact]
        public void AnAttackThatMeetsTheOtherFighterDealsItsDamageAndLaunchesIt()
        {
            var game = NewGame();
            AddStage(game);
            var pad = new ComputerController(0);
            // The attacker at x 0 faces right. The target, 1.2 away, faces left. Two frames pass
            // before the attack, and Attack is held for 4 frames.
            var attacker = AddFighter(game, 0, new Vector2(0f, 0f), pad);
            var target = AddFighter(game, 1, new Vector2(1.2f, 0f), new ComputerController(1));
            Run(game, 2);
            target.TryGetCombat(out var combat);
            float x0 = target.GetPosition().x;

            Press(game, pad, new ComputerController.State { Attack = true }, 4);

            // Damage equals exactly one jab. After 10 more frames the target has moved more than
            // 0.5 along +x and risen, and its damage is unchanged, so the jab hit only once.
            Assert.Equal(PropDamage(attacker, "jab"), combat.DamageTaken);
            Assert.Equal(GameAgentStateMachine.FlyMoveID, State(target));
            Assert.Equal(0, combat.launchedByPlayerIndex);
            Run(game, 10);
            Assert.True(target.GetPosition().x > x0 + 0.5f);
            Assert.True(target.GetPosition().y > 0.1f);
            Assert.Equal(PropDamage(attacker, "jab"), combat.DamageTaken);
        }

        [Fact]
        public void AFighterPastTheBottomBlastzoneLosesAStockAndAsksToRespawn()
        {
            var game = NewGame();
            AddStage(game);
            // At (20, -25) the fighter is already below the bottom zone at y -20.
            var fighter = AddFighter(game, 0, new Vector2(20f, -25f), new ComputerController(0));

            Run(game, 1);

            // One frame costs one stock, 3 to 2, and pleaseRespawn is still false. After 60 more
            // frames it asks to respawn, and no second stock has been taken.
            Assert.Equal(2, game.stockindex.GetStockCount(0));
            Assert.Equal(GameAgentStateMachine.DieBottomMoveID, State(fighter));
            Assert.False(fighter.pleaseRespawn);
            Run(game, 60);
            Assert.Equal(2, game.stockindex.GetStockCount(0));
            Assert.True(fighter.pleaseRespawn);
        }

        [Fact]
        public void TheBlastzoneNearestAPointOnTheStageIsFoundWithItsDistance()
        {
            var game = NewGame();
            // The zones are at x -30 and 30 and at y -20 and 20, as the CPU reads them to come back.
            var nearLeft = new Vector2(-25f, 0f);
            // No stage is needed. (-25, 0) is 5 from the left zone at x -30, and (0, 18) is 2
            // below the top zone at y 20. Dist returns a vector, so its magnitude is compared.
            Assert.Equal(Blastzone.ZoneType.Left, game.blastzones.GetClosest(nearLeft).zone);
            Assert.Equal(5f, game.blastzones.GetClosestDist(nearLeft), 3);
            var nearTop = new Vector2(0f, 18f);
            Assert.Equal(Blastzone.ZoneType.Top, game.blastzones.GetClosest(nearTop).zone);
            Assert.Equal(2f, game.blastzones.GetClosest(nearTop).Dist(nearTop).magnitude, 3);
        }

        [Fact]
        public void AnAttackOnAShieldDealsNoDamageAndPushesTheBlockerBack()
        {
            var game = NewGame();
            AddStage(game);
            var pad = new ComputerController(0);
            var attacker = AddFighter(game, 0, new Vector2(0f, 0f), pad);
            var blockerPad = new ComputerController(1);
            var target = AddFighter(game, 1, new Vector2(1.2f, 0f), blockerPad);
            target.TryGetMovement(out var move);
            attacker.TryGetCombat(out var attackerCombat);
            // Defend is held from the start, and after 2 frames the target is in Block.
            blockerPad.Set(new ComputerController.State { Defend = true });
            Run(game, 2);
            Assert.Equal("Block", State(target));

            Press(game, pad, new ComputerController.State { Attack = true }, 4);

            // The hit on the shield deals no damage, marks the attacker's last hit as blocked, and
            // pushes the blocker along +x, away from the attacker at 0. Releasing Defend for 2
            // frames returns it to idle.
            Assert.Equal(0f, Damage(target));
            Assert.True(attackerCombat.onhit_lastHitBlock);
            Assert.True(move.moveVel.x > 0f);
            blockerPad.Set(new ComputerController.State());
            Run(game, 2);
            Assert.Equal("idle", State(target));
        }

        [Fact]
        public void AGrabThatMeetsTheOtherFighterHoldsIt()
        {
            var game = NewGame();
            AddStage(game);
            var pad = new ComputerController(0);
            var attacker = AddFighter(game, 0, new Vector2(0f, 0f), pad);
            var target = AddFighter(game, 1, new Vector2(1.2f, 0f), new ComputerController(1));
            Run(game, 2);

            // Attack with defend: the grab.
            Press(game, pad, new ComputerController.State { Defend = true, Attack = true }, 4);

            // The grab index maps the holder's addedToContextOrder to the held agent's order, here
            // the target's. The grab itself deals no damage.
            Assert.True(game.grabindex.TryGetGrabbed(attacker.addedToContextOrder, out int held));
            Assert.Equal(target.addedToContextOrder, held);
            Assert.Equal(GameAgentStateMachine.GrabbedMoveId, State(target));
            Assert.Equal(0f, Damage(target));
        }

        [Fact]
        public void TheStockModeRespawnsAKOedPlayerAndEndsWhenOneTeamIsLeft()
        {
            var game = NewGame();
            AddStage(game);
            var a = AddFighter(game, 0, new Vector2(-2f, 0f), new ComputerController(0));
            var b = AddFighter(game, 1, new Vector2(2f, 0f), new ComputerController(1));
            var mode = new GameObject("mode").AddComponent<GameModeStocks>();
            // Gives the mode its two player agents. The test then puts a into a respawn request
            // while it carries 80 damage.
            Host.MenuScene.Set(mode, "playerAgents", new[] { a, b });
            Run(game, 2);
            a.TryGetCombat(out var combat);
            combat.DamageTaken = 80f;
            a.pleaseRespawn = true;

            mode.UpdateMode(null, game);

            // UpdateMode moves a into the respawn state at the origin, clears its damage and its
            // request, and the match is not done. After player 1's stock is set to 0, only one
            // team has stock and Done turns true.
            Assert.Equal(GameAgentStateMachine.RespawnMoveId, State(a));
            Assert.Equal(Vector3.zero, a.GetPosition());
            Assert.Equal(0f, combat.DamageTaken);
            Assert.False(a.pleaseRespawn);
            Assert.False(mode.Done(null, game));

            game.stockindex.SetStock(1, 0);
            mode.UpdateMode(null, game);
            Assert.True(mode.Done(null, game));
        }

        [Fact]
        public void WithItemsOnAnItemSpawnsAndThrownItHitsTheOtherFighter()
        {
            // Every item kind is turned on, with frequency 10.
            var items = new GameModeSetup.ItemConfig { frequency = 10 };
            for (int i = 0; i < (int)GameModeSetup.Items._ItemCount; i++)
                items.SetItem(i, true);
            var game = NewGame(items);
            AddStage(game);
            // GameRunner.PrepareAgentRecycling registers the item table's agent, which GameItems spawns.
            var prop = game.items.itemMeta.items[0].agent;
            // The item table's first agent gets its GameUID before being registered with agent
            // recycling under that UID.
            prop.SetupGameUID();
            game.agentrecycling.RegisterPrefab(prop.GameUID, prop);
            var pad = new ComputerController(0);
            var thrower = AddFighter(game, 0, new Vector2(-8f, 0f), pad);
            var target = AddFighter(game, 1, new Vector2(8f, 0f), new ComputerController(1));

            GameAgent item = null;
            // Steps up to 300 frames, one at a time, until some agent has item info. That agent is
            // the spawned item, and 30 more frames pass before the fighters are placed.
            for (int i = 0; i < 300 && item == null; i++)
            {
                Run(game, 1);
                for (int k = 0; k < game.AgentCount; k++)
                    if (game.GetAgent(k).TryGetItemInfo(out _))
                        item = game.GetAgent(k);
            }
            Assert.NotNull(item);
            Run(game, 30);

            // The thrower stands behind the item, within the grab's reach, facing it; the target further on.
            thrower.TryGetMovement(out var tm);
            // Each TeleportTo is followed by EffectTeleport. The thrower stands 2 left of the item
            // and 0.5 up, facing right. The target stands 4 to the right.
            tm.TeleportTo(item.GetPosition() + new Vector3(-2f, 0.5f));
            tm.EffectTeleport();
            tm.SetDirection(1f);
            target.TryGetMovement(out var gm);
            gm.TeleportTo(item.GetPosition() + new Vector3(4f, 0.5f));
            gm.EffectTeleport();
            Run(game, 20);
            Press(game, pad, new ComputerController.State { Defend = true, Attack = true }, 4);
            // The grab holds the item, shown by its order in the grab index. The next Attack press
            // throws it.
            Assert.True(game.grabindex.TryGetGrabbed(thrower.addedToContextOrder, out int held));
            Assert.Equal(item.addedToContextOrder, held);

            Run(game, 10);
            Press(game, pad, new ComputerController.State { Attack = true });
            // Waits up to 40 frames for the first damage. That damage must equal the item's
            // prophit, and the thrower must take none.
            for (int i = 0; i < 40 && Damage(target) == 0f; i++)
                Run(game, 1);
            Assert.Equal(PropDamage(item, "prophit"), Damage(target));
            Assert.Equal(0f, Damage(thrower));
        }

        [Fact]
        public void TheStrongOnTheGroundAndInTheAirDealsMoreThanTheJab()
        {
            var game = NewGame();
            AddStage(game);
            var pad = new ComputerController(0);
            var attacker = AddFighter(game, 0, new Vector2(0f, 0f), pad);
            // The target stands 1.5 away, a little further than the 1.2 the jab tests use.
            var target = AddFighter(game, 1, new Vector2(1.5f, 0f), new ComputerController(1));
            Run(game, 2);

            // One frame of Strong already puts the attacker in strong. Six frames later the target
            // has taken exactly one strong, more than a jab, and is flying.
            Press(game, pad, new ComputerController.State { Strong = true });
            Assert.Equal("strong", State(attacker));
            Run(game, 6);
            float strong = PropDamage(attacker, "strong");
            Assert.True(strong > PropDamage(attacker, "jab"));
            Assert.Equal(strong, Damage(target));
            Assert.Equal(GameAgentStateMachine.FlyMoveID, State(target));

            // In the air, from a jump beside the target, back on its feet.
            Run(game, 60);
            target.TryGetMovement(out var tm);
            // The target is moved back beside the attacker, then moved again after the jump,
            // because the attacker has risen by then.
            tm.TeleportTo(attacker.GetPosition() + new Vector3(1.5f, 0f));
            tm.EffectTeleport();
            Run(game, 30);
            Press(game, pad, new ComputerController.State { Jump = true });
            Run(game, 4);
            tm.TeleportTo(attacker.GetPosition() + new Vector3(1.5f, 0f));
            tm.EffectTeleport();
            Press(game, pad, new ComputerController.State { Strong = true });
            Assert.Equal("strongair", State(attacker));
            Run(game, 6);
            // Total damage is twice the ground strong, so the air strong dealt the same amount as
            // the ground one.
            Assert.Equal(2 * strong, Damage(target));
        }

        [Fact]
        public void TheSpecialThrowsAProjectileThatFliesOnAndHitsAtRangeAgainAndAgain()
        {
            var game = NewGame();
            AddStage(game);
            var pad = new ComputerController(0);
            var thrower = AddFighter(game, 0, new Vector2(-6f, 0f), pad);
            var target = AddFighter(game, 1, new Vector2(4f, 0f), new ComputerController(1));
            Run(game, 2);

            // Throws twice, to check that the second, pooled projectile behaves like the first.
            for (int thrown = 1; thrown <= 2; thrown++)
            {
                Press(game, pad, new ComputerController.State { Special = true });
                Assert.Equal("special", State(thrower));
                Run(game, 8);
                GameAgent orb = null;
                // The scan keeps the last agent whose combat is a projectile. Its attackteam is 0,
                // the thrower's team.
                for (int k = 0; k < game.AgentCount; k++)
                    if (game.GetAgent(k).TryGetCombat(out var c) && c.IsProjectile)
                        orb = game.GetAgent(k);
                Assert.NotNull(orb);
                // The second is the first taken back from the pool: shown as a new one.
                Assert.True(orb.gameObject.activeInHierarchy);
                Assert.Equal(0, orb.attackteam);
                float x0 = orb.GetPosition().x;
                Run(game, 10);
                // The orb moves more than 1 unit along +x in 10 frames.
                Assert.True(orb.GetPosition().x > x0 + 1f);
                // Waits up to 60 frames until the damage reaches thrown times the orb's damage.
                // For example, the second pass expects 2 × orb.
                for (int i = 0; i < 60 && Damage(target) < thrown * PropDamage(thrower, "orb"); i++)
                    Run(game, 1);
                Assert.Equal(thrown * PropDamage(thrower, "orb"), Damage(target));
                Run(game, 2);
                // Two frames after the hit, only the stage and the two fighters are counted, so
                // the projectile is no longer among the agents.
                Assert.Equal(3, game.AgentCount);

                // Back on its place for the next throw.
                Run(game, 60);
                target.TryGetMovement(out var tm);
                // Puts the target back at x 4, just above the floor, so the second throw meets it
                // at the same range.
                tm.TeleportTo(new Vector3(4f, 0.2f));
                tm.EffectTeleport();
                Run(game, 30);
            }
        }

        [Fact]
        public void InTheAirJumpJumpsOnceMoreAndDefendDashesOnceInTheStickDirection()
        {
            var game = NewGame();
            AddStage(game);
            var pad = new ComputerController(0);
            // The fighter starts at x 8, facing left. Land steps until it is grounded, up to 120
            // frames, then steps 2 more.
            var fighter = AddFighter(game, 0, new Vector2(8f, 0f), pad);
            fighter.TryGetMovement(out var move);
            void Land()
            {
                for (int i = 0; i < 120 && !move.MovementState.grounded; i++)
                    Run(game, 1);
                Run(game, 2);
            }
            Run(game, 2);

            Press(game, pad, new ComputerController.State { Jump = true });
            Run(game, 20);
            Assert.Equal("jump", State(fighter));
            // Twenty frames after the jump it is still in jump but already falling. A second press
            // gives airjump, and 2 frames later it is rising.
            Assert.True(move.moveVel.y < 0f);
            Press(game, pad, new ComputerController.State { Jump = true });
            Assert.Equal("airjump", State(fighter));
            Run(game, 2);
            Assert.True(move.moveVel.y > 0f);
            // None left: the next press doesn't rise.
            Run(game, 16);
            // The third press, with no air jump left, leaves it falling.
            Press(game, pad, new ComputerController.State { Jump = true });
            Run(game, 2);
            Assert.True(move.moveVel.y < 0f);
            Land();

            // Defend with the stick left, high up: a fast dash left, once.
            Press(game, pad, new ComputerController.State { Jump = true });
            Run(game, 8);
            Press(game, pad, new ComputerController.State { Jump = true });
            Run(game, 8);
            // One frame of Defend with the stick left starts airdash. Within 6 frames x velocity
            // is below -6 and the fighter has moved more than 0.8 left.
            Press(game, pad, new ComputerController.State { Defend = true, Joystick = Vector2.left });
            Assert.Equal("airdash", State(fighter));
            float x0 = fighter.GetPosition().x;
            Run(game, 6);
            Assert.True(move.moveVel.x < -6f);
            Assert.True(fighter.GetPosition().x < x0 - 0.8f);
            Run(game, 10);
            Assert.Equal("fall", State(fighter));
            Run(game, 4);
            // A second dash in the same air time is refused. It stays in fall and gains no
            // rightward speed.
            Press(game, pad, new ComputerController.State { Defend = true, Joystick = Vector2.right });
            Run(game, 4);
            Assert.Equal("fall", State(fighter));
            Assert.True(move.moveVel.x <= 0f);

            // Landed, both are back.
            Land();
            Press(game, pad, new ComputerController.State { Jump = true });
            Run(game, 8);
            // After landing, the dash works again, and the airjump is still there after it.
            // Landing restored both.
            Press(game, pad, new ComputerController.State { Defend = true, Joystick = Vector2.right });
            Run(game, 6);
            Assert.True(move.moveVel.x > 6f);
            Run(game, 12);
            Press(game, pad, new ComputerController.State { Jump = true });
            Run(game, 2);
            Assert.Equal("airjump", State(fighter));
            Assert.True(move.moveVel.y > 0f);
        }

        /// <summary>
        /// A match where fighter 0 grabs fighter 1 and throws it; returns after the throw.
        /// </summary>
        static GameInstance Thrown(ComputerController targetPad, out GameAgent target, int cpuLevel = -1)
        {
            var game = NewGame();
            AddStage(game);
            var pad = new ComputerController(0);
            AddFighter(game, 0, new Vector2(0f, 0f), pad);
            target = AddFighter(game, 1, new Vector2(1.2f, 0f), targetPad, cpuLevel);
            Run(game, 2);
            // Grab with Defend and Attack for 4 frames, hold for 12, then Attack alone throws.
            // cpuLevel passes through to AddFighter.
            Press(game, pad, new ComputerController.State { Defend = true, Attack = true }, 4);
            Run(game, 12);
            Press(game, pad, new ComputerController.State { Attack = true });
            Assert.Equal(GameAgentStateMachine.FlyMoveID, State(target));
            return game;
        }

        /// <summary>
        /// The state a thrown fighter lands in when its pad presses Defend the given number of
        /// frames before it lands (found by a first throw the same way), or never (-1).
        /// </summary>
        static string LandAfterAThrow(int defendFramesBeforeLanding)
        {
            var game = Thrown(new ComputerController(1), out var target);
            target.TryGetMovement(out var move);
            // The first throw only measures how many frames the target stays airborne. The loop
            // counts one Run per frame until it is grounded.
            int air = 0;
            for (; !move.MovementState.grounded; air++)
                Run(game, 1);
            var pad = new ComputerController(1);
            game = Thrown(pad, out target);
            target.TryGetMovement(out move);
            if (defendFramesBeforeLanding >= 0)
            {
                // The second throw repeats the first. Running air - n - 1 frames and then pressing
                // for one frame puts Defend on frame air - n. For example, with air 30 and n 3: 26
                // frames, the press on frame 27, and the landing on frame 30. With n of -1,
                // nothing is pressed.
                Run(game, air - defendFramesBeforeLanding - 1);
                Press(game, pad, new ComputerController.State { Defend = true });
            }
            while (!move.MovementState.grounded)
                Run(game, 1);
            return State(target);
        }

        [Fact]
        public void ALaunchedFighterThatPressesDefendAsItLandsTechsAndOneThatDoesntOrTooEarlyIsDown()
        {
            // Defend 3 frames before landing techs. Never pressing, or pressing 24 frames before,
            // lands down.
            Assert.Equal("tech", LandAfterAThrow(3));
            Assert.Equal("down", LandAfterAThrow(-1));
            // Pressed too early, the window has closed by the landing.
            Assert.Equal("down", LandAfterAThrow(24));

            // A level 9 CPU knows it is launched and presses Defend as it lands.
            var game = Thrown(ComputerController.GetCPUCtrl(1, 9), out var cpu, 9);
            // This CPU fighter keeps its GameAgentCPU at level 9. It must be in tech after landing
            // within 60 frames.
            cpu.TryGetMovement(out var move);
            for (int i = 0; i < 60 && !move.MovementState.grounded; i++)
                Run(game, 1);
            Assert.Equal("tech", State(cpu));
        }

        /// <summary>
        /// A match where fighter 0's strong launches fighter 1, which stands beside it; returns as
        /// the launch begins.
        /// </summary>
        static GameInstance Struck(ComputerController targetPad, out GameAgent target)
        {
            var game = NewGame();
            AddStage(game);
            var pad = new ComputerController(0);
            // The fighters are 1.2 apart. Strong is held until the target flies, for at most 20
            // frames, and then cleared.
            AddFighter(game, 0, new Vector2(-3f, 0f), pad);
            target = AddFighter(game, 1, new Vector2(-1.8f, 0f), targetPad);
            Run(game, 2);
            pad.Set(new ComputerController.State { Strong = true });
            for (int i = 0; i < 20 && State(target) != GameAgentStateMachine.FlyMoveID; i++)
                Run(game, 1);
            pad.Set(new ComputerController.State());
            Assert.Equal(GameAgentStateMachine.FlyMoveID, State(target));
            return game;
        }

        /// <summary>
        /// The states that a fighter launched by a strong goes through until it stands (or 300
        /// frames), its pad pressing the given state from the given frame after the launch.
        /// </summary>
        static List<string> AfterAStrong(int pressAt = -1, ComputerController.State press = default)
        {
            var pad = new ComputerController(1);
            var game = Struck(pad, out var target);
            // Records the target's state after every frame, adding only changes, until idle or 300
            // frames. The press is set before frame pressAt and cleared before pressAt + 2, so it
            // is held for two frames. With the default -1, only an empty state is set, at frame 1.
            var states = new List<string> { State(target) };
            for (int i = 0; i < 300 && State(target) != "idle"; i++)
            {
                if (i == pressAt)
                    pad.Set(press);
                if (i == pressAt + 2)
                    pad.Set(new ComputerController.State());
                Run(game, 1);
                if (states[states.Count - 1] != State(target))
                    states.Add(State(target));
            }
            return states;
        }

        [Fact]
        public void AFighterLaunchedByAStrongTumblesAfterItsStunLandsDownAndGetsUpOrTechsWithDefend()
        {
            var states = AfterAStrong();
            Assert.Equal(new[] { GameAgentStateMachine.FlyMoveID, "tumble", "down", "getup", "idle" }, states);
            var pad = new ComputerController(1);
            var game = Struck(pad, out var target);
            // Counts the frames from the launch until the target is down. This uses the same
            // Struck start as AfterAStrong.
            int down = 0;
            for (; State(target) != "down"; down++)
                Run(game, 1);
            // Down, it gets up by itself after a while, or at once when up is pressed.
            Run(game, 20);
            Assert.Equal("down", State(target));
            // Holding up for 2 frames gets it up from down at once.
            Press(game, pad, new ComputerController.State { Joystick = Vector2.up }, 2);
            Assert.Equal("getup", State(target));
            // Defend pressed just before the tumble lands techs.
            Assert.Equal(new[] { GameAgentStateMachine.FlyMoveID, "tumble", "tech", "idle" }, AfterAStrong(down - 3, new ComputerController.State { Defend = true }));
        }

        [Fact]
        public void AFighterTumblingPastALedgeHangsFromItUntilItClimbsOnOrLetsGo()
        {
            // The fighter starts at (11, 3), past the floor's right end at x 10, and is forced
            // into tumble. It is given up to 60 frames to catch the ledge.
            foreach (var climb in new[] { true, false })
            {
                var game = NewGame();
                AddStage(game);
                var pad = new ComputerController(0);
                var fighter = AddFighter(game, 0, new Vector2(11f, 3f), pad);
                fighter.TryGetStateMachine(out var sm);
                sm.CancelToState(sm.GetStateId("tumble"));
                for (int i = 0; i < 60 && State(fighter) != GameAgentStateMachine.GrabEdgeMoveID; i++)
                    Run(game, 1);
                Assert.Equal(GameAgentStateMachine.GrabEdgeMoveID, State(fighter));
                // It hangs with its hand on the ledge at the floor's right end, facing the stage, as long as it holds.
                Vector3 hang = fighter.GetPosition();
                Run(game, 60);
                Assert.Equal(GameAgentStateMachine.GrabEdgeMoveID, State(fighter));
                // Sixty frames on, its position has not changed at all: hanging below the floor's
                // height, right of the end, facing left.
                Assert.Equal(hang, fighter.GetPosition());
                Assert.True(hang.x > 10f && hang.y < 0f && fighter.ForwardDir < 0f);

                // Up for 2 frames climbs onto the floor at y 0, left of x 10, and ends in idle.
                // Down lets go, and it is still falling below y -3.
                Press(game, pad, new ComputerController.State { Joystick = climb ? Vector2.up : Vector2.down }, 2);
                Run(game, 60);
                if (climb)
                {
                    Assert.Equal("idle", State(fighter));
                    Assert.True(fighter.GetPosition().x < 10f);
                    Assert.Equal(0f, fighter.GetPosition().y, 3);
                }
                else
                {
                    // Let go, it falls past the ledge without taking it again.
                    Assert.Equal("fall", State(fighter));
                    Assert.True(fighter.GetPosition().y < -3f);
                }
            }
        }

        /// <summary>
        /// The blocker presses Defend, during its strong's recovery when late, and the jab meets
        /// its shield; whether the block counted as timed.
        /// </summary>
        static bool BlockWellTimed(bool late)
        {
            var game = NewGame();
            AddStage(game);
            var pad = new ComputerController(0);
            var blockerPad = new ComputerController(1);
            AddFighter(game, 0, new Vector2(0f, 0f), pad);
            var blocker = AddFighter(game, 1, new Vector2(1.2f, 0f), blockerPad);
            blocker.TryGetCombat(out var combat);
            Run(game, 2);
            if (late)
            {
                Press(game, blockerPad, new ComputerController.State { Strong = true });
                Run(game, 10);
            }
            // Defend is never released in this helper. It stays held until Block is reached, for
            // at most 40 frames, and through the jab.
            blockerPad.Set(new ComputerController.State { Defend = true });
            for (int i = 0; i < 40 && State(blocker) != "Block"; i++)
                Run(game, 1);
            Assert.Equal("Block", State(blocker));
            Press(game, pad, new ComputerController.State { Attack = true }, 4);
            Assert.Equal(0f, Damage(blocker));
            // The jab must deal no damage. The result is the blocker's well-timed-block flag for
            // that hit.
            return combat.onhit_lastHurtWellBlock;
        }

        [Fact]
        public void AShieldRaisedAtThePressBlocksTimedAndOneRaisedLateAfterThePressDoesNot()
        {
            // Raised at the press, the block is timed. Raised after the strong's recovery, it is
            // not.
            Assert.True(BlockWellTimed(false));
            Assert.False(BlockWellTimed(true));
        }

        [Fact]
        public void ALevel5CPUComesOverAndAttacksOnItsOwn()
        {
            var game = NewGame();
            AddStage(game);
            var player = AddFighter(game, 0, new Vector2(-5f, 0f), new ComputerController(0));
            // The player's pad never gets input. The CPU fighter gets a level 5 controller and
            // keeps its GameAgentCPU at level 5.
            var cpu = AddFighter(game, 1, new Vector2(5f, 0f), ComputerController.GetCPUCtrl(1, 5), 5);

            // Up to 600 frames for the CPU to land a hit. Ending left of x 4 shows it walked
            // toward the player.
            for (int i = 0; i < 600 && Damage(player) == 0f; i++)
                Run(game, 1);

            Assert.True(Damage(player) > 0f);
            Assert.True(cpu.GetPosition().x < 4f);
        }
    }
}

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
            if (cpuLevel < 0)
                Object.DestroyImmediate(agent.GetComponent<GameAgentCPU>());
            else
                agent.GetComponent<GameAgentCPU>().skillLevel = cpuLevel;
            agent.TryGetBones(out var bones);
            bones.posBone.position = at;
            agent.TryGetControls(out var controls);
            controls.controller = ctrl;
            agent.playerIndex = player;
            agent.gameteam = agent.attackteam = agent.defendteam = player;
            agent.AssignContext(game);
            agent.Initiate(false, false);
            agent.TryGetMovement(out var move);
            move.SetDirection(at.x > 0f ? -1f : 1f);
            agent.TryGetStateMachine(out var sm);
            sm.CancelToState(sm.GetStateId("idle"));
            return agent;
        }

        static void Run(GameInstance game, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                game.allowControl = true;
                game.DoFrame(1f);
            }
        }

        static void Press(GameInstance game, ComputerController pad, ComputerController.State state, int frames = 1)
        {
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
            var attacker = AddFighter(game, 0, new Vector2(0f, 0f), pad);
            var target = AddFighter(game, 1, new Vector2(1.2f, 0f), new ComputerController(1));
            Run(game, 2);
            target.TryGetCombat(out var combat);
            float x0 = target.GetPosition().x;

            Press(game, pad, new ComputerController.State { Attack = true }, 4);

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
            var fighter = AddFighter(game, 0, new Vector2(20f, -25f), new ComputerController(0));

            Run(game, 1);

            Assert.Equal(2, game.stockindex.GetStockCount(0));
            Assert.Equal(GameAgentStateMachine.DieBottomMoveID, State(fighter));
            Assert.False(fighter.pleaseRespawn);
            Run(game, 60);
            Assert.Equal(2, game.stockindex.GetStockCount(0));
            Assert.True(fighter.pleaseRespawn);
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
            blockerPad.Set(new ComputerController.State { Defend = true });
            Run(game, 2);
            Assert.Equal("Block", State(target));

            Press(game, pad, new ComputerController.State { Attack = true }, 4);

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
            Host.MenuScene.Set(mode, "playerAgents", new[] { a, b });
            Run(game, 2);
            a.TryGetCombat(out var combat);
            combat.DamageTaken = 80f;
            a.pleaseRespawn = true;

            mode.UpdateMode(null, game);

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
            var items = new GameModeSetup.ItemConfig { frequency = 10 };
            for (int i = 0; i < (int)GameModeSetup.Items._ItemCount; i++)
                items.SetItem(i, true);
            var game = NewGame(items);
            AddStage(game);
            // GameRunner.PrepareAgentRecycling registers the item table's agent, which GameItems spawns.
            var prop = game.items.itemMeta.items[0].agent;
            prop.SetupGameUID();
            game.agentrecycling.RegisterPrefab(prop.GameUID, prop);
            var pad = new ComputerController(0);
            var thrower = AddFighter(game, 0, new Vector2(-8f, 0f), pad);
            var target = AddFighter(game, 1, new Vector2(8f, 0f), new ComputerController(1));

            GameAgent item = null;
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
            tm.TeleportTo(item.GetPosition() + new Vector3(-2f, 0.5f));
            tm.EffectTeleport();
            tm.SetDirection(1f);
            target.TryGetMovement(out var gm);
            gm.TeleportTo(item.GetPosition() + new Vector3(4f, 0.5f));
            gm.EffectTeleport();
            Run(game, 20);
            Press(game, pad, new ComputerController.State { Defend = true, Attack = true }, 4);
            Assert.True(game.grabindex.TryGetGrabbed(thrower.addedToContextOrder, out int held));
            Assert.Equal(item.addedToContextOrder, held);

            Run(game, 10);
            Press(game, pad, new ComputerController.State { Attack = true });
            for (int i = 0; i < 40 && Damage(target) == 0f; i++)
                Run(game, 1);
            Assert.Equal(PropDamage(item, "prophit"), Damage(target));
            Assert.Equal(0f, Damage(thrower));
        }

        [Fact]
        public void ALevel5CPUComesOverAndAttacksOnItsOwn()
        {
            var game = NewGame();
            AddStage(game);
            var player = AddFighter(game, 0, new Vector2(-5f, 0f), new ComputerController(0));
            var cpu = AddFighter(game, 1, new Vector2(5f, 0f), ComputerController.GetCPUCtrl(1, 5), 5);

            for (int i = 0; i < 600 && Damage(player) == 0f; i++)
                Run(game, 1);

            Assert.True(Damage(player) > 0f);
            Assert.True(cpu.GetPosition().x < 4f);
        }
    }
}

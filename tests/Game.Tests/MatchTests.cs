using System;
using System.Reflection;
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// A local match stepped through GameInstance.DoFrame as GameRunner.RunGameFrame steps it: a
    /// stage agent and fighters built from the game's own components, their moves read from a
    /// moveset written with BulkSerialize.
    /// </summary>
    public class MatchTests
    {
        /// <summary>
        /// What the GameInstance prefab holds in the scene: FX and SFX banks, a camera point, the
        /// item list and a place for recycled agents.
        /// </summary>
        static GameInstance NewGame()
        {
            UnityStandIn.Player.Reset();
            // The voice-over source prefab a KO's announcer line plays through.
            var vo = new GameObject("VO_AS");
            vo.AddComponent<AudioSource>();
            vo.AddComponent<GameVOSource>();
            UnityStandIn.Player.RegisterResource("Sound/VO_AS", vo);
            var go = new GameObject("game");
            var game = go.AddComponent<GameInstance>();
            Host.MenuScene.Set(game.fx, "localFX", go.AddComponent<GameFXBank>());
            Host.MenuScene.Set(game.fx, "spawnFXLayers", new GameFXBank[0]);
            game.sfxhandler.sfx = go.AddComponent<GameSFXBank>();
            game.items.itemMeta = ScriptableObject.CreateInstance<ItemMetaData>();
            var cam = new GameObject("camera").AddComponent<GameCameraPoint>();
            cam.cam = cam.transform;
            cam.punchPt = new GameObject("punch").transform;
            cam.punchPt.SetParent(cam.transform, false);
            cam.renderCam = cam.punchPt.gameObject.AddComponent<Camera>();
            Host.MenuScene.Set(game.camerasystem, "camPt", cam);
            game.agentrecycling.hideAgents = new GameObject("hidden").transform;
            game.PrepareInstance(7);
            game.stockindex.SetAllStocks(3);
            game.blastzones.AutoSetupBlastzones(game, new AABB2D(20f, -20f, -30f, 30f), 0f, 0f, 0f);
            return game;
        }

        /// <summary>
        /// A solid block whose top, from x -10 to 10 at y 0, is the floor.
        /// </summary>
        static GameAgent AddStage(GameInstance game)
        {
            var go = new GameObject("stage");
            var poly = go.AddComponent<PolygonCollider2D>();
            poly.points = new[] { new Vector2(-10f, 0f), new Vector2(10f, 0f), new Vector2(10f, -2f), new Vector2(-10f, -2f) };
            var source = go.AddComponent<PolygonStageSource>();
            source.pcss = new PolygonColliderStageSource { type = StageLine.WallType.ANY };
            var agent = go.AddComponent<GameAgent>();
            Host.MenuScene.Set(go.AddComponent<GameAgentStage>(), "stageSources", new MonoStageSource[] { source });
            agent.attackteam = -1;
            agent.defendteam = -1;
            agent.AssignContext(game);
            agent.Initiate(false, false);
            return agent;
        }

        static FloatSourceContainer Fs(FloatSource fs)
        {
            return new FloatSourceContainer(fs);
        }

        /// <summary>
        /// idle opens the standard attack; attack puts a hitbox a unit in front of the body;
        /// launch flies by the knockback the combat component worked out; diebottom KOs.
        /// </summary>
        static TextAsset Moveset(HurtBox.HurtType hurtType, string attackProp)
        {
            var hurt = new HurtSetSetup { hurtbones = new[] { new HurtSetSetup.HurtBone { bone_a = "body", type = hurtType, radius = 0.6f } } };
            var open = new GameAgentStandardInput.StandardInputTrigger.Config();
            open.moves = (1 << (int)GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.Attack)
                | (1 << (int)GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AttackMid);
            var knockback = new KnockbackJump
            {
                xDir = Fs(new FSCombat { attr = FSCombat.Attributes.lastRedirectX }),
                yDir = Fs(new FSCombat { attr = FSCombat.Attributes.lastRedirectY }),
                launchDist = Fs(new FSOnHit { param = FSOnHit.OnHitParam.hurtknockback }),
                frames = Fs(new FSData { id = GameRules.Keys.Stun }),
                diType = Fs(new FloatSource()),
                diAngleIn = Fs(new FloatSource()),
                diAngleOut = Fs(new FloatSource()),
            };
            var states = new[]
            {
                ("idle", Host.MatchData.State(new SASetupHurtboxes { hss = hurt }, new SAStandardInput { cfg = open })),
                ("attack", Host.MatchData.State(new SASetHitboxCount { hitboxes = 1 },
                    new SAConfigHitbox { hitbox = 0, prop = attackProp, bone = "body", radius = 0.6f, worldoffset = new Vector3(1f, 0f, 0f) })),
                (GameAgentStateMachine.FlinchMoveID, Host.MatchData.State()),
                (GameAgentStateMachine.FlyMoveID, Host.MatchData.State(new SAJump { jumpid = "kb", jump = knockback })),
                (GameAgentStateMachine.DieBottomMoveID, Host.MatchData.State(new SAEventKO { ko = SAEventKO.KO.bottom })),
                (GameAgentStateMachine.RespawnMoveId, Host.MatchData.State()),
            };
            var w = new Writer();
            w.AddInt(states.Length);
            foreach (var (id, state) in states)
                new GameAgentStateMachine.IdState { id = id, state = state }.WriteSerial(w);
            return new TextAsset(w.GetString());
        }

        static AtkProp Jab()
        {
            return new AtkProp { dmg = 12f, angle = 45f, knockback = 60f, kbgain = 100f, launcher = true, stun = 20 };
        }

        /// <summary>
        /// A fighter as GameMode spawns one: placed by its position bone, given its player and
        /// teams and a controller, then Initiate, facing and its first move.
        /// </summary>
        static GameAgent AddFighter(GameInstance game, int player, Vector2 at, ComputerController ctrl,
            HurtBox.HurtType hurtType = HurtBox.HurtType.Normal, string attackProp = "jab")
        {
            var go = new GameObject("fighter" + player);
            var pos = new GameObject("pos").transform;
            pos.SetParent(go.transform, false);
            var rotate = new GameObject("rotate").transform;
            rotate.SetParent(pos, false);
            var body = new GameObject("body").transform;
            body.SetParent(rotate, false);
            body.localPosition = new Vector3(0f, 1f, 0f);
            var agent = go.AddComponent<GameAgent>();
            go.AddComponent<GameAgentMovement>();
            var bones = go.AddComponent<GameAgentBones>();
            bones.posBone = pos;
            bones.rotateBone = rotate;
            bones.centerBone = body;
            bones.lookBone = body;
            Host.MenuScene.Set(bones, "bones", new[] { body });
            go.AddComponent<GameAgentControls>().controller = ctrl;
            Host.MenuScene.Set(go.AddComponent<GameAgentStateMachine>(), "stateLayers", new[] { Moveset(hurtType, attackProp) });
            var props = ScriptableObject.CreateInstance<AtkPropBank>();
            props.props = new[]
            {
                new AtkPropBank.IdProp { id = "jab", prop = Jab() },
                new AtkPropBank.IdProp { id = "grab", prop = new AtkProp { type = AtkProp.AtkType.Grab } },
            };
            Host.MenuScene.Set(go.AddComponent<GameAgentAttack>(), "atkPropLayers", new[] { props });
            go.AddComponent<GameAgentHurtset>();
            go.AddComponent<GameAgentCombat>();
            var data = ScriptableObject.CreateInstance<AgentDataLayer>();
            data.floatData = new[] { new AgentDataLayer.FloatData { id = GameRules.Keys.Stun } };
            Host.MenuScene.Set(go.AddComponent<GameAgentData>(), "dataLayers", new[] { data });
            go.AddComponent<GameAgentJumps>();
            Host.MenuScene.Set(go.AddComponent<GameAgentStandardInput>(), "moveStates", new[]
            {
                new GameAgentStandardInput.MoveState { move = GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AttackMid, state = "attack" }
            });

            pos.position = at;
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

        [Fact]
        public void HoldingRightWalksRightAndLandsOnTheFloor()
        {
            var game = NewGame();
            AddStage(game);
            var ctrl = new ComputerController(0);
            var fighter = AddFighter(game, 0, new Vector2(-4f, 3f), ctrl);
            fighter.TryGetMovement(out var move);

            ctrl.Set(new ComputerController.State { Joystick = Vector2.right });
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
            var ctrl = new ComputerController(0);
            var attacker = AddFighter(game, 0, new Vector2(0f, 0f), ctrl);
            var target = AddFighter(game, 1, new Vector2(1.2f, 0f), new ComputerController(1));
            Run(game, 2);
            target.TryGetCombat(out var combat);
            target.TryGetStateMachine(out var sm);
            float x0 = target.GetPosition().x;

            ctrl.Set(new ComputerController.State { Attack = true });
            Run(game, 2);

            Assert.Equal(Jab().dmgtot(game), combat.DamageTaken);
            Assert.Equal(sm.GetStateId(GameAgentStateMachine.FlyMoveID), sm.CurrentStateId);
            Assert.Equal(0, combat.launchedByPlayerIndex);
            ctrl.Set(new ComputerController.State());
            Run(game, 10);
            Assert.True(target.GetPosition().x > x0 + 0.5f);
            Assert.True(target.GetPosition().y > 0.1f);
            Assert.Equal(Jab().dmgtot(game), combat.DamageTaken);
        }

        [Fact]
        public void AFighterPastTheBottomBlastzoneLosesAStock()
        {
            var game = NewGame();
            AddStage(game);
            var fighter = AddFighter(game, 0, new Vector2(20f, -25f), new ComputerController(0));
            fighter.TryGetStateMachine(out var sm);

            Run(game, 1);

            Assert.Equal(2, game.stockindex.GetStockCount(0));
            Assert.Equal(sm.GetStateId(GameAgentStateMachine.DieBottomMoveID), sm.CurrentStateId);
            Run(game, 5);
            Assert.Equal(2, game.stockindex.GetStockCount(0));
        }

        [Fact]
        public void ABlockedAttackDealsNoDamageAndPushesTheBlockerBack()
        {
            var game = NewGame();
            AddStage(game);
            var ctrl = new ComputerController(0);
            var attacker = AddFighter(game, 0, new Vector2(0f, 0f), ctrl);
            var target = AddFighter(game, 1, new Vector2(1.2f, 0f), new ComputerController(1), HurtBox.HurtType.Block);
            Run(game, 2);
            target.TryGetCombat(out var combat);
            target.TryGetMovement(out var move);
            attacker.TryGetCombat(out var attackerCombat);

            ctrl.Set(new ComputerController.State { Attack = true });
            Run(game, 2);

            Assert.Equal(0f, combat.DamageTaken);
            Assert.True(attackerCombat.onhit_lastHitBlock);
            Assert.True(move.moveVel.x > 0f);
        }

        [Fact]
        public void AGrabHitboxThatMeetsTheOtherFighterHoldsIt()
        {
            var game = NewGame();
            AddStage(game);
            var ctrl = new ComputerController(0);
            var attacker = AddFighter(game, 0, new Vector2(0f, 0f), ctrl, attackProp: "grab");
            var target = AddFighter(game, 1, new Vector2(1.2f, 0f), new ComputerController(1));
            Run(game, 2);

            ctrl.Set(new ComputerController.State { Attack = true });
            Run(game, 1);

            Assert.True(game.grabindex.TryGetGrabbed(attacker.addedToContextOrder, out int held));
            Assert.Equal(target.addedToContextOrder, held);
            target.TryGetCombat(out var combat);
            Assert.Equal(0f, combat.DamageTaken);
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

            a.TryGetStateMachine(out var sm);
            Assert.Equal(sm.GetStateId(GameAgentStateMachine.RespawnMoveId), sm.CurrentStateId);
            Assert.Equal(Vector3.zero, a.GetPosition());
            Assert.Equal(0f, combat.DamageTaken);
            Assert.False(a.pleaseRespawn);
            Assert.False(mode.Done(null, game));

            game.stockindex.SetStock(1, 0);
            mode.UpdateMode(null, game);
            Assert.True(mode.Done(null, game));
        }
    }
}

// The data of the test fighter and of the plain prop (the item and the ball), in their plainest working form: the
// movesets written with BulkSerialize, the attack props, the data floats, and the CPU's moveset and tactics.
using System.Collections.Generic;
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;
using Moves = Melvorio.GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves;

namespace Host
{
    public static class FighterData
    {
        // The standard moves the fighter's GameAgentStandardInput enters, and their states.
        public static readonly (Moves move, string state)[] MoveStates =
        {
            (Moves.AttackMid, "attack"), (Moves.AttackUp, "attack"), (Moves.AttackDown, "attack"),
            (Moves.AirAtkMid, "attack"), (Moves.AirAtkUp, "attack"), (Moves.AirAtkDown, "attack"),
            (Moves.Jump, "jump"), (Moves.Grab, "Grab"),
            (Moves.StrongMid, "strong"), (Moves.StrongUp, "strong"), (Moves.StrongDown, "strong"),
            (Moves.AirStrMid, "strongair"), (Moves.AirStrUp, "strongair"), (Moves.AirStrDown, "strongair"),
            (Moves.SpecialMid, "special"), (Moves.SpecialUp, "special"), (Moves.SpecialDown, "special"),
            (Moves.AirJump, "airjump"), (Moves.AirDash, "airdash"),
        };

        // What the fighter may do in the air: the air attack, the air strong and the special.
        static readonly Moves[] AirMoves =
        {
            Moves.AirAtk, Moves.AirAtkMid, Moves.AirAtkUp, Moves.AirAtkDown, Moves.AirStr, Moves.AirStrMid, Moves.AirStrUp,
            Moves.AirStrDown, Moves.Special, Moves.SpecialMid, Moves.SpecialUp, Moves.SpecialDown,
        };

        // The same, with the air jump and the air dash, which a jump or fall opens once the press that led to it has
        // left the input assist's frames, so that the press isn't read again.
        static readonly Moves[] AirMovesAndJumps = new List<Moves>(AirMoves) { Moves.AirJump, Moves.AirDash }.ToArray();

        static readonly string[] DieMoves =
        {
            GameAgentStateMachine.DieTopMoveID, GameAgentStateMachine.DieLeftMoveID, GameAgentStateMachine.DieRightMoveID,
            GameAgentStateMachine.DieBottomMoveID, GameAgentStateMachine.DieBoxMoveID,
        };

        // The fighter: entrance → idle; idle walks (the movement reads the stick), turns to the stick, opens the
        // attack, strong, special, jump and grab, refills the air jump and air dash, and shields while defend is
        // held (BlockCC times the shield from the press); the attack's and the strong's hitboxes, the special that
        // throws the projectile of the "special" bank, the jump that opens the air moves, the air jump and the air
        // dash (AirDashCC reads the stick), the grab, the hold that throws on attack (or by itself), being held (jump
        // escapes), hitstun and launch for the stun frames the combat wrote, then a tumble while still in the air
        // (TechingCC opens the tech window, and landing with defend pressed in it techs, else the fighter is down and
        // gets up; a CPU knows it is launched, to tech and DI), the ledge that idle and the air states reach for (the
        // stage hands it over; up or forward climbs on, down or back lets go), and the KO states, which lose the
        // stock, stop the fighter and ask the mode to respawn it.
        public static TextAsset FighterMoveset()
        {
            var states = new List<(string, AgentState)>
            {
                ("entrance", Move((0, Hurtboxes(HurtBox.HurtType.Normal)), (30, Go("idle")))),
                ("idle", Move((0, Hurtboxes(HurtBox.HurtType.Normal)), (0, new SAEndAttack()),
                    (0, Open(Moves.Attack, Moves.AttackMid, Moves.AttackUp, Moves.AttackDown, Moves.Jump, Moves.Grab,
                        Moves.Strong, Moves.StrongMid, Moves.StrongUp, Moves.StrongDown, Moves.Special, Moves.SpecialMid, Moves.SpecialUp, Moves.SpecialDown)),
                    (0, Set(new FSJumps { attr = FSJumps.Attributes.totalAirJumpsLeft }, 9f)),
                    (0, Set(new FSJumps { attr = FSJumps.Attributes.totalAirDashesLeft }, 9f)),
                    (0, Every(Set(new FSMovement { attr = FSMovement.Attributes.direction }, new FSInput { input = FSInput.CheckInput.ctrlXRaw }))),
                    (0, Every(When(FSInput.CheckInput.defend, CheckThing.CheckWay.Larger, Go("Block")))),
                    (0, new SAOnLeaveEdge { action = Go("fall") }), (0, GrabEdges()))),
                ("jump", Move((0, new SAJump { jumpid = "jump", jump = new HoldJump { height = Fs(3.5f), autoHoldFrames = Fs(8f), yVelMaxOnRelease = Fs(4f) } }),
                    (0, Open(AirMoves)), (4, Open(AirMovesAndJumps)), (0, new SAOnLand { action = Go("idle") }), (0, GrabEdges()))),
                ("fall", Move((0, Open(AirMoves)), (4, Open(AirMovesAndJumps)), (0, new SAOnLand { action = Go("idle") }), (0, GrabEdges()))),
                // The air jump rises by the air jumps left (none: it doesn't rise) and spends one.
                ("airjump", Move((0, new SAJump { jumpid = "airjump", jump = new HoldJump
                    {
                        height = Fs(new FSFunc { func = FSFunc.Func.Multiply, a = Fs(3f), b = Fs(new FSJumps { attr = FSJumps.Attributes.totalAirJumpsLeft }) }),
                        autoHoldFrames = Fs(8f), yVelMaxOnRelease = Fs(4f),
                    } }),
                    (0, Set(new FSJumps { attr = FSJumps.Attributes.totalAirJumpsLeft }, 0f)),
                    (0, Open(new List<Moves>(AirMoves) { Moves.AirDash }.ToArray())), (0, new SAOnLand { action = Go("idle") }), (0, GrabEdges()))),
                // The air dash: with none left it falls on; else AirDashCC puts the stick's direction in scratch 0 and 1,
                // and the dash flies that way.
                ("airdash", Move((0, NoControl()),
                    (0, new SATimedAction { fsc = Fs(new FSFunc { func = FSFunc.Func.Multiply, a = Fs(1000f), b = Fs(new FSJumps { attr = FSJumps.Attributes.totalAirDashesLeft }) }), action = Go("fall") }),
                    (0, new SACustomCall { callid = "airdash_FindFirstDir" }),
                    (1, Set(new FSJumps { attr = FSJumps.Attributes.totalAirDashesLeft }, 0f)),
                    (1, new SAJump { jumpid = "airdash", jump = new AirDashJump
                    {
                        xDir = Fs(new FSScratch { index = 0 }), yDir = Fs(new FSScratch { index = 1 }), speedStart = Fs(16f), speedEnd = Fs(6f),
                        speedUpMult = Fs(1f), speedDownMult = Fs(1f), frames = Fs(10f), redirectFrames = Fs(0f),
                    } }),
                    (0, new SAOnLand { action = Go("idle") }), (0, GrabEdges()), (14, Go("fall")))),
                ("attack", Move((0, NoControl()), (2, new SASetHitboxCount { hitboxes = 1 }), (2, Hitbox("jab", 1f, new Vector3(2.2f, 0f, 0f))),
                    (6, new SAEndAttack()), (18, Go("idle")))),
                ("strong", Move((0, NoControl()), (5, new SASetHitboxCount { hitboxes = 1 }), (5, Hitbox("strong", 1.2f, new Vector3(2.4f, 0f, 0f))),
                    (10, new SAEndAttack()), (30, Go("idle")))),
                ("strongair", Move((0, new SAOnLand { action = Go("idle") }), (4, new SASetHitboxCount { hitboxes = 1 }),
                    (4, Hitbox("strong", 1.2f, new Vector3(2.2f, 0f, 0f))), (10, new SAEndAttack()), (26, Go("fall")))),
                ("special", Move((0, NoControl()), (6, Throw("special", "orb")), (30, Go("idle")))),
                ("Block", Move((0, Hurtboxes(HurtBox.HurtType.Block)), (0, NoControl()), (0, Open(Moves.Grab)),
                    (0, new SACustomCall { callid = "block_setuptimingframes" }),
                    (0, Every(When(FSInput.CheckInput.defend, CheckThing.CheckWay.Less, Go("idle")))))),
                ("Grab", Move((0, Hurtboxes(HurtBox.HurtType.Normal)), (0, NoControl()), (2, new SASetHitboxCount { hitboxes = 1 }),
                    (2, Hitbox("grab", 1f, new Vector3(2.2f, 0f, 0f))), (8, new SAEndAttack()), (24, Go("idle")))),
                // The hold throws by itself after 10 s, past the model viewer's wait of about 7 s in grabbedidle.
                (GameAgentStateMachine.GrabbingMoveId, Move((0, new SAEndAttack()), (0, NoControl()),
                    (10, Every(When(FSInput.CheckInput.attack, CheckThing.CheckWay.Larger, Go("throw")))), (600, Go("throw")))),
                ("throw", Move((0, NoControl()), (0, new SALaunchGrabbed { atkprop = "throw" }), (20, Go("idle")))),
                // Held: grabbed, then grabbedidle, where jump escapes.
                (GameAgentStateMachine.GrabbedMoveId, Move((0, Hurtboxes(HurtBox.HurtType.Normal)), (0, new SAEndAttack()), (0, NoControl()),
                    (10, Go("grabbedidle")))),
                ("grabbedidle", Move((0, NoControl()), (0, Every(When(FSInput.CheckInput.jump, CheckThing.CheckWay.Larger, Go("escape")))), (660, Go("escape")))),
                ("escape", Move((0, new SAGrabNotifyEscape()), (0, NoControl()), (1, Go("idle")))),
                (GameAgentStateMachine.ReboundMoveID, Move((0, new SAEndAttack()), (0, NoControl()), (15, Go("idle")))),
                (GameAgentStateMachine.FlinchMoveID, Move((0, new SAEndAttack()), (0, NoControl()), (0, AfterStun(Go("idle"))))),
                // A launch flies for 15 frames at least, so one without stun can still be teched.
                (GameAgentStateMachine.FlyMoveID, Knockdown((0, Set(new FSData { id = GameRules.Keys.Stun },
                    new FSFunc { func = FSFunc.Func.Max, a = Fs(new FSData { id = GameRules.Keys.Stun }), b = Fs(15f) })),
                    (0, Knockback()), (0, AfterStun(Go("tumble"))))),
                // After the stun, a fighter still in the air tumbles until it lands (one already on the ground stands).
                ("tumble", Knockdown((0, GrabEdges()),
                    (0, new SATimedAction { fsc = Fs(new FSFunc { func = FSFunc.Func.Multiply, a = Fs(1000f), b = Fs(new FSFunc { func = FSFunc.Func.Subtract,
                        a = Fs(1f), b = Fs(new FSMovement { attr = FSMovement.Attributes.grounded }) }) }), action = Go("idle") }))),
                ("tech", Move((0, Hurtboxes(HurtBox.HurtType.Normal)), (0, NoControl()), (0, Set(new FSMovement { attr = FSMovement.Attributes.vel_X }, 0f)),
                    (10, Go("idle")))),
                // Knocked down: it gets up at a press of jump or up, or by itself after a while.
                ("down", Move((0, Hurtboxes(HurtBox.HurtType.Normal)), (0, new SAEndAttack()), (0, NoControl()),
                    (0, Set(new FSMovement { attr = FSMovement.Attributes.vel_X }, 0f)),
                    (10, Every(When(FSInput.CheckInput.jump, CheckThing.CheckWay.Larger, Go("getup")))),
                    (10, Every(When(FSInput.CheckInput.ctrlY, CheckThing.CheckWay.Larger, Go("getup")))), (90, Go("getup")))),
                ("getup", Move((0, Hurtboxes(HurtBox.HurtType.Normal)), (0, NoControl()), (20, Go("idle")))),
                // On the ledge (the stage put it there and keeps the hold while its movement asks for it): up or toward
                // the stage climbs on, down or away lets go.
                (GameAgentStateMachine.GrabEdgeMoveID, Move((0, Hurtboxes(HurtBox.HurtType.Normal)), (0, new SAEndAttack()), (0, NoControl()),
                    (0, Set(new FSJumps { attr = FSJumps.Attributes.totalAirJumpsLeft }, 9f)),
                    (0, Set(new FSJumps { attr = FSJumps.Attributes.totalAirDashesLeft }, 9f)),
                    (6, Every(When(FSInput.CheckInput.ctrlY, CheckThing.CheckWay.Larger, Go("getoff-edge")))),
                    (6, Every(When(FSInput.CheckInput.ctrlX, CheckThing.CheckWay.Larger, Go("getoff-edge")))),
                    (6, Every(When(FSInput.CheckInput.ctrlY, CheckThing.CheckWay.Less, Go("letgo-edge"), -0.5f))),
                    (6, Every(When(FSInput.CheckInput.ctrlX, CheckThing.CheckWay.Less, Go("letgo-edge"), -0.5f))))),
                // The climb: up over the ledge and forward onto the floor.
                ("getoff-edge", Move((0, NoControl()),
                    (0, new SAJump { jumpid = "getoff-edge", jump = new HoldJump { height = Fs(2.5f), autoHoldFrames = Fs(8f), yVelMaxOnRelease = Fs(20f) } }),
                    (0, Set(new FSMovement { attr = FSMovement.Attributes.vel_X }, 6f)),
                    (0, new SAOnLand { action = Go("idle") }), (40, Go("fall")))),
                // Let go: falls, not reaching for the ledge it left until it is past it.
                ("letgo-edge", Move((0, Open(AirMoves)), (4, Open(AirMovesAndJumps)), (0, new SAOnLand { action = Go("idle") }), (20, Go("fall")))),
                (GameAgentStateMachine.RespawnMoveId, Move((0, Hurtboxes(HurtBox.HurtType.Normal)), (0, new SAEndAttack()),
                    (0, Set(new FSCombat { attr = FSCombat.Attributes.respawnInvincibleFrames }, 90f)), (20, Go("idle")))),
            };
            for (int i = 0; i < DieMoves.Length; i++)
            {
                states.Add((DieMoves[i], Move((0, new SAEventKO { ko = (SAEventKO.KO)i }), (0, new SAEndAttack()),
                    (0, Set(new FSMovement { attr = FSMovement.Attributes.disableMovement }, 1f)),
                    (60, Set(new FSAgent { attr = FSAgent.Attributes.pleaseRespawn }, 1f)))));
            }
            return Moveset(states);
        }

        // The prop that items and balls are: it can be grabbed, thrown and hit; launched, it takes the thrower's
        // team and its hitbox hits the others until it lands a hit or its stun runs out.
        public static TextAsset PropMoveset()
        {
            return Moveset(new List<(string, AgentState)>
            {
                (GameAgentStateMachine.OnInitiateKey, Move((0, Go("idle")))),
                ("idle", Move((0, Hurtboxes(HurtBox.HurtType.Normal)), (0, new SAEndAttack()))),
                (GameAgentStateMachine.GrabbedMoveId, Move((0, new SAEndAttack()))),
                (GameAgentStateMachine.FlinchMoveID, Move((0, AfterStun(Go("idle"))))),
                (GameAgentStateMachine.FlyMoveID, Move((0, Knockback()),
                    (0, Set(new FSAgent { attr = FSAgent.Attributes.attackteam }, new FSCombat { attr = FSCombat.Attributes.launchedByTeam })),
                    (0, new SASetHitboxCount { hitboxes = 1 }), (0, Hitbox("prophit", 0.5f, Vector3.zero)),
                    (0, new SAOnHit { action = Go("idle") }), (0, AfterStun(Go("idle"))))),
            });
        }

        // The special's projectile: from its first frame (the thrower has turned it then) it flies straight ahead,
        // turned along its flight by ProjectileCC, its hitbox on, and is gone when it hits or after a second.
        public static TextAsset ProjectileMoveset()
        {
            return Moveset(new List<(string, AgentState)>
            {
                (GameAgentStateMachine.OnInitiateKey, Move((0, Go("fly")))),
                ("fly", Move((1, Set(new FSMovement { attr = FSMovement.Attributes.vel_X }, 12f)), (1, Every(new SACustomCall { callid = "proj_rotation" })),
                    (1, new SASetHitboxCount { hitboxes = 1 }), (1, Hitbox("orb", 0.5f, Vector3.zero)),
                    (1, new SAOnHit { action = Set(new FSAgent { attr = FSAgent.Attributes.destroyAfterFrame }, 1f) }),
                    (60, Set(new FSAgent { attr = FSAgent.Attributes.destroyAfterFrame }, 1f)))),
            });
        }

        // The ball's layer over the prop: past a blastzone it asks the sports mode to put it back.
        public static TextAsset BallLayer()
        {
            var states = new List<(string, AgentState)>();
            foreach (var die in DieMoves)
            {
                states.Add((die, Move((0, Set(new FSSports { attr = FSSports.Attributes.respawnBall }, 1f)), (1, Go("idle")))));
            }
            return Moveset(states);
        }

        public static AtkPropBank AttackProps()
        {
            var bank = ScriptableObject.CreateInstance<AtkPropBank>();
            bank.props = new[]
            {
                new AtkPropBank.IdProp { id = "jab", prop = new AtkProp { dmg = 8f, angle = 45f, knockback = 40f, kbgain = 100f, launcher = true, stun = 20 } },
                new AtkPropBank.IdProp { id = "grab", prop = new AtkProp { type = AtkProp.AtkType.Grab } },
                new AtkPropBank.IdProp { id = "throw", prop = new AtkProp { dmg = 6f, angle = 20f, knockback = 50f, kbgain = 100f, launcher = true, stun = 40 } },
                new AtkPropBank.IdProp { id = "strong", prop = new AtkProp { dmg = 15f, angle = 40f, knockback = 60f, kbgain = 120f, launcher = true, stun = 30 } },
                new AtkPropBank.IdProp { id = "orb", prop = new AtkProp { dmg = 5f, angle = 30f, knockback = 20f, kbgain = 60f, launcher = true, stun = 15 } },
                new AtkPropBank.IdProp { id = "prophit", prop = new AtkProp { dmg = 10f, angle = 45f, knockback = 50f, kbgain = 100f, launcher = true, stun = 20 } },
            };
            return bank;
        }

        // The timer of the tech window that TechingCC opens and CTCheckTech reads.
        public const string TechTimer = "tech";

        // The hitstun frames that GameAgentCombat writes and the hitstun and launch states read; the tech timer.
        public static AgentDataLayer DataFloats()
        {
            var data = ScriptableObject.CreateInstance<AgentDataLayer>();
            data.floatData = new[] { new AgentDataLayer.FloatData { id = GameRules.Keys.Stun } };
            data.timerData = new[] { new AgentDataLayer.TimerData { id = TechTimer } };
            return data;
        }

        // What the CPU may do: the attack and the strong on the ground and in the air, the special, whose projectile
        // reaches far ahead, and the grab (attack with defend, as the keyboard's grab macro presses them), each with
        // the box it reaches from the fighter's centre (left, bottom, right, top).
        public static CPUMovesetData CPUMoves()
        {
            var moves = ScriptableObject.CreateInstance<CPUMovesetData>();
            moves.characterHeight = 2f;
            moves.characterWidth = 1f;
            moves.characterCenterHeight = 1f;
            var reach = new Vector4(1.2f, -1f, 3.2f, 1f);
            moves._moves = new List<CPUMovesetData._Move>
            {
                CPUMove("jab", Moves.AttackMid, reach, new[] { CPUMovesetData.Tag.Normal, CPUMovesetData.Tag.Fast, CPUMovesetData.Tag.Grounded },
                    new CPUMovesetData._Move.Input { attack = true }, new CPUMovesetData._Move.Input { atFrame = 18 }),
                CPUMove("air", Moves.AirAtkMid, reach, new[] { CPUMovesetData.Tag.Normal, CPUMovesetData.Tag.Aerial },
                    new CPUMovesetData._Move.Input { attack = true }, new CPUMovesetData._Move.Input { atFrame = 18 }),
                CPUMove("strong", Moves.StrongMid, reach, new[] { CPUMovesetData.Tag.Kill, CPUMovesetData.Tag.Grounded },
                    new CPUMovesetData._Move.Input { strong = true }, new CPUMovesetData._Move.Input { atFrame = 30 }),
                CPUMove("airstrong", Moves.AirStrMid, reach, new[] { CPUMovesetData.Tag.Kill, CPUMovesetData.Tag.Aerial },
                    new CPUMovesetData._Move.Input { strong = true }, new CPUMovesetData._Move.Input { atFrame = 26 }),
                CPUMove("special", Moves.SpecialMid, new Vector4(1.5f, -0.5f, 12f, 0.5f), new[] { CPUMovesetData.Tag.Projectile, CPUMovesetData.Tag.Grounded },
                    new CPUMovesetData._Move.Input { special = true }, new CPUMovesetData._Move.Input { atFrame = 30 }),
                CPUMove("grab", Moves.Grab, reach, new[] { CPUMovesetData.Tag.Grab, CPUMovesetData.Tag.Grounded },
                    new CPUMovesetData._Move.Input { defend = true, attack = true }, new CPUMovesetData._Move.Input { atFrame = 24 }),
            };
            return moves;
        }

        // The tactics of every CPU level (Resources "cpustandardtactics"): all on.
        public static CPUStandardTactics Tactics()
        {
            var tactics = ScriptableObject.CreateInstance<CPUStandardTactics>();
            MenuScene.Set(tactics, "levelTactics", new[] { ScriptableObject.CreateInstance<CPUTactics>() });
            return tactics;
        }

        static CPUMovesetData._Move CPUMove(string id, Moves move, Vector4 reach, CPUMovesetData.Tag[] tags, params CPUMovesetData._Move.Input[] inputs)
        {
            return new CPUMovesetData._Move
            {
                comment = id, repeatPreventionId = id, standardMove = move, hitboxStartup = 2, attackArea = reach, attackSend = new Vector2(1f, 1f),
                tags = new List<CPUMovesetData.Tag>(tags), inputs = new List<CPUMovesetData._Move.Input>(inputs),
                fromStates = new List<CPUMovesetData._Move.FromState>(), dataRequisites = new List<CPUMovesetData._Move.DataRequisite>(),
            };
        }

        static TextAsset Moveset(List<(string id, AgentState state)> states)
        {
            var w = new Writer();
            w.AddInt(states.Count);
            foreach (var (id, state) in states)
            {
                new GameAgentStateMachine.IdState { id = id, state = state }.WriteSerial(w);
            }
            return new TextAsset(w.GetString());
        }

        // A move: its actions, each at a frame counted from entering it (0: on entry).
        static AgentState Move(params (float frame, StateAction action)[] timeline)
        {
            var s = new AgentState { timeline = new AgentState.TimedAction[timeline.Length] };
            for (int i = 0; i < timeline.Length; i++)
            {
                s.timeline[i] = new AgentState.TimedAction { frame = timeline[i].frame, action = timeline[i].action };
            }
            return s;
        }

        static FloatSourceContainer Fs(FloatSource fs)
        {
            return new FloatSourceContainer(fs);
        }

        static FloatSourceContainer Fs(float value)
        {
            return new FloatSourceContainer(new FloatSource(value));
        }

        static StateAction Go(string state)
        {
            return new SAStateCancel { toState = state };
        }

        static StateAction Set(FloatSource target, FloatSource value)
        {
            return new SASetFloat { target = Fs(target), value = Fs(value) };
        }

        static StateAction Set(FloatSource target, float value)
        {
            return Set(target, new FloatSource(value));
        }

        static StateAction NoControl()
        {
            return Set(new FSMovement { attr = FSMovement.Attributes.allowCtrl }, 0f);
        }

        // Runs the action every frame until the state is left.
        static StateAction Every(StateAction action)
        {
            return new SAActiveAction { fsc = Fs(0f), a = action };
        }

        static StateAction When(FSInput.CheckInput input, CheckThing.CheckWay way, StateAction action, float value = 0.5f)
        {
            return new SACheckThing { ct = new CTInput { input = input, way = way, value = value }, action = action };
        }

        // Reaches for a ledge (within the reach of the fighter's movement config), which the stage then hands it.
        static StateAction GrabEdges()
        {
            return Set(new FSMovement { attr = FSMovement.Attributes.grabEdge }, 1f);
        }

        // The launch and the tumble, beside their own actions: no control, the tech window (TechingCC), landing in a
        // tech with defend pressed in it, else down; a CPU knows it is launched, to tech and DI.
        static AgentState Knockdown(params (float frame, StateAction action)[] own)
        {
            var timeline = new List<(float, StateAction)> { (0, new SAEndAttack()), (0, NoControl()) };
            timeline.AddRange(own);
            timeline.AddRange(new (float, StateAction)[]
            {
                (0, new SACustomCall { callid = "tech_windowbegin" }), (0, new SACustomCall { callid = "tech_beginlockoutcheck" }),
                (0, new SAOnLand { action = new SACheckThing { ct = new CTCheckTech { techTimerID = TechTimer }, action = Go("tech"), Else = true, elseAction = Go("down") } }),
                (0, Set(new FSCPUHelp { attr = FSCPUHelp.Attributes.Launched }, 1f)),
                (0, new SAOnCancel { id = "launched", action = Set(new FSCPUHelp { attr = FSCPUHelp.Attributes.Launched }, 0f) }),
            });
            return Move(timeline.ToArray());
        }

        static StateAction AfterStun(StateAction action)
        {
            return new SATimedAction { fsc = Fs(new FSData { id = GameRules.Keys.Stun }), action = action };
        }

        static StateAction Open(params Moves[] moves)
        {
            var cfg = new GameAgentStandardInput.StandardInputTrigger.Config();
            foreach (var m in moves)
            {
                cfg.moves |= 1 << (int)m;
            }
            return new SAStandardInput { cfg = cfg };
        }

        // Spawns the bank's agent at the body, a little ahead, on the thrower's player, teams and facing.
        static StateAction Throw(string bank, string id)
        {
            return new SASpawnAgent2
            {
                bank = bank, id = id, bone = "body", worldoffset = new Vector3(1f, 0f, 0f), exactSpawn = true,
                setPlayerIndex = true, setAttackTeam = true, setDefendTeam = true, setDirection = true,
                playerIndex = Fs(new FSAgent { attr = FSAgent.Attributes.playerIndex }), attackTeam = Fs(new FSAgent { attr = FSAgent.Attributes.attackteam }),
                defendTeam = Fs(new FSAgent { attr = FSAgent.Attributes.defendteam }), direction = Fs(new FSMovement { attr = FSMovement.Attributes.direction }),
                spawnedAgentDataSetValue = Fs(0f), resultOrderAdded = Fs(0f), projectileLevel = Fs(0f), redirectX = Fs(0f), redirectY = Fs(0f),
            };
        }

        static StateAction Hurtboxes(HurtBox.HurtType type)
        {
            return new SASetupHurtboxes { hss = new HurtSetSetup { hurtbones = new[] { new HurtSetSetup.HurtBone { bone_a = "body", type = type, radius = 0.6f } } } };
        }

        static StateAction Hitbox(string prop, float radius, Vector3 forward)
        {
            return new SAConfigHitbox { hitbox = 0, prop = prop, bone = "body", radius = radius, worldoffset = forward };
        }

        // The launch: flies along the direction and distance the combat worked out, for the stun frames.
        static StateAction Knockback()
        {
            return new SAJump
            {
                jumpid = "kb",
                jump = new KnockbackJump
                {
                    xDir = Fs(new FSCombat { attr = FSCombat.Attributes.lastRedirectX }),
                    yDir = Fs(new FSCombat { attr = FSCombat.Attributes.lastRedirectY }),
                    launchDist = Fs(new FSOnHit { param = FSOnHit.OnHitParam.hurtknockback }),
                    frames = Fs(new FSData { id = GameRules.Keys.Stun }),
                    diType = Fs(0f),
                    diAngleIn = Fs(0f),
                    diAngleOut = Fs(0f),
                },
            };
        }
    }
}

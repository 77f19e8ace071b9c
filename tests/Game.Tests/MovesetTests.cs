/*
 * Checks that movesets written with BulkSerialize's Writer read back through GameParse into states
 * that write out to the same text, that later layers replace states by id, that an unknown action
 * tag is logged without stopping the read, and that a state machine fires timeline actions at
 * their frames. State builds an IdState from timed actions, Layer writes a state count and then
 * each state's own serial form, and Read wraps each string in a TextAsset and parses the layers in
 * order.
 */
using System.Collections.Generic;
using System.Reflection;
using Melvorio;
using Melvorio.BulkSerialize;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Game.Tests
{
    // The moveset language: states of StateActions, FloatSources, CheckThings, ObjectSources and Jumps,
    // written as BulkSerialize text and read back through GameParse and the ReadSerial dispatchers.
    public class MovesetTests
    {
        /// <summary>
        /// Wraps a FloatSource in the container that every float field takes.
        /// </summary>
        static FloatSourceContainer C(FloatSource fs) => new FloatSourceContainer(fs);

        /// <summary>
        /// The same writer builds the input text and writes the parsed states back for comparison.
        /// </summary>
        static string Layer(params GameAgentStateMachine.IdState[] states)
        {
            var w = new Writer();
            w.AddInt(states.Length);
            foreach (var s in states)
                s.WriteSerial(w);
            return w.GetString();
        }

        static GameAgentStateMachine.IdState State(string id, params (float frame, StateAction action)[] timeline)
        {
            var st = new AgentState { timeline = new AgentState.TimedAction[timeline.Length] };
            for (int i = 0; i < timeline.Length; i++)
                st.timeline[i] = new AgentState.TimedAction { frame = timeline[i].frame, action = timeline[i].action };
            // Each state gets a tag from its id, so tags go through the round trip too.
            return new GameAgentStateMachine.IdState { id = id, tags = new List<string> { id + "-tag" }, state = st };
        }

        static GameAgentStateMachine.IdState[] Read(params string[] layers)
        {
            var assets = new TextAsset[layers.Length];
            for (int i = 0; i < layers.Length; i++)
                assets[i] = new TextAsset(layers[i]);
            return GameParse.ReadSerialMovesetPreloaded(assets);
        }

        [Fact]
        public void AMovesetWrittenWithWriterReadsBackTheSameThroughTheDispatchers()
        {
            // Nests most kinds of action, float source, check, jump and object source, so one
            // comparison covers their readers.
            var jab = State("jab",
                (0f, new SAActiveAction
                {
                    fsc = C(new FSFunc { func = FSFunc.Func.Add, a = C(new FSScratch { index = 2 }), b = C(new FSRandom { min = C(new FloatSource(1f)), max = C(new FSSpeed { attr = FSSpeed.Attributes.moveSpeed }) }) }),
                    phase = GameAgentStateMachine.Phase.PostAnimUpd,
                    id = "spin",
                    a = new SADeactivateAction { index = 1, id = "x" }
                }),
                (3f, new SACheckThing
                {
                    ct = new CTInput { input = FSInput.CheckInput.jump, way = CheckThing.CheckWay.EOLarger, value = 1f },
                    action = new SAJump
                    {
                        jumpid = "hop",
                        jump = new HoldJump { height = C(new FSJumps { attr = FSJumps.Attributes.totalAirJumpsLeft }), autoHoldFrames = C(new FSLag { attr = FSLag.Attributes.moveLag }), yVelMaxOnRelease = C(new FSCPUHelp { attr = FSCPUHelp.Attributes.DoingAttackUp }) }
                    },
                    Else = true,
                    elseAction = new SAOrderSensitive
                    {
                        actions = new StateAction[]
                        {
                            new SATimedAction { fsc = C(new FSColors { id = "flash", permanent = true }), repeat = true, action = new SAProxyMove { moveId = "idle" } },
                            new SAFastForwardState { frames = C(new FSEffects { attr = FSEffects.Attributes.localFXOn, id = "glow" }) },
                            new SASampleAnim(),
                            new SAEndGrab()
                        }
                    }
                }),
                (5.5f, new SACheckThing { ct = new CTCheckTech { techTimerID = "tech" }, action = new SAJump { jumpid = "none", jump = new Jump() } }),
                (7f, new SASpawnAgent
                {
                    bank = "b",
                    id = "orb",
                    gmo = new SAGUAMessageObject
                    {
                        keys = new[] { "aim", "power" },
                        values = new[] { new ObjectSourceContainer(new OSVector2 { x = C(new FloatSource(2f)), y = C(new FSScratch { index = 1 }) }), new ObjectSourceContainer(new OSFloat { fsc = C(new FloatSource(0.25f)) }) }
                    }
                }));
            string text = Layer(jab, State("idle"));

            // A second agent loading the same layer gets a fresh reader: the first one is used up.
            var layer = new[] { new TextAsset(text) };
            // The first read's result is discarded; the second shows that the same TextAsset reads
            // fully again.
            GameParse.ReadSerialMovesetPreloaded(layer);
            var states = GameParse.ReadSerialMovesetPreloaded(layer);

            // Writing the parsed states gives identical text, so every field survived the round
            // trip.
            Assert.Equal(text, Layer(states));
            Assert.Equal(new[] { "jab", "idle" }, new[] { states[0].id, states[1].id });
            var check = Assert.IsType<SACheckThing>(states[0].state.timeline[1].action);
            Assert.IsType<HoldJump>(Assert.IsType<SAJump>(check.action).jump);
            // A fractional frame such as 5.5 is kept exactly.
            Assert.Equal(5.5f, states[0].state.timeline[2].frame);
        }

        [Fact]
        public void ALaterLayerReplacesAStateByIdAndAddsNewOnes()
        {
            string baseLayer = Layer(State("idle"), State("jab", (1f, new SADeactivateAction { id = "old" })));
            string overLayer = Layer(State("jab", (2f, new SADeactivateAction { id = "new" })), State("taunt"));

            // The empty middle layer adds nothing; jab is replaced at its base position, index 1,
            // and taunt is appended after it.
            var states = Read(baseLayer, "", overLayer);

            Assert.Equal(new[] { "idle", "jab", "taunt" }, System.Array.ConvertAll(states, s => s.id));
            Assert.Equal("new", Assert.IsType<SADeactivateAction>(states[1].state.timeline[0].action).id);
        }

        [Fact]
        public void AnUnknownTagIsLoggedAndReadAsAnEmptyActionSoTheRestStillReads()
        {
            // Written by hand as one state "odd" with two timeline entries: at frame 1 an action
            // with tag 999, which no reader knows, then at frame 2 a real SADeactivateAction.
            var w = new Writer();
            w.AddInt(1);
            w.AddInt(0);
            w.AddString("odd");
            w.AddInt(0);
            w.AddInt(0);
            w.AddInt(2);
            w.AddFloat(1f);
            w.AddInt(999);
            w.AddInt(0);
            w.AddFloat(2f);
            new SADeactivateAction { index = 3, id = "after" }.WriteSerial(w);
            var errors = new List<string>();
            Application.LogCallback log = (msg, trace, type) => { if (type == LogType.Error) errors.Add(msg); };
            Application.logMessageReceivedThreaded += log;
            GameAgentStateMachine.IdState[] states;
            try
            {
                states = Read(w.GetString());
            }
            finally
            {
                Application.logMessageReceivedThreaded -= log;
            }

            var timeline = states[0].state.timeline;
            // An exact type check: the plain StateAction, not any subclass.
            Assert.Equal(typeof(StateAction), timeline[0].action.GetType());
            Assert.Equal("after", Assert.IsType<SADeactivateAction>(timeline[1].action).id);
            Assert.Contains(errors, e => e.Contains("999"));
        }

        [Fact]
        public void AStateRunsItsTimelineActionsAtTheirFrames()
        {
            Player.Reset();
            var game = new GameObject("game").AddComponent<GameInstance>();
            var go = new GameObject("fighter");
            var agent = go.AddComponent<GameAgent>();
            var sm = go.AddComponent<GameAgentStateMachine>();
            StateAction Spin() => new SAActiveAction { fsc = C(new FloatSource(-1f)), id = "spin", a = new StateAction() };
            string text = Layer(State("idle"), State("spin", (0f, Spin()), (2f, Spin()), (3.5f, Spin())));
            // Sets the private layer list through reflection before Initiate, so the agent loads
            // this text.
            typeof(GameAgentStateMachine).GetField("stateLayers", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(sm, new[] { new TextAsset(text) });
            agent.AssignContext(game);
            agent.Initiate();

            // Starts spin at frame 0, where its first action fires at once.
            sm.CancelToState(sm.GetStateId("spin"));
            var active = new List<string> { sm.GetInspectStats() };
            // Each step advances the agent by one frame.
            for (int i = 0; i < 4; i++)
            {
                agent.UpdateDT(1f);
                agent.UpdateState();
                active.Add(sm.GetInspectStats());
            }

            Assert.Equal(4f, sm.CurrentStateFrame);
            // The first line of the stats is "ActiveActions: n". Actions stay active, so the count
            // grows as frames pass: 1 at frame 0, still 1 at frame 1, 2 at frame 2 and frame 3,
            // and 3 at frame 4, once 3.5 has passed.
            Assert.Equal(new[] { 1, 1, 2, 2, 3 }, active.ConvertAll(s => int.Parse(s.Split('\n')[0].Substring("ActiveActions: ".Length))));
        }
    }
}

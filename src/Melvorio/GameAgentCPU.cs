/*
 * Runs a computer-controlled fighter one frame at a time. Each UpdateCPU call takes a snapshot of
 * the agent, its surroundings and the stage boxes around it. priorityApproach then turns the
 * current Priorities (a target plus an ApproachStyle) into one ComputerController.State, which
 * goes to the controller and is kept as prevInput so the next frame can tell a fresh press from a
 * held one. Consider* methods switch styles and retarget on a countdown. Execute* methods choose
 * between defending, starting a move ranked by FindPotentialMoves, and calling Navigate toward a
 * box clamped onto the stage. A started move is replayed over later frames by RunCurrentMove, and
 * counters such as jumpFrames carry presses across frames through InfluenceInput. PrepareCPU must
 * run before any of this.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Per-agent CPU brain. It only acts when PrepareCPU found a ComputerController. All scoring,
    /// targeting and repeat-prevention buffers live on the instance, so several CPUs in one match
    /// keep separate state. Other instances read this one's help flags through TryGetCPU when they
    /// judge it as a target or as an attacker.
    /// </summary>
    public class GameAgentCPU : AttachedGameAgent
    {
        #region Properties

        /// <summary>
        /// Boxes collected during the current UpdateCPU for OnDrawGizmos: targets, destinations
        /// before and after clamping, and platforms. The list is cleared at the start of each
        /// UpdateCPU, so only the latest frame's boxes are drawn.
        /// </summary>
        private List<AABB2D> dbgRects = new List<AABB2D>();

        /// <summary>
        /// Situation flags for this agent. This class reads Launched, AntiHang, AntiDown, AntiBlock
        /// and Helpless to choose overrides. Other GameAgentCPU instances read AntiMixup, AntiHang,
        /// Launched and the Doing* flags to score moves and to spot attackers. No method in this
        /// class assigns them.
        /// </summary>
        public CPUHelpInfo help;

        /// <summary>
        /// Index into bmoves.AllMoves of the move being replayed, or -1 when none. While it is 0 or
        /// more, priorityApproach hands control to RunCurrentMove instead of choosing anew. Only
        /// the launched, hanging and downed overrides cancel it early.
        /// </summary>
        private int runningMove = -1;
        /// <summary>
        /// Vector from the ball (or from this agent while it holds the ball) to the aim point of
        /// the chosen goal. ExecuteSportsApproach and ExecuteHoldingApproach write it; the ball
        /// scoring in FindPotentialMoves reads it. Those writers must therefore run before the
        /// scoring, which they do, since they call into it afterwards.
        /// </summary>
        private Vector2 fromBallToGoal = Vector2.zero;
        /// <summary>
        /// Index into context.cpuinfo.goals of that goal, -1 when none was found. The ball scoring
        /// skips its goal-line checks while it is -1.
        /// </summary>
        private int targetGoal = -1;

        /// <summary>
        /// Sets move gates (skillgate), reaction windows, delays and random chances throughout.
        /// randomMovesBySkillLevel has entries for levels 0 to 9. The field is not serialized, so
        /// it starts at 1 unless code assigns it.
        /// </summary>
        [System.NonSerialized]
        public int skillLevel = 1;

        #endregion

        #region Execution

        /// <summary>
        /// Draws each debug box in turn, starting red and shifting the hue by 0.2 per box, so
        /// overlapping boxes can be told apart. The hue wraps through % 1, so the sixth box comes
        /// back to about red.
        /// </summary>
        private void OnDrawGizmos()
        {
            var col = Color.red;
            int boxCt = dbgRects.Count;
            for (int i = 0; i < boxCt; ++i)
            {
                var r = dbgRects[i];
                GizmosUtility.DrawBox(r.topl, r.botr, col, true);
                Color.RGBToHSV(col, out float h, out float s, out float v);
                // Hue 0 becomes 0.2, 0.4, 0.6, 0.8 and then about 0 again; saturation and value
                // are kept.
                h = (h + 0.2f) % 1f;
                col = Color.HSVToRGB(h, s, v);
            }
        }

        #endregion

        #region Controller Interface

        /// <summary>
        /// Counts down one tick per call and reports when the countdown has run out. Callers put it
        /// first in an ||, so the tick is spent on every Consider call, even when the other operand
        /// would already force a retarget.
        /// </summary>
        private bool ShouldUpdatePriority()
        {
            --nextPrioUpdate;
            return nextPrioUpdate <= 0;
        }

        /// <summary>
        /// Sets the countdown to the minimum plus a value from nongame_random.Select(random), so
        /// retargets do not land on a fixed beat. SetNextPrioUpdate(120, 120) waits at least 120
        /// Consider calls.
        /// </summary>
        private void SetNextPrioUpdate(int minimum, int random)
        {
            nextPrioUpdate = minimum + context.nongame_random.Select(random);
        }

        /// <summary>
        /// Bit set of allowed CPU behaviours, edited in the inspector. The bits are inverted: a
        /// clear bit means the tactic is on. So t = 0, which is also the default struct, enables
        /// every tactic.
        /// </summary>
        [System.Serializable]
        public struct Tactics
        {
            /// <summary>
            /// An unsigned 1, so shifted masks stay uint and ~ on them clears exactly one bit.
            /// </summary>
            public const uint
                one = 1u;
            /// <summary>
            /// The raw bits are hidden in the inspector; EditDraw edits them through the named
            /// properties instead.
            /// </summary>
            [HideInInspector]
            public uint t;

            /// <summary>
            /// True when the bit is 0. Example: t = 5 (bits 0 and 2 set) reads AirDash false,
            /// FastAttacks true and SlowAttacks false.
            /// </summary>
            private bool GetBit(int bit) { return (t & (one << bit)) == 0; }
            /// <summary>
            /// Clears the bit, then ORs in set shifted into place. The setters pass 0 for enabled
            /// and 1 for disabled, and any other set value would touch neighbouring bits. Example:
            /// t = 0 and AirDash = false gives t = 1.
            /// </summary>
            private void SetBit(int bit, uint set) { t = (t & ~(one << bit)) | (set << bit); }

            /// <summary>
            /// Each property owns one bit, 0 through 11. A new tactic needs a free bit below 32,
            /// because t is a uint.
            /// </summary>
            public bool AirDash { get { return GetBit(0); } set { SetBit(0, value ? 0u : 1u); } }
            public bool FastAttacks { get { return GetBit(1); } set { SetBit(1, value ? 0u : 1u); } }
            public bool SlowAttacks { get { return GetBit(2); } set { SetBit(2, value ? 0u : 1u); } }
            public bool WeakAttacks { get { return GetBit(3); } set { SetBit(3, value ? 0u : 1u); } }
            public bool StrongAttacks { get { return GetBit(4); } set { SetBit(4, value ? 0u : 1u); } }
            public bool ProjectileAttacks { get { return GetBit(5); } set { SetBit(5, value ? 0u : 1u); } }
            public bool AvoidHittingTeamMates { get { return GetBit(6); } set { SetBit(6, value ? 0u : 1u); } }
            public bool Blocking { get { return GetBit(7); } set { SetBit(7, value ? 0u : 1u); } }
            public bool DI { get { return GetBit(8); } set { SetBit(8, value ? 0u : 1u); } }
            public bool Teching { get { return GetBit(9); } set { SetBit(9, value ? 0u : 1u); } }
            public bool Grabs { get { return GetBit(10); } set { SetBit(10, value ? 0u : 1u); } }
            public bool HuntLaunched { get { return GetBit(11); } set { SetBit(11, value ? 0u : 1u); } }

            /// <summary>
            /// Draws one row per tactic inside a boxed vertical group. An anonymous method in a
            /// struct cannot use this, so the value is copied into pop, the delegates edit the
            /// copy, and the copy is written back at the end.
            /// </summary>
            public void EditDraw(EditDrawer ed)
            {
                var pop = this;
                GUILayout.Label("Toggle available tactics for a CPU player");
                ed.Vertical(0f, delegate (Rect r)
                {
                    ed.DrawCustomBox(r);
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.AirDash = Toggle(pop.AirDash, "Air Dashes");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.FastAttacks = Toggle(pop.FastAttacks, "Fast Attacks");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.SlowAttacks = Toggle(pop.SlowAttacks, "Slow Attacks");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.WeakAttacks = Toggle(pop.WeakAttacks, "Weak Attacks");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.StrongAttacks = Toggle(pop.StrongAttacks, "Strong Attacks");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.ProjectileAttacks = Toggle(pop.ProjectileAttacks, "Projectile Attacks");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.AvoidHittingTeamMates = Toggle(pop.AvoidHittingTeamMates, "Avoid Hitting Teammates");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.Blocking = Toggle(pop.Blocking, "Blocking");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.DI = Toggle(pop.DI, "DI");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.Teching = Toggle(pop.Teching, "Teching");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.Grabs = Toggle(pop.Grabs, "Grabs");
                    });
                    ed.Horizontal(0f, delegate (Rect rr)
                    {
                        pop.HuntLaunched = Toggle(pop.HuntLaunched, "Hunt Launched Player");
                    });
                });
                // Without this assignment, every toggle change made above would be lost with the
                // local copy.
                this = pop;
            }

            /// <summary>
            /// Lays out one row in the current horizontal group: a 4-pixel gap, an unlabeled
            /// toggle, the label, and flexible space that keeps the row left-aligned. It returns
            /// the toggle's value for the caller to store.
            /// </summary>
            private static bool Toggle(bool tac, string label)
            {
                GUILayout.Space(4);
                tac = GUILayout.Toggle(tac, GUIContent.none);
                GUILayout.Label(label);
                GUILayout.FlexibleSpace();
                return tac;
            }
        }

        /// <summary>
        /// Snapshot of one agent's situation. The Anti* flags mark openings that other CPUs score
        /// moves against. Helpless and Launched drive this agent's own overrides. The Doing* flags
        /// let InterruptWithDefense treat a nearby agent as attacking before its hitbox appears.
        /// </summary>
        public struct CPUHelpInfo
        {
            public bool AntiMixup;
            public bool AntiHang;
            public bool AntiBlock;
            public bool AntiDown;
            public bool AntiVulnerable;
            public bool AntiStun;
            public bool QuirkOpportunity;

            public bool Dead;
            public bool Helpless;
            public bool Launched;

            public bool DoingAttack;
            public bool DoingStrongAttack;
            public bool DoingSpecialAttack;
            public bool DoingAttackUp;
            public bool DoingAttackMid;
            public bool DoingAttackDown;
        }

        /// <summary>
        /// One candidate DI input tested by ExecuteLaunchedApproach. It holds the stick direction,
        /// the distance from the predicted landing point to the nearest blastzone, and whether the
        /// path from this agent's center to that point meets the stage.
        /// </summary>
        public struct PossibleDI
        {
            public Vector2 input;
            public float distToBlastZone;
            public bool toStage;
        }

        /// <summary>
        /// Current intent: what is targeted, how to approach it, and cached geometry for the
        /// target. targetIndex is the target's order-added index, not a reduced-state index, and is
        /// translated on each refresh. The geometry fields are refreshed by UpdateCurrentTarget.
        /// </summary>
        public struct Priorities
        {
            public ApproachStyle approach;
            public AABB2D target;
            public TargetType ttype;
            public int targetIndex;
            public Vector2 targetCenter;
            public Vector2 toTargetCenter;
            public float toTargetLenSqr;
            /// <summary>
            /// The target's reduced-state entry, used to project its hurtbox or hitbox ahead by a
            /// move's startup. PrepareCPU seeds it with default boxes.
            /// </summary>
            public GameCPUInfo.ReducedAgent targetRA;
            public CPUHelpInfo targetCPU;
        }

        /// <summary>
        /// The values are powers of two, so FindPotentialMoves can test several kinds with one
        /// mask. prio.ttype itself only ever holds a single value.
        /// </summary>
        public enum TargetType
        {
            Nothing = 0,
            Opponent = 1,
            Projectile = 2,
            Item = 4,
            SportsBall = 8,
            SportsGoal = 16,
        }

        /// <summary>
        /// Shared by every Consider and Execute method. PrepareCPU resets it to RecoverPanic with
        /// no target.
        /// </summary>
        private GameAgentCPU.Priorities prio;

        /// <summary>
        /// Selects both the Consider method that runs first each frame and the Execute method that
        /// produces the input. RecoverPanic is the start state and is left only once a box is below
        /// this agent. Reckless skips defense, the stage-safety terms in move scoring, and the
        /// ledge stop in Navigate.
        /// </summary>
        public enum ApproachStyle
        {
            Blank = 0,
            Aggressive = 1,
            Defensive = 2,
            Passive = 3,
            Reckless = 4,
            RecoverPanic = 5,
        }

        // cpu use
        private ComputerController controller;
        /// <summary>
        /// state and input are fetched for every agent. The other components are fetched only for
        /// CPU agents, in PrepareCPU.
        /// </summary>
        private GameAgentStateMachine state;
        private GameAgentStandardInput input;
        private GameAgentJumps jumps;
        private GameAgentCombat combat;
        private GameAgentData data;
        private GameAgentMovement movement;


        // temp to-read per frame cpu
        private GameCPUInfo.ReducedAgent myRA;
        /// <summary>
        /// Per-frame snapshot filled at the top of UpdateCPU. myHurtbox and myRA keep their
        /// previous values on frames when this agent has no reduced-state entry.
        /// </summary>
        private AABB2D myHurtbox;
        private Vector2 myPos;
        private Vector2 myCenter;
        /// <summary>
        /// Copied from agent.ForwardDir. Its sign turns authored move vectors into world x: each x
        /// component is multiplied by it.
        /// </summary>
        private float myDir;
        /// <summary>
        /// Taken from the movement state each frame. Many branches split on it, because ground and
        /// air use different inputs for the same intent.
        /// </summary>
        private bool meGrounded = false;

        /// <summary>
        /// Countdown, in Consider calls, to the next retarget; see ShouldUpdatePriority.
        /// </summary>
        private int nextPrioUpdate;

        /// <summary>
        /// Progress through the running move, in the units of agent.state_dt, compared against the
        /// move's frame count.
        /// </summary>
        private float runningMoveFrame = 0;
        /// <summary>
        /// Number of further InfluenceInput calls that will keep Jump pressed. Callers only start a
        /// jump while it is 0, so one press lasts 4 or 5 frames and cannot be retriggered mid-hold.
        /// </summary>
        private int jumpFrames = 0;

        /// <summary>
        /// Frame counters that make InfluenceInput overwrite one stick axis with verticalDir or
        /// horizontalDir. A direction chosen once, for an air dash, a drop-through, a throw or grab
        /// mashing, thereby holds over several frames.
        /// </summary>
        private int forceVerticalCtrl = 0;
        private int verticalDir = 0;
        private int forceHorizontalCtrl = 0;
        private int horizontalDir = 0;

        /// <summary>
        /// Calls left before ConsiderDoingAnAttackOnTarget may pick another move. It is set by
        /// SetNextMoveSelectDelay after each pick and counts down only while attacks are
        /// considered.
        /// </summary>
        private int selectMoveDelay = 0;
        /// <summary>
        /// Size of the ring of recent repeatPreventionIds. Each matching slot costs a candidate 40
        /// points, so a move filling all seven slots loses 280.
        /// </summary>
        private const int SelectedMovesRingMax = 7;
        /// <summary>
        /// Caps how many top-ranked hitting moves the random pick draws from, indexed by
        /// skillLevel. Level 1 draws among up to 5 and level 9 among the best 2. Level 0 draws
        /// among none, so it never starts an attack through ConsiderDoingAnAttackOnTarget.
        /// </summary>
        private static readonly int[] randomMovesBySkillLevel = new int[] { 0, 5, 5, 5, 4, 4, 4, 3, 3, 2 };
        private int selectedMovesRingIndex = 0;
        /// <summary>
        /// Ring written by PreventSpam. After PrepareCPU, uint.MaxValue marks an empty slot.
        /// </summary>
        private uint[] selectedMoves;

        #endregion

        #region PreFrame

        /// <summary>
        /// Stage summary rebuilt in UpdateCPU. It records whether a Ground or Platform box spans
        /// this agent horizontally below its feet, the horizontal gap to the nearest reachable edge
        /// ahead and behind, and the height up to the nearest box above. 1000 means nothing was
        /// found.
        /// </summary>
        private bool platformBelow = false;
        private float platformNearestForward = 1000f;
        private float platformNearestBehind = 1000f;
        private float platformNearestAbove = 1000f;

        /// <summary>
        /// Data id of the stun value; UpdateCPU reads it to set curBlocked.
        /// </summary>
        private int dataId_stun;

        /// <summary>
        /// True only when the agent's controls hold a ComputerController. UpdateCPU does nothing
        /// otherwise.
        /// </summary>
        private bool isCpu = false;
        /// <summary>
        /// Current and previous state ids, plus the whole-frame count within the current state.
        /// They decide whether a state-locked move's window is open.
        /// </summary>
        private int curStateId;
        private int prevStateId;
        private int frameOfState = 0;
        private bool hasJump;
        private bool hasDash;
        /// <summary>
        /// The input sent last frame. Many presses require the same button to have been up here, so
        /// the controller sees a new press rather than a held button.
        /// </summary>
        private ComputerController.State prevInput;
        /// <summary>
        /// curBlocked latches true once help.AntiBlock is set and the stun value is positive. It
        /// clears only when AntiBlock is off.
        /// </summary>
        private bool prevBlocked, curBlocked;

        /// <summary>
        /// Authored move list; while it is null, UpdateCPU returns at once. bmoves is its built
        /// form, with lookups by state and by tag.
        /// </summary>
        [SerializeField]
        private CPUMovesetData moveset;
        private CPUMovesetData.BuiltMoveset bmoves;

        /// <summary>
        /// False until UpdateCPU loads the level's tactics. PrepareCPU clears it, so the first
        /// UpdateCPU after PrepareCPU replaces whatever SetTactics stored.
        /// </summary>
        private bool checkedTactics;
        private Tactics tactics;

        public bool IsCPU { get { return isCpu; } }

        /// <summary>
        /// Replaces the tactic bits. A value set before the first UpdateCPU that follows PrepareCPU
        /// is overwritten by UpdateTacticsForLevel.
        /// </summary>
        public void SetTactics(Tactics t)
        {
            tactics = t;
        }

        public MVMovesetData modelViewerData;

        /// <summary>
        /// Must run before UpdateCPU. It caches components and resets intent to RecoverPanic with
        /// no target. It also builds the move lookups and sets up the scoring array and repeat
        /// ring; both arrays are created only on the first call and reused afterwards.
        /// </summary>
        public void PrepareCPU()
        {
            GameAgentControls ctrl;
            if (agent.TryGetControls(out ctrl))
            {
                // The as cast gives null for any other controller type, which leaves this agent a
                // non-CPU.
                controller = ctrl.controller as ComputerController;
            }

            isCpu = (controller != null);

            agent.TryGetStateMachine(out state);
            agent.TryGetStandardInput(out input);

            if (isCpu)
            {
                agent.TryGetJumps(out jumps);
                agent.TryGetCombat(out combat);
                agent.TryGetData(out data);
                agent.TryGetMovement(out movement);

                dataId_stun = combat.StunDataId;

                // Starting intent: RecoverPanic makes the first frames look for a box below before
                // any target is picked.
                prio = new Priorities
                {
                    approach = ApproachStyle.RecoverPanic,
                    target = AABB2D.Default,
                    ttype = TargetType.Nothing,
                    targetIndex = -1,
                    targetCenter = Vector2.zero,
                    toTargetCenter = Vector2.zero,
                    toTargetLenSqr = 0,
                    targetRA = new GameCPUInfo.ReducedAgent
                    {
                        hurtbox = AABB2D.Default,
                        hitbox = AABB2D.Default,
                    },
                    targetCPU = new CPUHelpInfo(),
                };
                // No move carries over from before the reset.
                runningMove = -1;
                runningMoveFrame = 0;
            }

            // data is only fetched above for CPU agents, so this check also decides whether a
            // non-CPU agent gets move lookups.
            if (moveset != null && state != null && data != null)
            {
                bmoves = new CPUMovesetData.BuiltMoveset(moveset._moves, state, data);
            }
            else
            {
                bmoves = null;
            }

            // Created once with maxFindMoves slots and reused. InsertPotentialMove writes into it,
            // and its returned count says how many leading slots are valid for the current search.
            if (potentialMoves == null)
            {
                potentialMoves = new moveScorePair[maxFindMoves];
                for (int i = 0; i < maxFindMoves; ++i)
                {
                    potentialMoves[i] = new moveScorePair { Index = -1, Score = 0, };
                }
            }

            // Makes the next UpdateCPU reload tactics for the current skillLevel.
            checkedTactics = false;

            selectedMovesRingIndex = 0;
            if (selectedMoves == null)
            {
                selectedMoves = new uint[SelectedMovesRingMax];
            }
            // Every ring slot is cleared on each PrepareCPU, so moves used before it carry no
            // repeat penalty.
            for (int i = 0; i < SelectedMovesRingMax; i++)
            {
                selectedMoves[i] = uint.MaxValue;
            }
        }

        /// <summary>
        /// Whether the standard input trigger currently allows the given move. A directional
        /// variant needs both its family flag and its own flag: AirAtkUp is open only when AirAtk
        /// and AirAtkUp both check true. Any other move needs only its own flag, and an inactive
        /// trigger closes everything.
        /// </summary>
        private bool standardOpen(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves standardInput)
        {
            if (!input.StandardInputTriggerActive) return false;

            switch (standardInput)
            {
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirAtkMid:
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirAtkUp:
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirAtkDown:
                    return (input.standardInputTrigger.cfg.Check(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirAtk)&&
                        input.standardInputTrigger.cfg.Check(standardInput));
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirStrMid:
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirStrUp:
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirStrDown:
                    return (input.standardInputTrigger.cfg.Check(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirStr) &&
                        input.standardInputTrigger.cfg.Check(standardInput));
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AttackMid:
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AttackUp:
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AttackDown:
                    return (input.standardInputTrigger.cfg.Check(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.Attack) &&
                        input.standardInputTrigger.cfg.Check(standardInput));
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.SpecialMid:
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.SpecialUp:
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.SpecialDown:
                    return (input.standardInputTrigger.cfg.Check(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.Special) &&
                        input.standardInputTrigger.cfg.Check(standardInput));
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.StrongMid:
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.StrongUp:
                case GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.StrongDown:
                    return (input.standardInputTrigger.cfg.Check(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.Strong) &&
                        input.standardInputTrigger.cfg.Check(standardInput));
                default:
                    return input.standardInputTrigger.cfg.Check(standardInput);
            }
        }
        /// <summary>
        /// One ranked candidate: an index into bmoves.AllMoves, its score, and whether its
        /// projected attack area met the target.
        /// </summary>
        private struct moveScorePair
        {
            public int Index;
            public int Score;
            public bool PotentialHit;
        }
        /// <summary>
        /// At most six candidates are kept per search; a move ranked below the sixth is dropped.
        /// </summary>
        private const int maxFindMoves = 6;
        private moveScorePair[] potentialMoves;

        /// <summary>
        /// Keeps potentialMoves sorted by descending score and returns the new count, which never
        /// exceeds maxFindMoves. An equal score goes after the existing ones. Example: with scores
        /// 200, 150, 50 (count 3), a new 100 lands in slot 2, giving 200, 150, 100, 50 and count 4.
        /// </summary>
        private int InsertPotentialMove(int movesFound, int index, int score, bool couldHit)
        {
            // An empty list takes the first entry without any comparison.
            if (movesFound == 0)
            {
                potentialMoves[0] = new moveScorePair { Index = index, Score = score, PotentialHit = couldHit, };
                return 1;
            }
            else if (movesFound < maxFindMoves)
            {
                // A score not above the current lowest is appended at the end while there is
                // still room.
                if (score <= potentialMoves[movesFound - 1].Score)
                {
                    // A score not above the current last is simply appended at the end.
                    potentialMoves[movesFound] = new moveScorePair { Index = index, Score = score, PotentialHit = couldHit, };
                    return ++movesFound;
                }
                else if (score > potentialMoves[0].Score)
                {
                    // A score above the current best goes to the front.
                    var mp = new moveScorePair { Index = index, Score = score, PotentialHit = couldHit, };
                    ArrayUtility.InsertIntoArrayDiscardLast(mp, 0, potentialMoves);
                    return ++movesFound;
                }
                else
                {
                    // The score lies between the first and the last filled slot, so it goes in
                    // before the first lower one.
                    for (int i = 1; i < movesFound; ++i)
                    {
                        if (score > potentialMoves[i].Score)
                        {
                            var mp = new moveScorePair { Index = index, Score = score, PotentialHit = couldHit, };
                            ArrayUtility.InsertIntoArrayDiscardLast(mp, i, potentialMoves);
                            return ++movesFound;
                        }
                    }
                }
            }
            else
            {
                // Full list: a score below the last entry cannot enter. Any other score takes its
                // place in order, and the count stays at maxFindMoves.
                if (score < potentialMoves[movesFound - 1].Score)
                {
                    return movesFound;
                }
                else if (score > potentialMoves[0].Score)
                {
                    var mp = new moveScorePair { Index = index, Score = score, PotentialHit = couldHit, };
                    ArrayUtility.InsertIntoArrayDiscardLast(mp, 0, potentialMoves);
                    return movesFound;
                }
                else
                {
                    for (int i = 1; i < maxFindMoves; ++i)
                    {
                        if (score > potentialMoves[i].Score)
                        {
                            var mp = new moveScorePair { Index = index, Score = score, PotentialHit = couldHit, };
                            ArrayUtility.InsertIntoArrayDiscardLast(mp, i, potentialMoves);
                            return movesFound;
                        }
                    }
                }
            }
            return movesFound;
        }

        /// <summary>
        /// Searches every tag and bans nothing extra by default. ConsiderDoingAnAttackOnTarget
        /// passes Recovery as the ban.
        /// </summary>
        private int FindPotentialMovesFromAllTags(CPUMovesetData.Tag bantags = CPUMovesetData.Tag.NONE)
        {
            return FindPotentialMoves(CPUMovesetData.Tag.ALL, bantags);
        }

        /// <summary>
        /// Scores every move usable now against the current target and situation, and returns how
        /// many of the best sit in potentialMoves. A move counts only if its skillgate,
        /// grounded/aerial tag, search and ban tags, state window and data requisites pass. Its
        /// score then adds terms for a likely hit, repeats, launch direction, ball-to-goal
        /// alignment, stage safety and blastzone distance.
        /// </summary>
        private int FindPotentialMoves(CPUMovesetData.Tag tags, CPUMovesetData.Tag bantags = CPUMovesetData.Tag.NONE)
        {
            // Every usable move must carry the tag for the current ground or air situation.
            CPUMovesetData.Tag grounded = meGrounded ? CPUMovesetData.Tag.Grounded : CPUMovesetData.Tag.Aerial;
            // True when facing left; authored move vectors are then mirrored.
            var dfix = (myDir < 0);
            // Mathf.Sign returns 1 for 0, so a target straight above or below counts as in front
            // while facing right.
            var targetinFront = (Mathf.Sign(prio.toTargetCenter.x) == myDir);

            var allmoves = bmoves.AllMoves;

            // tactics
            if ((tags & CPUMovesetData.Tag.Recovery) == 0 || (bantags & CPUMovesetData.Tag.Recovery) > 0)
            {
                // Disabled tactics become bans, except in a recovery search. A search that
                // includes Recovery without banning it keeps fast, slow, weak, strong, projectile
                // and grab moves available. ConsiderDoingAnAttackOnTarget bans Recovery, so its
                // searches always apply these bans.
                if (!tactics.FastAttacks) bantags |= CPUMovesetData.Tag.Fast;
                if (!tactics.SlowAttacks) bantags |= CPUMovesetData.Tag.Slow;
                if (!tactics.WeakAttacks) bantags |= CPUMovesetData.Tag.Normal;
                if (!tactics.StrongAttacks) bantags |= CPUMovesetData.Tag.Kill;
                if (!tactics.ProjectileAttacks) bantags |= CPUMovesetData.Tag.Projectile;
                if (!tactics.Grabs) bantags |= CPUMovesetData.Tag.Grab;
            }

            int found = 0;
            AABB2D attackArea;
            var itags = (int)tags;
            var ibans = (int)bantags;
            // A copy of prio taken before the loop; nothing inside the loop changes prio.
            var mytarget = prio;

            // stage
            var checkstage = getClosestStageInfos(out var below, out var above);

            // checkstage, set just above, is true when this agent lies horizontally within a
            // Ground/Platform box at or under it. below and above are the nearest such boxes (see
            // getClosestStageInfos).
            int movesCount = allmoves.Length;
            for (int i = 0; i < movesCount; i++)
            {
                var m = allmoves[i];
                // A move gated above the current skillLevel is never considered.
                if (skillLevel < m.skillgate) continue;

                // Every candidate starts at 0. The terms below can push the score negative, and
                // negative scores still enter the ranking; callers filter them through minScore.
                int score = 0;
                bool couldHit = false;

                // does this move have the tags
                if ((m.HasTags(grounded)) && ((itags & m.tags) != 0) && ((ibans & m.tags) <= 0))
                {
                    // does this move need to come from a state
                    bool standardInputOpen = m.standardMove != GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.NONE
                        ? standardOpen(m.standardMove)
                        : false;

                    // A state-locked move is allowed when the standard input trigger opens it.
                    // Otherwise the current state must list it, with frameOfState inside the
                    // entry's inclusive from/until window: a window of 5 to 12 accepts frames 5
                    // through 12 of the state.
                    if (m.stateLocked && !standardInputOpen)
                    {
                        if (bmoves.MovesFromState.ContainsKey(curStateId))
                        {
                            var movesFromState = bmoves.MovesFromState[curStateId];
                            bool foundMoveFromState = false;
                            for (int sid = 0; sid < movesFromState.Length; sid++)
                            {
                                var mfs = movesFromState[sid];
                                if (mfs.moveid != m.id) continue; // not this move
                                if (frameOfState < mfs.fromFrameOfState || frameOfState > mfs.untilFrameOfState) continue;

                                foundMoveFromState = true;
                                break;
                            }
                            if (!foundMoveFromState) continue; // did not find
                        }
                        else continue;
                    }

                    // is this move lacking data requisites
                    if (m.dataReqs > 0)
                    {
                        int reqs = m.dataReqs;
                        bool reqsFailed = false;
                        // Every requisite must pass. The loop stops at the first failure. Each
                        // compare is a condition that must hold: for Larger, the stored float must
                        // be strictly greater than the requisite's value, as in CanDoMove.
                        for (var j = 0; j < reqs && !reqsFailed; j++)
                        {
                            var dr = m.GetDataRequisite(j);
                            // Each requisite reads either a timer or a float from the agent's
                            // data, chosen by its timer flag.
                            float datafloat = (dr.timer ? data.GetTimer(dr.data) : data.GetFloat(dr.data));
                            switch (dr.compare)
                            {
                                case CPUMovesetData.DataCompare.Equal: reqsFailed = dr.value != datafloat; break;
                                case CPUMovesetData.DataCompare.NotEqual: reqsFailed = dr.value == datafloat; break;
                                case CPUMovesetData.DataCompare.Larger: reqsFailed = dr.value >= datafloat; break;
                                case CPUMovesetData.DataCompare.Smaller: reqsFailed = dr.value <= datafloat; break;
                                case CPUMovesetData.DataCompare.EOLarger: reqsFailed = dr.value > datafloat; break;
                                case CPUMovesetData.DataCompare.EOSmaller: reqsFailed = dr.value < datafloat; break;
                            }
                        }
                        if (reqsFailed) continue;
                    }

                    // Mirrors the authored area when facing left: the x and z components are
                    // negated and swapped so they stay ordered, turning 1 and 3 into -3 and -1.
                    // The area is then grown a little, placed at this agent's center and projected
                    // forward by the move's hitbox startup, so it is compared where the hit will
                    // land.
                    attackArea = dfix ? new AABB2D(m.attackArea.w, m.attackArea.y, -m.attackArea.z, -m.attackArea.x)
                        : new AABB2D(m.attackArea.w, m.attackArea.y, m.attackArea.x, m.attackArea.z);
                    attackArea.Grow(0.01f);
                    attackArea.Move(myCenter);
                    attackArea = myRA.ProjectHitbox(attackArea, m.hitboxStartup);

                    // prevent spam
                    for (int j = 0; j < SelectedMovesRingMax; j++)
                    {
                        // Each ring slot holding this move's repeatPreventionId costs 40, so
                        // recently used moves sink below fresh ones.
                        if (selectedMoves[j] == m.repeatPreventionId)
                        {
                            score -= 40;
                        }
                    }

                    // match intent
                    if ((mytarget.ttype & (TargetType.Opponent | TargetType.Projectile | TargetType.SportsBall)) > 0
                        && targetinFront != m.reversed)
                    {
                        // Checked only for opponents, projectiles and the ball, and only when the
                        // move's facing matches the target's side: a normal move needs the target
                        // in front, a reversed move needs it behind. Projectiles are compared by
                        // their projected hitbox, other targets by their projected hurtbox, both
                        // advanced by the move's startup.
                        AABB2D thitbox = (mytarget.ttype == TargetType.Projectile)
                            ? mytarget.targetRA.ProjectHitbox(m.hitboxStartup)
                            : mytarget.targetRA.ProjectHurtbox(m.hitboxStartup);

                        if (attackArea.Intersects(thitbox))
                        {
                            // A possible hit adds 50 and marks the move as pickable by
                            // ConsiderDoingAnAttackOnTarget. Fast moves add another 100, so a fast
                            // hit starts at 150.
                            couldHit = true;
                            score += 50;
                            if (m.HasTags(CPUMovesetData.Tag.Fast))
                            {
                                score += 100;
                            }

                            // check if it'd hit teammates while at it
                            if (tactics.AvoidHittingTeamMates)
                            {
                                // Each friendly-fire teammate whose projected hurtbox the area
                                // also covers costs 130. That erases a plain hit's 50 and leaves a
                                // fast hit with 20.
                                int pcount = context.cpuinfo.currentReducedAgentCount;
                                for (int j = 0; j < pcount; j++)
                                {
                                    var teammate = context.cpuinfo.reducedMatchState[j];
                                    // Only players other than this one count, and only when
                                    // FriendlyFireTeamMate says hits on them apply.
                                    if (teammate.player && teammate.orderIndex != myRA.orderIndex
                                        && teammate.FriendlyFireTeamMate(myRA.gameTeam, myRA.attackTeam))
                                    {
                                        AABB2D tHitbox = teammate.ProjectHurtbox(m.hitboxStartup);
                                        if (attackArea.Intersects(tHitbox))
                                        {
                                            score -= 130;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // goals for targets
                    if ((mytarget.ttype & TargetType.Opponent) > 0)
                    {
                        // Moves tagged AntiMixup or AntiHang gain 38 each when the targeted
                        // agent's own CPU help reports that opening. A target without a
                        // GameAgentCPU gives no bonus.
                        GameAgent otherag;
                        GameAgentCPU oagcpu;
                        if (context.GetAgentFromOrderAdded(mytarget.targetIndex, out otherag)
                            && otherag.TryGetCPU(out oagcpu))
                        {
                            if (m.HasTags(CPUMovesetData.Tag.AntiMixup) && oagcpu.help.AntiMixup)
                            {
                                score += 38;
                            }
                            if (m.HasTags(CPUMovesetData.Tag.AntiHang) && oagcpu.help.AntiHang)
                            {
                                score += 38;
                            }
                        }

                        // attackSend is the launch vector, mirrored into world x by facing. A ray
                        // from the target's center along it, 50 times its length long because
                        // getStageInfo scales dir, looks for a platform. When none is met the
                        // launch gains 14, plus more if it points toward the nearest blastzone
                        // (cosine above 0.25) or less if it points away (below -0.25).
                        if (m.attackSend != Vector2.zero)
                        {
                            var attsend = m.attackSend;
                            attsend.x *= (myDir);
                            var mytpos = mytarget.targetCenter;

                            var ysg = getStageInfo(mytpos, attsend, 50f, StageCPUInfo.Type.Platform);
                            if (ysg.type == StageCPUInfo.Type.NotInfo)
                            {
                                score += 14;
                                var dir2center = context.blastzones.GetClosest(mytpos).position - mytpos;
                                float dirness = Vector2.Dot(dir2center.normalized, attsend.normalized);
                                var attme = attsend.sqrMagnitude;
                                // The bonus or penalty grows with the squared launch length and
                                // caps at 100. attackSend (6, 8) has sqrMagnitude 100 and gives
                                // the full 100; (3, 4) gives Lerp(10, 100, 0.25) = 32.5, truncated
                                // to 32.
                                if (dirness > 0.25f)
                                {
                                    score += (int)(Mathf.Lerp(10f, 100f, attme / 100f));
                                }
                                else if (dirness < -0.25f)
                                {
                                    score -= (int)(Mathf.Lerp(10f, 100f, attme / 100f));
                                }
                            }
                        }
                    }
                    // Ball targets: a launch that carries the ball through the chosen goal's box
                    // within one attackSend length scores 100. One that at least pushes it to the
                    // goal's side scores 50. One that sends it the wrong way loses 300 and stops
                    // being a candidate. A move with no launch counts only as a grab that could
                    // hit; any other is struck off the same way.
                    if ((mytarget.ttype & TargetType.SportsBall) > 0)
                    {
                        if (m.attackSend != Vector2.zero && targetGoal > -1)
                        {
                            Vector2 goalmove = m.attackSend;
                            goalmove.x *= myDir;
                            var potentialgoal = context.cpuinfo.goals[targetGoal].bbox;
                            // The segment runs from the ball's center to that center plus the
                            // mirrored launch vector, so only the launch's own length is tested.
                            if (potentialgoal.IntersectsLineSegment(mytarget.targetCenter, mytarget.targetCenter + goalmove))
                            {
                                score += 100;
                            }
                            else if ((goalmove.x > 0) == (fromBallToGoal.x > 0))
                            {
                                score += 50;
                            }
                            else
                            {
                                score -= 300;
                                couldHit = false;
                            }
                        }
                        else if (couldHit && m.HasTags(CPUMovesetData.Tag.Grab))
                        {
                            score += 100;
                        }
                        else
                        {
                            score -= 300;
                            couldHit = false;
                        }
                    }

                    // use move to navigate to target position and move to platforms and move to safety
                    if (m.move != Vector2.zero && prio.approach != ApproachStyle.Reckless)
                    {
                        // Movement scoring applies to moves that displace the agent, except in
                        // Reckless. Off the stage, meaning no box spans this agent below it,
                        // ShieldBreak moves are ruled out with -1000. The move's horizontal part
                        // is then rewarded for heading toward the box below to one side, or toward
                        // the box above.
                        if (!checkstage)
                        {
                            if (m.HasTags(CPUMovesetData.Tag.ShieldBreak))
                            {
                                score -= 1000;
                            }
                            // A box below but off to one side: 25 points per unit of world
                            // movement toward it, and the same penalty per unit away. Example:
                            // facing right and right of the box, move.x = 2 moves away and scores
                            // -50.
                            if (below.type != StageCPUInfo.Type.NotInfo) // platform below
                            {
                                AABB2D plat = below.bbox;
                                var doenamicmove = plat.topr.x < myPos.x;

                                // I am right of the platform
                                if (doenamicmove)
                                {
                                    score += Mathf.RoundToInt((dfix ? m.move.x : -m.move.x) * 25);
                                }
                                else
                                {
                                    score += Mathf.RoundToInt((dfix ? -m.move.x : m.move.x) * 25);
                                }
                            }
                            else if (above.type != StageCPUInfo.Type.NotInfo)
                            {
                                // Only a box above: the horizontal reward points toward the nearer
                                // end of its top edge, and the vertical part rewards reaching its
                                // height. The left-end reward goes into finalscore and so feeds
                                // the HoldInPlace bonus; the right-end reward is added to score
                                // directly.
                                int finalscore = 0;
                                AABB2D plat = above.bbox;
                                // I am underneath platform
                                if (plat.topl.x < myPos.x && myPos.x < plat.topr.x)
                                {
                                    // Squared distances to the two top corners decide which end is
                                    // nearer.
                                    float hldist = (plat.topl - myPos).sqrMagnitude;
                                    float hrdist = (plat.topr - myPos).sqrMagnitude;
                                    // closer to left side
                                    if (hldist < hrdist)
                                    {
                                        finalscore += Mathf.RoundToInt((dfix ? m.move.x : -m.move.x) * 25);
                                    }
                                    // closer to right side
                                    else
                                    {
                                        score += Mathf.RoundToInt((dfix ? -m.move.x : m.move.x) * 25);
                                    }
                                }
                                float dist2platform = plat.topl.y - myPos.y;
                                // Moving down while under a box costs 40 to 400 by squared move
                                // length. A move of (0, -5) has sqrMagnitude 25 and costs Lerp(40,
                                // 400, 0.25) = 130.
                                if (m.move.y < 0) // If I am moving down
                                {
                                    float vm = m.move.sqrMagnitude;
                                    finalscore -= (int)(Mathf.Lerp(40, 400, vm / 100f));
                                }
                                else if (m.move.y > dist2platform) // I am moving up to at least a platform height
                                {
                                    // when moving up closer to platform height, reduce benefit
                                    float ydif = m.move.y - dist2platform;
                                    // Rising past the box's top scores the full 100 when
                                    // overshooting by at most 2, then less the further past, down
                                    // to 25 at 12 over. Example: ydif 7 gives Lerp(100, 25, 0.5) =
                                    // 62.5, which RoundToInt makes 62.
                                    if (ydif > 2f)
                                    {
                                        finalscore += Mathf.RoundToInt(Mathf.Lerp(100f, 25f, (ydif - 2f) / 10f));
                                    }
                                    else finalscore += 100;
                                }
                                else
                                {
                                    // Rising short of the top scores by the fraction reached:
                                    // move.y 4 toward a box 8 up gives Lerp(10, 60, 0.5) = 35.
                                    // Lerp clamps, so a partial rise scores between 10 and 60.
                                    float pct = m.move.y / dist2platform;
                                    finalscore += Mathf.RoundToInt(Mathf.Lerp(10f, 60f, pct));
                                }

                                // HoldInPlace moves boost a positive result by at least 35, or by
                                // twice finalscore if that is larger: 20 becomes 60 and 10 becomes
                                // 45.
                                if (m.HasTags(CPUMovesetData.Tag.HoldInPlace) && finalscore > 0)
                                {
                                    finalscore += Mathf.Max(35, finalscore * 2);
                                }
                                score += finalscore;
                            }
                        }
                        else
                        {
                            // On the stage, the move's world landing point must have ground or a
                            // platform within 50 units straight down. Otherwise it loses 120, and
                            // ShieldBreak moves lose another 1000.
                            var possiblemv = m.move;
                            possiblemv.x *= myDir;
                            var dest = (myPos + possiblemv);
                            var ysg = getStageInfo(dest, Vector2.down, 50f, StageCPUInfo.Type.Ground, StageCPUInfo.Type.Platform);
                            if (ysg.type == StageCPUInfo.Type.NotInfo)
                            {
                                score -= 120;
                                if (m.HasTags(CPUMovesetData.Tag.ShieldBreak))
                                {
                                    score -= 1000;
                                }
                            }
                        }

                        // change in positioning relative to closest blastzone
                        var tozonedist_me = getVectorToClosestBlastzone().sqrMagnitude;
                        var tozonedist_mv = getVectorToClosestBlastzone(myPos + new Vector2(m.move.x * myDir, m.move.y)).sqrMagnitude;
                        // Moving closer to the nearest blastzone costs 40 to 120 by the drop in
                        // squared distance; moving away earns up to 40. Example: squared distance
                        // falling from 400 to 350 is a drop of 50 and costs Lerp(40, 120, 0.5) =
                        // 80.
                        if (tozonedist_mv < tozonedist_me)
                        {
                            score -= (int)Mathf.RoundToInt(Mathf.Lerp(40f, 120f, (tozonedist_me - tozonedist_mv) / 100f));
                        }
                        else
                        {
                            score += (int)Mathf.RoundToInt(Mathf.Lerp(0f, 40f, (tozonedist_mv - tozonedist_me) / 100f));
                        }
                    }
                    // Every move that passed the filters is offered to the ranking, whatever its
                    // score.
                    found = InsertPotentialMove(found, i, score, couldHit);
                }
            }
            return found;
        }

        private Vector2 getVectorToClosestBlastzone()
        {
            return getVectorToClosestBlastzone(myPos);
        }
        /// <summary>
        /// Vector between pos and the nearest blastzone, from that zone's Dist; callers use only
        /// its length.
        /// </summary>
        private Vector2 getVectorToClosestBlastzone(Vector2 pos)
        {
            return context.blastzones.GetClosest(pos).Dist(pos);
        }
        private bool getClosestStageInfos(out GameCPUInfo.StageInfo closestBelow, out GameCPUInfo.StageInfo closestAbove)
        {
            return getClosestStageInfos(myPos, out closestBelow, out closestAbove);
        }
        /// <summary>
        /// Finds the nearest Ground/Platform box whose bottom is at or under pos (closestBelow) and
        /// the nearest whose bottom is above it (closestAbove). It returns true when pos lies
        /// horizontally within a box of the first kind. Distances are horizontal gaps to the nearer
        /// end, and NotInfo is kept when nothing qualifies.
        /// </summary>
        private bool getClosestStageInfos(Vector2 pos, out GameCPUInfo.StageInfo closestBelow, out GameCPUInfo.StageInfo closestAbove)
        {
            closestBelow = new GameCPUInfo.StageInfo{ type = StageCPUInfo.Type.NotInfo };
            closestAbove = new GameCPUInfo.StageInfo { type = StageCPUInfo.Type.NotInfo };
            bool onStage = false;
            float bigdist = float.MaxValue;
            float abigdist = float.MaxValue;

            int stageCount = context.cpuinfo.currentStageInfo;
            for (int i = 0; i < stageCount; ++i)
            {
                var stage = context.cpuinfo.stageInfo[i];
                if (stage.type != StageCPUInfo.Type.Ground && stage.type != StageCPUInfo.Type.Platform)
                {
                    continue;
                }
                var st_box = stage.bbox;

                // I am below the platform
                if (pos.y < st_box.botl.y) // (-y)
                {
                    // I'm on the right side of platform
                    if (pos.x > st_box.topr.x)
                    {
                        float dist = pos.x - st_box.topr.x;
                        if (dist < abigdist) { closestAbove = stage; abigdist = dist; }
                    }
                    // I'm on the left side
                    else if (pos.x < st_box.topl.x)
                    {
                        float dist = st_box.topl.x - pos.x;
                        if (dist < abigdist) { closestAbove = stage; abigdist = dist; }
                    }
                    // I'm between platform bounds
                    else
                    {
                        // Within the box's span both edge terms are at most 0, and the smallest of
                        // the three terms wins. For pos.x = 0 and a box from -1 to 9 the terms are
                        // -9, -1 and 4, so the box is recorded at -9. Because of this, a box this
                        // position lies over always beats boxes off to the side.
                        float rdist = pos.x - st_box.topr.x;
                        if (rdist < abigdist) { closestAbove = stage; abigdist = rdist; }
                        rdist = st_box.topl.x - pos.x;
                        if (rdist < abigdist) { closestAbove = stage; abigdist = rdist; }
                        rdist = Mathf.Abs(st_box.center.x - pos.x);
                        if (rdist < abigdist) { closestAbove = stage; abigdist = rdist; }
                    }
                }
                // I'm on the right side of platform
                else if (pos.x > st_box.topr.x)
                {
                    // Right of the box: the gap to its right end.
                    float dist = pos.x - st_box.topr.x;
                    if (dist < bigdist) { closestBelow = stage; bigdist = dist; }
                }
                // I'm on the left side
                else if (pos.x < st_box.topl.x)
                {
                    float dist = st_box.topl.x - pos.x;
                    if (dist < bigdist) { closestBelow = stage; bigdist = dist; }
                }
                // I'm between platform bounds
                else
                {
                    // Lying over a box at or under pos marks onStage; the distance works as in the
                    // branch above.
                    onStage = true;
                    float rdist = pos.x - st_box.topr.x;
                    if (rdist < bigdist) { closestBelow = stage; bigdist = rdist; }
                    rdist = st_box.topl.x - pos.x;
                    if (rdist < bigdist) { closestBelow = stage; bigdist = rdist; }
                    rdist = Mathf.Abs(st_box.center.x - pos.x);
                    if (rdist < bigdist) { closestBelow = stage; bigdist = rdist; }
                }
            }
            return onStage;
        }

        /// <summary>
        /// Casts from pos along dir scaled by length, so a dir longer than one unit reaches
        /// further. With no types given, only Ground boxes count.
        /// </summary>
        private GameCPUInfo.StageInfo getStageInfo(Vector2 pos, Vector2 dir, float length = 50f, params StageCPUInfo.Type[] types)
        {
            return getStageInfo(pos, dir, length, 0f, types);
        }

        /// <summary>
        /// Returns the stage box of an allowed type whose intersection with the segment lies
        /// nearest the start, or NotInfo when none is met. boxGrow widens every box before the
        /// test, and both intersection points reported for a box are compared.
        /// </summary>
        private GameCPUInfo.StageInfo getStageInfo(Vector2 pos, Vector2 dir, float length, float boxGrow, params StageCPUInfo.Type[] types)
        {
            if (types == null || types.Length == 0)
            {
                types = new StageCPUInfo.Type[] { StageCPUInfo.Type.Ground, };
            }
            float nDist = float.MaxValue;
            GameCPUInfo.StageInfo nStage = new GameCPUInfo.StageInfo { type = StageCPUInfo.Type.NotInfo };
            // The start is raised by 0.1, so a point lying exactly on a top edge starts just above
            // it.
            pos += new Vector2(0f, 0.1f);

            int stageCount = context.cpuinfo.currentStageInfo;
            for (int i = 0; i < stageCount; ++i)
            {
                var stage = context.cpuinfo.stageInfo[i];
                bool found = false;
                foreach (var t in types)
                {
                    if (t == stage.type)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    continue;
                }
                var st_box = stage.bbox;
                st_box.Grow(boxGrow);
                bool hitP0, hitP1;
                Vector2 ip0, ip1;
                if (st_box.IntersectsLineSegment(pos, pos + dir * length, out hitP0, out hitP1, out ip0, out ip1))
                {
                    Vector2 tip = ip0 - pos;
                    if (tip.sqrMagnitude < nDist)
                    {
                        nDist = tip.sqrMagnitude;
                        nStage = stage;
                    }
                    tip = ip1 - pos;
                    if (tip.sqrMagnitude < nDist)
                    {
                        nDist = tip.sqrMagnitude;
                        nStage = stage;
                    }
                }
            }
            return nStage;
        }
        /// <summary>
        /// Tests a segment against the stage after trimming it at FalsifyCollisionChecks boxes. A
        /// start inside such a box returns false at once. A segment crossing one is cut at that
        /// box's ip0, so the stage beyond it is not tested, and later boxes see the shortened
        /// segment. What remains goes to context.stage.CheckStage as a start point and an offset.
        /// </summary>
        private bool CheckStage(Vector2 start, Vector2 end, StageLine.WallType walltype)
        {
            LineMath.LineSegment line = new LineMath.LineSegment(start, end);
            int stageCount = context.cpuinfo.currentStageInfo;
            for (int i = 0; i < stageCount; ++i)
            {
                var stage = context.cpuinfo.stageInfo[i];
                if (stage.type != StageCPUInfo.Type.FalsifyCollisionChecks)
                {
                    continue;
                }
                if (stage.bbox.Inside(start))
                {
                    return false;
                }
                bool hit0, hit1;
                Vector2 ip0, ip1;
                if (stage.bbox.IntersectsLineSegment(line, out hit0, out hit1, out ip0, out ip1))
                {
                    line.P1 = ip0;
                }
            }
            return context.stage.CheckStage(line.P0, line.P1 - line.P0, walltype);
        }

        /// <summary>
        /// Builds this frame's input. The Consider method for the current style runs first and may
        /// switch prio.approach, so the Execute switch below can run a different style from the one
        /// considered. Launched, hanging and downed states then override everything and cancel any
        /// running move. Otherwise a running move wins over any new choice.
        /// </summary>
        private ComputerController.State priorityApproach()
        {
            // react state changes
            switch (prio.approach)
            {
                case ApproachStyle.Blank:
                    ConsiderBlankApproach();
                    break;
                case ApproachStyle.Aggressive:
                    ConsiderAggressiveApproach();
                    break;
                case ApproachStyle.Defensive:
                    ConsiderDefensiveApproach();
                    break;
                case ApproachStyle.Passive:
                    ConsiderPassiveApproach();
                    break;
                case ApproachStyle.Reckless:
                    ConsiderRecklessApproach();
                    break;
                case ApproachStyle.RecoverPanic:
                    ConsiderRecoverPanicApproach();
                    break;
            }

            if (help.Launched)
            {
                runningMove = -1;
                runningMoveFrame = 0;
                return ExecuteLaunchedApproach();
            }

            if (help.AntiHang)
            {
                runningMove = -1;
                runningMoveFrame = 0;
                return ExecuteHangApproach();
            }

            if (help.AntiDown)
            {
                runningMove = -1;
                runningMoveFrame = 0;
                return ExecuteDownedApproach();
            }

            // The target box is drawn on every frame that reaches this point, even when nothing is
            // targeted.
            dbgRects.Add(prio.target);

            // A move started on an earlier frame keeps control until RunCurrentMove ends it.
            if (runningMove > -1)
            {
                var r = RunCurrentMove();
                return r;
            }

            ComputerController.State s = new ComputerController.State {
                Jump = false,
                Joystick = Vector2.zero,
            };

            // Applies any pending jump hold and forced axes before the approach methods build on
            // s.
            InfluenceInput(ref s);

            GameGrabIndex.GrabIndex gi;
            if (context.grabindex.TryGetInvolvedGrab(myRA.orderIndex, out gi))
            {
                // When this agent is the grabber, ExecuteHoldingApproach decides everything.
                if (gi.Grabbing == myRA.orderIndex)
                {
                    return ExecuteHoldingApproach(gi.Grabbed, s);
                }
                else
                {
                    // While grabbed, mash: hold a random horizontal direction from Select(3) - 1
                    // for 10 frames. Press Attack on frames whose index is a multiple of (10 -
                    // skillLevel) * 10, every 50th frame at level 5. This input is passed on as
                    // the base for the approach methods.
                    forceHorizontalCtrl = 10;
                    horizontalDir = context.nongame_random.Select(3) - 1;
                    s.Joystick = Vector2.right * horizontalDir;
                    s.Attack = skillLevel > 0
                        ? (context.NextFrameIndex % ((10 - skillLevel) * 10) == 0)
                        : false;
                }
            }

            // Level 0 stands still on the ground, dropping any mashing input above. In the air it
            // still runs its approach, so it can navigate.
            if (skillLevel < 1 && meGrounded)
            {
                return ExecuteBlankApproach();
            }

            switch (prio.approach)
            {
                case ApproachStyle.Blank:
                    var r = ExecuteBlankApproach(); return r;
                case ApproachStyle.Aggressive:
                    return ExecuteAggressiveApproach(s);
                case ApproachStyle.Defensive:
                    return ExecuteDefensiveApproach(s);
                case ApproachStyle.Passive:
                    return ExecutePassiveApproach(s);
                case ApproachStyle.Reckless:
                    return ExecuteRecklessApproach(s);
                case ApproachStyle.RecoverPanic:
                    return ExecuteRecoverPanicApproach(s);
                default:
                    return default(ComputerController.State);
            }
        }

        /// <summary>
        /// Replays the running move's recorded input for the current time, mirrored on x when
        /// facing left. It then advances by agent.state_dt and ends the move once the time passes
        /// its frame count. A move with 0 frames is cancelled at once and yields no input.
        /// </summary>
        private ComputerController.State RunCurrentMove()
        {
            if (runningMove > -1)
            {
                var m = bmoves.AllMoves[runningMove];
                int nfr = m.GetNumFrames();
                if (nfr == 0)
                {
                    runningMove = -1;
                    return default(ComputerController.State);
                }

                var r = CPUMovesetData.InputMaskToCpuController(m.GetMostRecentInputAtFrame(runningMoveFrame));
                if (agent.ForwardDir < 0)
                {
                    r.Joystick = new Vector2(-r.Joystick.x, r.Joystick.y);
                }
                // Forced axes apply only when the move allows direction influence; a pending jump
                // hold always applies.
                InfluenceInput(ref r, m.allowDirectionInputInfluence);
                runningMoveFrame += agent.state_dt;

                if (runningMoveFrame > nfr)
                {
                    runningMove = -1;
                    runningMoveFrame = 0;
                }

                return r;
            }
            return default(ComputerController.State);
        }

        /// <summary>
        /// Adds the multi-frame holds: Jump while jumpFrames lasts, and each forced axis while its
        /// counter lasts, one count spent per call. With influenceDir false the axis counters are
        /// not spent, so the forcing is still pending for a later call.
        /// </summary>
        private void InfluenceInput(ref ComputerController.State s, bool influenceDir = true)
        {
            if (jumpFrames > 0)
            {
                s.Jump = true;
                jumpFrames--;
            }

            if (!influenceDir) return;

            var j = s.Joystick;
            if (forceVerticalCtrl > 0)
            {
                j.y = verticalDir;
                forceVerticalCtrl--;
            }
            if (forceHorizontalCtrl > 0)
            {
                j.x = horizontalDir;
                forceHorizontalCtrl--;
            }
            s.Joystick = j;
        }

        #endregion

        #region Approach

        /// <summary>
        /// No intent: Consider does nothing, and Execute sends an empty input.
        /// </summary>
        private void ConsiderBlankApproach()
        {
        }

        private ComputerController.State ExecuteBlankApproach()
        {
            return default(ComputerController.State);
        }

        /// <summary>
        /// Refreshes the target and switches to RecoverPanic when off the stage and in danger. It
        /// also hunts launched opponents with Reckless, and retargets when the countdown runs out
        /// or nothing is targeted.
        /// </summary>
        private void ConsiderAggressiveApproach()
        {
            UpdateCurrentTarget();
            if (PanicAndRecover())
            {
                prio.approach = ApproachStyle.RecoverPanic;
                return;
            }
            
            // We're fighting launched opponents
            if(tactics.HuntLaunched && prio.ttype == TargetType.Opponent && meGrounded
                && prio.targetRA.playerAlive)
            {
                // HuntLaunched: while grounded and targeting a live opponent whose CPU help
                // reports Launched, switch to Reckless and keep that choice for 30 ticks.
                GameAgent otherAg;
                GameAgentCPU opCPU;
                if (context.GetAgentFromOrderAdded(prio.targetIndex, out otherAg)
                    && otherAg.TryGetCPU(out opCPU) && opCPU.help.Launched)
                {
                    prio.approach = ApproachStyle.Reckless;
                    nextPrioUpdate = 30;
                }
            }

            if (ShouldUpdatePriority() || prio.ttype == TargetType.Nothing)
            {
                FindNewTargetAndApproach();
            }
        }

        /// <summary>
        /// Defense first, then ball or item handling, then an attack if one is picked. Otherwise
        /// the agent moves to a spot 3 units short of the target on its own side, kept over the
        /// stage.
        /// </summary>
        private ComputerController.State ExecuteAggressiveApproach(ComputerController.State s)
        {
            ComputerController.State defense;
            if (InterruptWithDefense(out defense))
            {
                // A defensive reaction pushes the next retarget at least 5 ticks away.
                SetNextPrioUpdate(5, 5);
                return defense;
            }

            AABB2D destination;

            if (prio.ttype == TargetType.SportsBall)
            {
                return ExecuteSportsApproach(s);
            }
            if (prio.ttype == TargetType.Item)
            {
                return ExecuteItemApproach(s);
            }

            int mv;
            if (ConsiderDoingAnAttackOnTarget(out mv))
            {
                // After a pick, the select cooldown starts and the move's repeat id enters the
                // ring before the move begins.
                SetNextMoveSelectDelay();
                PreventSpam(bmoves.AllMoves[mv].repeatPreventionId);
                return StartMoveImmediate(mv);
            }
            destination = prio.target;
            // Offsetting against the sign of toTargetCenter.x keeps the spot on this agent's side:
            // a target to the right shifts the box 3 units left.
            destination.Move(Vector2.right * Mathf.Sign(prio.toTargetCenter.x) * -3f);
            dbgRects.Add(destination);
            // Clamping keeps the destination over a stage box rather than in the air beside the
            // stage.
            destination = ClampToAboveNearestStageInfo(destination);
            dbgRects.Add(destination);
            return Navigate(s, destination);
        }

        /// <summary>
        /// Plays ball modes: finds this team's goal nearest the ball, and catches a catchable ball
        /// that overlaps this agent. When positioned behind the ball relative to the goal it tries
        /// a scored move; otherwise it navigates to the ball. If the ball agent is gone or
        /// inactive, it retargets and returns s as given.
        /// </summary>
        private ComputerController.State ExecuteSportsApproach(ComputerController.State s)
        {
            GameAgent gag;
            GameAgentSports sports;
            if (context.GetAgentFromOrderAdded(prio.targetIndex, out gag) && gag.TryGetSports(out sports)
                && sports.liveconfig.activeBall)
            {
                bool isRugbyTypeBall = false;
                bool allowBlock = false;
                bool isSportsBall = false;

                // When the ball's grab lookup reports this agent as holder, the ball is taken to
                // be at this agent's center.
                Vector2 ballCenter = (context.grabindex.TryGetGrabbing(prio.targetIndex, out int grabbed) && grabbed == myRA.orderIndex)
                    ? myCenter
                    : (Vector2)gag.GetCenter();

                // Get hoop
                bool rightSide = (myRA.gameTeam == 0);
                // Team 0 aims at goals flagged rightHandTeam and other teams at the rest. The aim
                // point sits one unit back from the goal's center against goalDir, and the goal
                // nearest the ball wins. These two fields feed the ball scoring in
                // FindPotentialMoves.
                fromBallToGoal = Vector2.zero;
                targetGoal = -1;
                Vector2 fromMeToBall = ballCenter - myCenter;
                float closestGoalDist = float.MaxValue;
                for (int i = 0; i < context.cpuinfo.currentGoalCount; ++i)
                {
                    var goal = context.cpuinfo.goals[i];
                    if (goal.rightHandTeam != rightSide)
                    {
                        continue;
                    }
                    Vector2 target = goal.bbox.center - goal.goalDir.normalized;
                    float dist = (target - ballCenter).sqrMagnitude;
                    if (dist < closestGoalDist)
                    {
                        closestGoalDist = dist;
                        fromBallToGoal = target - ballCenter;
                        targetGoal = i;
                    }
                }

                // can rugby tackle to catch, but can't hold
                switch (sports.ballType)
                {
                    // Sets which balls may be caught (isRugbyTypeBall) and which allow attacking
                    // (allowBlock). Soccer only attacks, Rugby only catches, and Basket, Dodge and
                    // Medicine allow both; Medicine also bans more move kinds below. Other types
                    // allow neither.
                    default:
                        break;
                    case GameModeSports.Ball.Soccer:
                        allowBlock = true;
                        break;
                    case GameModeSports.Ball.Rugby:
                        isRugbyTypeBall = true;
                        break;
                    case GameModeSports.Ball.Basket:
                        allowBlock = true;
                        isRugbyTypeBall = true;
                        break;
                    case GameModeSports.Ball.Dodge:
                        allowBlock = true;
                        isRugbyTypeBall = true;
                        break;
                    case GameModeSports.Ball.Medicine:
                        allowBlock = true;
                        isRugbyTypeBall = true;
                        isSportsBall = true;
                        break;
                }

                // A catch is a same-frame Attack plus Defend toward the ball, sent only when
                // neither was held last frame. With Grabs off it is still tried for a Rugby ball,
                // which cannot be attacked.
                if (isRugbyTypeBall)
                {
                    if (tactics.Grabs || (!allowBlock))
                    {
                        if (myHurtbox.Intersects(prio.target))
                        {
                            if (!prevInput.Attack && !prevInput.Defend)
                            {
                                // wanna catch
                                s.Attack = true;
                                s.Defend = true;
                                s.Joystick = Vector2.right * Mathf.Sign(fromMeToBall.x);
                                return s;
                            }
                        }
                    }
                }

                if (allowBlock)
                {
                    // A positive dot means the ball lies between this agent and the goal, so a hit
                    // can drive it goalward.
                    if (Vector2.Dot(fromMeToBall, fromBallToGoal) > 0f)
                    {
                        // go for the ball
                        CPUMovesetData.Tag move_tags = CPUMovesetData.Tag.Recovery | CPUMovesetData.Tag.Grab;
                        if (isSportsBall)
                        {
                            move_tags |= CPUMovesetData.Tag.Normal | CPUMovesetData.Tag.Projectile;
                        }

                        int mv;
                        // Every tag is searched and move_tags is the ban list: Recovery and Grab
                        // moves are excluded, and for Medicine also Normal and Projectile.
                        if (ConsiderDoingAnAttackOnTarget(out mv, (CPUMovesetData.Tag)short.MaxValue, move_tags))
                        {
                            SetNextMoveSelectDelay();
                            PreventSpam(bmoves.AllMoves[mv].repeatPreventionId);
                            return StartMoveImmediate(mv);
                        }
                    }
                }

                AABB2D destination = prio.target;
                // Except for catchable balls, aim 3 units behind the ball, opposite the goal, to
                // line up a push toward it.
                if (!isRugbyTypeBall)
                {
                    destination.Move(Vector2.right * Mathf.Sign(fromBallToGoal.x) * -3f);
                }
                dbgRects.Add(destination);
                destination = ClampToAboveNearestStageInfo(destination);
                dbgRects.Add(destination);
                return Navigate(s, destination);
            }
            FindNewTargetAndApproach();
            return s;
        }

        /// <summary>
        /// Handles an item target. Items that react to grabs or throws are caught, when grabs are
        /// enabled or hitting does nothing. Hit-activated items are attacked with a move that is
        /// not a grab, projectile or recovery move. In any other case the agent walks onto the
        /// item.
        /// </summary>
        private ComputerController.State ExecuteItemApproach(ComputerController.State s)
        {
            int index;
            if (context.cpuinfo.TryGetReducedAgentIndex(prio.targetIndex, out index))
            {
                var iInfo = context.cpuinfo.itemAgentInfo[index];
                bool catching = false;
                if (iInfo.activatedByGrab || iInfo.activatedByThrow)
                {
                    if (tactics.Grabs || (!iInfo.activatedByHit))
                    {
                        catching = true;
                        if (myHurtbox.Intersects(prio.target))
                        {
                            if (!prevInput.Attack && !prevInput.Defend)
                            {
                                // wanna catch
                                s.Attack = true;
                                s.Defend = true;
                                s.Joystick = Vector2.right * Mathf.Sign(prio.targetCenter.x - myCenter.x);
                                return s;
                            }
                        }
                    }
                }
                // catching is set whenever the catch branch applies, even before the item is
                // touched. A hit-activated item that can also be caught is therefore never
                // attacked here.
                if (!catching && iInfo.activatedByHit)
                {
                    int mv;
                    if (ConsiderDoingAnAttackOnTarget(out mv, (CPUMovesetData.Tag)short.MaxValue,
                        (CPUMovesetData.Tag)(CPUMovesetData.Tag.Grab | CPUMovesetData.Tag.Projectile | CPUMovesetData.Tag.Recovery)))
                    {
                        SetNextMoveSelectDelay();
                        PreventSpam(bmoves.AllMoves[mv].repeatPreventionId);
                        return StartMoveImmediate(mv);
                    }
                }
            }
            // Also reached when the item has no reduced entry; prio.target then holds its last
            // refreshed box.
            AABB2D destination = prio.target;
            dbgRects.Add(destination);
            destination = ClampToAboveNearestStageInfo(destination);
            dbgRects.Add(destination);
            return Navigate(s, destination);
        }

        /// <summary>
        /// Same as the aggressive Consider, without hunting launched opponents.
        /// </summary>
        private void ConsiderDefensiveApproach()
        {
            UpdateCurrentTarget();
            if (PanicAndRecover())
            {
                prio.approach = ApproachStyle.RecoverPanic;
                return;
            }
            if (ShouldUpdatePriority() || prio.ttype == TargetType.Nothing)
            {
                FindNewTargetAndApproach();
            }
        }

        /// <summary>
        /// Same order as ExecuteAggressiveApproach, without ball or item handling, and keeping an
        /// 8-unit gap instead of 3.
        /// </summary>
        private ComputerController.State ExecuteDefensiveApproach(ComputerController.State s)
        {
            ComputerController.State defense;
            if (InterruptWithDefense(out defense))
            {
                SetNextPrioUpdate(5, 5);
                return defense;
            }

            int mv;
            AABB2D destination;
            if (ConsiderDoingAnAttackOnTarget(out mv))
            {
                SetNextMoveSelectDelay();
                PreventSpam(bmoves.AllMoves[mv].repeatPreventionId);
                return StartMoveImmediate(mv);
            }
            destination = prio.target;
            destination.Move(Vector2.right * Mathf.Sign(prio.toTargetCenter.x) * -8f);
            dbgRects.Add(destination);
            destination = ClampToAboveNearestStageInfo(destination);
            dbgRects.Add(destination);
            return Navigate(s, destination);
        }

        /// <summary>
        /// Passive does not refresh the target; it only watches for danger and the retarget
        /// countdown.
        /// </summary>
        private void ConsiderPassiveApproach()
        {
            if (PanicAndRecover())
            {
                prio.approach = ApproachStyle.RecoverPanic;
                return;
            }
            if (ShouldUpdatePriority() || prio.ttype == TargetType.Nothing)
            {
                FindNewTargetAndApproach();
            }
        }

        /// <summary>
        /// Drifts around its own position, with no attack choice.
        /// </summary>
        private ComputerController.State ExecutePassiveApproach(ComputerController.State s)
        {
            ComputerController.State defense;
            if (InterruptWithDefense(out defense))
            {
                SetNextPrioUpdate(5, 5);
                return defense;
            }

            AABB2D destination = myHurtbox;
            // circle around point
            var fx = ((context.NextFrameIndex + myRA.playerIndex * 33) % 360) * Mathf.Deg2Rad;
            // The destination is this agent's hurtbox moved by an 8-unit offset whose x and y
            // follow the sine and cosine of frame-based angles. Player index shifts them by 33 and
            // 66 degrees so CPUs do not move in step. Example: player 1 at frame index 0 gets an
            // offset of about (4.36, 3.25). One lap takes 360 frames.
            var fy = ((context.NextFrameIndex + myRA.playerIndex * 66) % 360) * Mathf.Deg2Rad;
            var bounce = (Vector2.right * Mathf.Sin(fx) + Vector2.up * Mathf.Cos(fy)) * 8;
            destination.Move(bounce);
            dbgRects.Add(destination);
            destination = ClampToAboveNearestStageInfo(destination);
            dbgRects.Add(destination);
            return Navigate(s, destination);
        }

        /// <summary>
        /// Uses the relaxed panic test, which ignores being below the lowest floor. It does not
        /// refresh the target before deciding, so prio keeps what the last refresh or retarget
        /// stored.
        /// </summary>
        private void ConsiderRecklessApproach()
        {
            if (PanicAndRecover(true))
            {
                prio.approach = ApproachStyle.RecoverPanic;
                return;
            }

            // We're fighting launched opponents
            if (tactics.HuntLaunched && prio.ttype == TargetType.Opponent && meGrounded
                && prio.targetRA.playerAlive)
            {
                GameAgent otherAg;
                GameAgentCPU opCPU;
                if (context.GetAgentFromOrderAdded(prio.targetIndex, out otherAg)
                    && otherAg.TryGetCPU(out opCPU) && opCPU.help.Launched)
                {
                    prio.approach = ApproachStyle.Reckless;
                    nextPrioUpdate = 30;
                }
            }

            if (ShouldUpdatePriority() || prio.ttype == TargetType.Nothing)
            {
                FindNewTargetAndApproach();
            }
        }

        /// <summary>
        /// No defense check, offset or clamp: an attack if one is picked, otherwise straight at the
        /// target's box.
        /// </summary>
        private ComputerController.State ExecuteRecklessApproach(ComputerController.State s)
        {
            int mv;
            if (ConsiderDoingAnAttackOnTarget(out mv))
            {
                SetNextMoveSelectDelay();
                PreventSpam(bmoves.AllMoves[mv].repeatPreventionId);
                return StartMoveImmediate(mv);
            }
            return Navigate(s, prio.target);
        }

        /// <summary>
        /// Panic ends only through a retarget, once a box is below this agent.
        /// </summary>
        private void ConsiderRecoverPanicApproach()
        {
            if (platformBelow)
            {
                FindNewTargetAndApproach();
            }
        }

        /// <summary>
        /// Heads for the stage by aiming at this agent's hurtbox clamped onto the nearest box.
        /// </summary>
        private ComputerController.State ExecuteRecoverPanicApproach(ComputerController.State s)
        {
            AABB2D destination = myHurtbox;
            destination = ClampToAboveNearestStageInfo(destination);
            // If nothing is below and the clamped box still overlaps the hurtbox, it is pushed
            // forward by 0.51 of the remaining horizontal overlap. Example: widths 2 and 10 give a
            // half-sum of 6; centers 1 apart leave 5, a push of 2.55 in the facing direction.
            if (!platformBelow && myHurtbox.Intersects(destination))
            {
                float xgrowth = (myHurtbox.width + destination.width) * 0.5f;
                float movecheck = Mathf.Abs((myHurtbox.center - destination.center).x);
                destination.Move(Vector2.right * myDir * (xgrowth - movecheck) * 0.51f);
            }
            dbgRects.Add(destination);
            return Navigate(s, destination);
        }

        /// <summary>
        /// Decides what to do with a held agent, given its order-added index. Balls are thrown at
        /// the nearest goal when within 10 units (Medicine at once), and players are thrown
        /// straight away. Projectiles and nearby weapons are thrown at the nearest opponent.
        /// Otherwise the holder walks, jumps or drops toward a destination.
        /// </summary>
        private ComputerController.State ExecuteHoldingApproach(int holdingAgent, ComputerController.State s)
        {
            if(prio.approach == ApproachStyle.RecoverPanic)
            {
                // In panic it only throws. Attack alternates with the previous frame, so every
                // other frame is a fresh press.
                s.Attack = !prevInput.Attack;
                return s;
            }
            AABB2D destination = myHurtbox;
            int hRAIndex;
            if (context.cpuinfo.TryGetReducedAgentIndex(holdingAgent, out hRAIndex))
            {
                var hRA = context.cpuinfo.reducedMatchState[hRAIndex];
                GameAgent sball;
                GameAgentSports sports;
                if (hRA.sportsball && context.GetAgentFromOrderAdded(holdingAgent, out sball) && sball.TryGetSports(out sports))
                {
                    bool isMedicine = (sports.ballType == GameModeSports.Ball.Medicine);
                    bool rightSide = (myRA.gameTeam == 0);
                    fromBallToGoal = Vector2.zero;
                    targetGoal = -1;
                    float closestGoalDist = float.MaxValue;
                    for (int i = 0; i < context.cpuinfo.currentGoalCount; ++i)
                    {
                        var goal = context.cpuinfo.goals[i];
                        if (goal.rightHandTeam != rightSide)
                        {
                            continue;
                        }
                        // Same goal choice as ExecuteSportsApproach, but measured from this agent,
                        // since it carries the ball.
                        Vector2 target = goal.bbox.center - goal.goalDir.normalized;
                        float dist = (target - myCenter).sqrMagnitude;
                        if (dist < closestGoalDist)
                        {
                            closestGoalDist = dist;
                            fromBallToGoal = target - myCenter;
                            targetGoal = i;
                        }
                    }

                    // Throws when the aim point is within 10 units (squared 100): the stick is
                    // forced toward the goal on both axes for 3 frames. The vertical part is
                    // zeroed when the height difference is under 5, and the CPU turns Passive for
                    // at least 20 ticks.
                    if (isMedicine || fromBallToGoal.sqrMagnitude < 10f * 10f)
                    {
                        if (!prevInput.Attack)
                        {
                            forceHorizontalCtrl = 3;
                            forceVerticalCtrl = 3;
                            horizontalDir = Mathf.RoundToInt(Mathf.Sign(fromBallToGoal.x));
                            verticalDir = Mathf.RoundToInt(Mathf.Sign(fromBallToGoal.y));
                            if (Mathf.Abs(fromBallToGoal.y) < 5f)
                            {
                                verticalDir = 0;
                            }
                            s.Attack = true;
                            s.Joystick = new Vector2(horizontalDir, verticalDir);
                            prio.approach = ApproachStyle.Passive;
                            SetNextPrioUpdate(20, 20);
                            return s;
                        }
                    }
                    // Out of range: carry the ball to the goal's box.
                    destination = context.cpuinfo.goals[targetGoal].bbox;
                }
                else if (hRA.player)
                {
                    // do you want to throw this player?
                    s.Attack = !prevInput.Attack;
                    // Teammates are thrown toward x = 0, downward when above 5 and upward
                    // otherwise. Opponents are thrown away from x = 0 with a random vertical.
                    if (hRA.gameTeam == myRA.gameTeam)
                    {
                        s.Joystick = new Vector2(Mathf.Sign(myPos.x) * -1f, myPos.y > 5f ? -1f : 1f);
                    }
                    else
                    {
                        s.Joystick = new Vector2(Mathf.Sign(myPos.x), context.nongame_random.Select(3) - 1);
                    }
                    return s;
                }
                else if (hRA.projectile)
                {
                    // A held projectile is aimed at the nearest living opponent: horizontally
                    // toward them, plus vertically only when the height difference exceeds 0.8
                    // times the horizontal one.
                    Vector2 toPlayer;
                    if (GetClosestPlayerOpponent(out toPlayer) > -1)
                    {
                        Vector2 dir = Vector2.zero;
                        dir.x = Mathf.Sign(toPlayer.x);
                        if (Mathf.Abs(toPlayer.y) > Mathf.Abs(toPlayer.x) * 0.8f)
                        {
                            dir.y = Mathf.Sign(toPlayer.y);
                        }
                        s.Joystick = dir;
                        s.Attack = !prevInput.Attack;
                        prio.approach = ApproachStyle.Passive;
                        SetNextPrioUpdate(20, 20);
                        return s;
                    }
                }
                else if (hRA.item)
                {
                    // itemAgentInfo shares indexes with reducedMatchState.
                    GameCPUInfo.ItemInfo iInfo = context.cpuinfo.itemAgentInfo[hRAIndex];
                    if (iInfo.activatedByThrow)
                    {
                        if (iInfo.weapon)
                        {
                            Vector2 toPlayer;
                            if (GetClosestPlayerOpponent(out toPlayer) > -1)
                            {
                                // Weapons fire when an opponent is within 8 units; otherwise the
                                // holder walks toward that opponent.
                                if (toPlayer.sqrMagnitude < 8f * 8f)
                                {
                                    // fire away
                                    Vector2 dir = Vector2.zero;
                                    dir.x = Mathf.Sign(toPlayer.x);
                                    if (Mathf.Abs(toPlayer.y) > Mathf.Abs(toPlayer.x) * 0.8f)
                                    {
                                        dir.y = Mathf.Sign(toPlayer.y);
                                    }
                                    s.Joystick = dir;
                                    s.Attack = !prevInput.Attack;
                                    prio.approach = ApproachStyle.Passive;
                                    SetNextPrioUpdate(20, 20);
                                    return s;
                                }
                                else
                                {
                                    destination.Move(toPlayer);
                                }
                            }
                        }
                        else
                        {
                            // Other throwables are thrown at once. There is no return, so the
                            // movement below still sets the stick while Attack stays pressed.
                            s.Attack = !prevInput.Attack;
                            prio.approach = ApproachStyle.Passive;
                            SetNextPrioUpdate(20, 20);
                        }
                    }
                    else
                    {
                        // Items not used by throwing are carried around an orbit with the same
                        // angles as ExecutePassiveApproach but a radius of 1.
                        destination.Move((Vector2.right * Mathf.Sin(((context.NextFrameIndex + myRA.playerIndex * 33) % 360) * Mathf.Deg2Rad)
                            + Vector2.up * Mathf.Cos(((context.NextFrameIndex + myRA.playerIndex * 66) % 360) * Mathf.Deg2Rad)));
                    }
                }
            }
            // From here the movement follows Navigate's grounded part: head toward the destination
            // unless already overlapping it horizontally, and probe 4 units ahead from one unit
            // above the feet.
            destination = ClampToAboveNearestStageInfo(destination);
            Vector2 dirholding = s.Joystick;
            var mbgdit = Mathf.Abs(myHurtbox.XdistTo(destination));
            if (mbgdit > 0f)
            {
                dirholding.x = Mathf.Sign(destination.center.x - myCenter.x);
            }
            Vector2 step0 = (Vector2)agent.GetPosition() + Vector2.up;
            Vector2 dirness = step0 + Vector2.right * 4 * dirholding.x;
            // Falling ahead means no floor within 3 below the probe, or the movement state reports
            // an edge.
            bool aboutToFall = !CheckStage(dirness, dirness + Vector2.down * 3f, StageLine.WallType.FLOOR) || (movement.MovementState.atEdge != 0);
            bool crowdedSteps = false;
            if (meGrounded && myRA.crowding && dirholding.x != 0f)
            {
                int pcount = context.cpuinfo.currentReducedAgentCount;
                AABB2D steps = myHurtbox;
                steps.Move(Vector2.right * 3f * Mathf.Sign(dirholding.x));
                for (int i = 0; i < pcount; ++i)
                {
                    var crowd = context.cpuinfo.reducedMatchState[i];
                    if (crowd.crowding && steps.Intersects(crowd.hurtbox))
                    {
                        crowdedSteps = true;
                        break;
                    }
                }
            }
            float heightDif = destination.bottom.y - myHurtbox.bottom.y;
            // Jump, holding it 4 frames, when grounded and the way ahead is crowded, falls away or
            // hits a wall. Also jump when the destination is within 5 units across and more than 4
            // higher. A fresh press is required, so this cannot fire two frames running.
            if (meGrounded && (crowdedSteps || aboutToFall || CheckStage(step0, dirness, StageLine.WallType.WALLS) || (
                mbgdit < 5f && heightDif > 4f)))
            {
                if ((jumpFrames == 0) && !prevInput.Jump)
                {
                    s.Jump = true;
                    jumpFrames = 4;
                }
            }
            else if (meGrounded && mbgdit < 5f)
            {
                // Close to a destination more than 4 lower while standing on a fall-through
                // surface: press down and jump, forcing down for 5 frames, to drop through.
                if(heightDif < -4f && movement.MovementState.parent.Solid == StageLine.Solidity.FALL)
                {
                    if (!prevInput.Jump)
                    {
                        dirholding.y = -1;
                        s.Jump = true;
                        forceVerticalCtrl = 5;
                        verticalDir = -1;
                        jumpFrames = 5;
                    }
                }
            }
            s.Joystick = dirholding;
            return s;
        }

        /// <summary>
        /// Returns the reduced index of the nearest living player on another game team and the
        /// vector from this agent's center to that player's hurtbox center. With no such player it
        /// returns -1 and a zero vector.
        /// </summary>
        private int GetClosestPlayerOpponent(out Vector2 closestDiff)
        {
            int pcount = context.cpuinfo.currentReducedAgentCount;
            float dist = float.MaxValue;
            int target = -1;
            closestDiff = Vector2.zero;
            for (int i = 0; i < pcount; ++i)
            {
                var fight = context.cpuinfo.reducedMatchState[i];
                if (fight.player && fight.playerAlive && fight.gameTeam != myRA.gameTeam)
                {
                    var of = fight.hurtbox.center - myCenter;
                    if (of.sqrMagnitude < dist)
                    {
                        dist = of.sqrMagnitude;
                        target = i;
                        closestDiff = of;
                    }
                }
            }
            return target;
        }

        /// <summary>
        /// Launch response. On the first state frame with DI enabled, it tests no input and both
        /// directions along the DI axis. It picks the first whose predicted path hits the stage,
        /// else the one ending farthest from a blastzone. Later frames, with teching enabled, check
        /// whether the next few frames of motion meet the stage and sometimes press Defend.
        /// </summary>
        private ComputerController.State ExecuteLaunchedApproach()
        {
            ComputerController.State s = new ComputerController.State();
            // CurrentStateFrame < 1 limits DI to the launch's first frame.
            if ((state.CurrentStateFrame < 1f) && tactics.DI)
            { 
                float diatk = combat.LastDIIn;
                float diintensity = combat.LastDIOut;
                AtkProp.DIType ditype = combat.LastDIType;
                
                // simulate DI along both directions of the DI axis
                Vector2 destP = combat.lastLaunchApproximateDestination;
                Vector2 dir = destP - myCenter;
                Vector2 sdir = dir.normalized;

                Vector2 primaryDest = destP, dirRight = destP;
                // Horizontal DI pushes along x and every other type along y. Each candidate point
                // is the untouched destination rotated about this agent's center by
                // GameRules.GetDIRotation, or left untouched when the rotation is 0.
                Vector2 diAxis = (ditype == AtkProp.DIType.Horizontal ? Vector2.right : Vector2.up);
                float dRot = GameRules.GetDIRotation(sdir, myDir, ditype, diAxis, diatk, diintensity);
                float dRotR = GameRules.GetDIRotation(sdir, myDir, ditype, -diAxis, diatk, diintensity);
                if (dRot != 0)
                {
                    primaryDest = myCenter + VectorUtility.Rotate(dir, dRot);
                }
                if (dRotR != 0)
                {
                    dirRight = myCenter + VectorUtility.Rotate(dir, dRotR);
                }

                var d0 = new PossibleDI
                {
                    input = Vector2.zero,
                    distToBlastZone = context.blastzones.GetClosestDist(destP),
                    toStage = CheckStage(myCenter, destP, StageLine.WallType.ANY),
                };
                var dr = new PossibleDI
                {
                    input = diAxis,
                    distToBlastZone = context.blastzones.GetClosestDist(primaryDest),
                    toStage = CheckStage(myCenter, primaryDest, StageLine.WallType.ANY),
                };
                var dl = new PossibleDI
                {
                    input = -diAxis,
                    distToBlastZone = context.blastzones.GetClosestDist(dirRight),
                    toStage = CheckStage(myCenter, dirRight, StageLine.WallType.ANY),
                };

                // Preference order when reaching the stage: no input, then +axis, then -axis.
                var final = d0;
                if (!final.toStage)
                {
                    if (dr.toStage)
                    {
                        final = dr;
                    }
                    else if (dl.toStage)
                    {
                        final = dl;
                    }
                }
                // When nothing reaches the stage, the largest blastzone distance wins, with ties
                // kept by the earlier candidate because the tests are strict.
                if (!final.toStage)
                {
                    // determine from blastzones, the least bad option
                    float besbz = d0.distToBlastZone;
                    final = d0;
                    if (dr.distToBlastZone > besbz)
                    {
                        besbz = dr.distToBlastZone;
                        final = dr;
                    }
                    if (dl.distToBlastZone > besbz)
                    {
                        final = dl;
                    }
                }

                s.Joystick = final.input;
            }
            else if (tactics.Teching)
            {
                // is it worth teching
                bool goingToTech = false;

                // Predicted motion over 3 frames: JumpVel divided by 60, times 3, times
                // agent.move_dt. Each side of the current quad that faces the motion is swept
                // along it, and any stage contact makes a tech worth trying. Zero motion skips the
                // test.
                Vector2 displace = jumps.JumpVel * 0.01666666666666666666666666666667f
                    * 3f * agent.move_dt;
                var mqq = movement.MovementState.currentQuad;
                if (displace != Vector2.zero)
                {
                    if (displace.y >= 0)
                    {
                        if (CheckStage(mqq.top, mqq.top + displace, (StageLine.WallType.NOTFLOOR)))
                        {
                            goingToTech = true;
                        }
                    }
                    if (displace.y <= 0)
                    {
                        if (CheckStage(mqq.bottom, mqq.bottom + displace, (StageLine.WallType.CEIL | StageLine.WallType.WALLS | StageLine.WallType.FLOOR)))
                        {
                            goingToTech = true;
                        }
                    }
                    if (displace.x >= 0)
                    {
                        if (CheckStage(mqq.right, mqq.right + displace, (StageLine.WallType.CEIL | StageLine.WallType.WALLS | StageLine.WallType.FLOOR)))
                        {
                            goingToTech = true;
                        }
                    }
                    if (displace.x <= 0)
                    {
                        if (CheckStage(mqq.left, mqq.left + displace, (StageLine.WallType.CEIL | StageLine.WallType.FLOOR)))
                        {
                            goingToTech = true;
                        }
                    }
                }

                if (goingToTech)
                {
                    // The chance argument shrinks with skill: 9 at level 1, 1 at level 9.
                    if (context.nongame_random.Select(10 - skillLevel) == 0)
                    {
                        s.Defend = true;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Getting up: wait 30 + (9 - skillLevel) * 5 state frames (70 at level 1, 30 at level 9).
        /// Then cycle attack, right, left and up by frame index modulo 4.
        /// </summary>
        private ComputerController.State ExecuteDownedApproach()
        {
            ComputerController.State s = new ComputerController.State
            {
                Jump = false,
                Joystick = Vector2.zero,
            };
            if (state.CurrentStateFrame > (30 + (9 - skillLevel) * 5))
            {
                switch (context.NextFrameIndex % 4)
                {
                    default: break;
                    case 0: s.Attack = true; break;
                    case 1: s.Joystick = Vector2.right; break;
                    case 2: s.Joystick = Vector2.left; break;
                    case 3: s.Joystick = Vector2.up; break;
                }
            }
            return s;
        }

        /// <summary>
        /// Ledge hang: wait 10 + (9 - skillLevel) * 3 state frames (34 at level 1, 10 at level 9).
        /// Then cycle attack, defend, jump, forward and back by frame index modulo 5.
        /// </summary>
        private ComputerController.State ExecuteHangApproach()
        {
            ComputerController.State s = new ComputerController.State
            {
                Jump = false,
                Joystick = Vector2.zero,
            };
            if (state.CurrentStateFrame > (10 + (9 - skillLevel) * 3))
            {
                switch (context.NextFrameIndex % 5)
                {
                    default: break;
                    case 0: s.Attack = true; break;
                    case 1: s.Defend = true; break;
                    case 2: s.Jump = true; break;
                    case 3: s.Joystick = Vector2.right * myDir; break;
                    case 4: s.Joystick = Vector2.left * myDir; break;
                }
            }
            return s;
        }
        
        /// <summary>
        /// Looks for threats and, inside the skill window, returns true with a reaction: grab an
        /// incoming projectile, block, jump, air dash, air jump, or run 10 units away. It returns
        /// false when nothing threatens or the window is closed.
        /// </summary>
        private bool InterruptWithDefense(out ComputerController.State s)
        {
            s = default(ComputerController.State);

            int pcount = context.cpuinfo.currentReducedAgentCount;
            bool thereIsHitbox = false;
            bool blockable = false;
            bool airblockable = false;
            bool grabbable = false;
            Vector2 inputdir = Vector2.zero;

            // This agent's hurtbox is projected 3 and 15 frames ahead and compared with enemy
            // hitboxes projected the same spans. The close pair means a hit is imminent, the far
            // pair only that one is on its way. cMeAreaClose, the hurtbox grown by 5, catches
            // attackers whose hitbox is not out yet.
            AABB2D cMeHitbox = myRA.ProjectHurtbox(3);
            AABB2D cMeHurtbox = myRA.ProjectHurtbox(15);
            AABB2D cMeAreaClose = myHurtbox;
            cMeAreaClose.Grow(5);
            int numofAttackers = 0;
            bool incomingProjectile = false;
            int projectileDirection = 0;

            for (int i = 0; i < pcount; ++i)
            {
                var pinfo = context.cpuinfo.reducedMatchState[i];

                // is it not an enemy
                if (!GameRules.EnemyTeams(myRA.defendTeam, pinfo.attackTeam))
                {
                    // Skips agents whose attack team is not hostile to this agent's defend team.
                    continue;
                }

                // is there a hitbox visible?
                if (pinfo.hasHitbox)
                {
                    // attacker forecast
                    AABB2D theirHitbox = pinfo.ProjectHitbox(3);
                    AABB2D theirHurtbox = pinfo.ProjectHitbox(15);

                    // if I'm to be touched, or touch with close enough attacks, consider this a hit
                    if (cMeHitbox.Intersects(theirHitbox))
                    {
                        // Imminent: a grab cannot be blocked, other hits can be blocked on the
                        // ground, and the stick is pushed 3 units away per attacker.
                        grabbable = grabbable || pinfo.grabbing;
                        blockable = blockable || (meGrounded && !pinfo.grabbing);
                        thereIsHitbox = true;
                        airblockable = airblockable || !meGrounded;
                        inputdir += Vector2.right * Mathf.Sign(myCenter.x - pinfo.hitbox.center.x) * 3f;
                        numofAttackers++;
                        // A projectile counts as incoming only when its box overlaps this agent's
                        // vertically (zero YdistTo), so grabbing it head-on makes sense.
                        if (pinfo.projectile && cMeHitbox.YdistTo(theirHitbox) == 0f)
                        {
                            incomingProjectile = true;
                            projectileDirection = Mathf.RoundToInt(Mathf.Sign(myCenter.x - pinfo.hitbox.center.x));
                        }
                    }
                    else if (cMeHurtbox.Intersects(theirHurtbox))
                    {
                        // On its way but not imminent: marks a threat without enabling a block or
                        // a push away.
                        grabbable = grabbable || pinfo.grabbing;
                        thereIsHitbox = true;
                        airblockable = airblockable || !meGrounded;
                        numofAttackers++;
                    }
                }
                else if (pinfo.player && pinfo.playerAlive && cMeAreaClose.Intersects(pinfo.hurtbox))
                {
                    // we will maybe defend against attackers who are facing us or headed our way
                    float xdif = Mathf.Sign(myCenter.x - pinfo.hurtbox.center.x);
                    // A close player without a hitbox counts only when facing or moving toward
                    // this agent and its CPU help says it is attacking. It then allows blocking
                    // and pushes 2 units away.
                    if (xdif == pinfo.dir || Mathf.Sign(pinfo.moveVel.x) == xdif)
                    {
                        GameAgent chkAtk;
                        GameAgentCPU cTargAtk;
                        if (context.GetAgentFromOrderAdded(pinfo.orderIndex, out chkAtk)
                            && chkAtk.TryGetCPU(out cTargAtk))
                        {
                            var helpiso = cTargAtk.help;
                            if (helpiso.DoingAttack || helpiso.DoingStrongAttack || helpiso.DoingSpecialAttack)
                            {
                                blockable = blockable || meGrounded;
                                thereIsHitbox = true;
                                airblockable = airblockable || !meGrounded;
                                inputdir += Vector2.right * Mathf.Sign(myCenter.x - pinfo.hitbox.center.x) * 2f;
                                numofAttackers++;
                            }
                        }
                    }
                }
            }

            // tactics check
            if (!tactics.Blocking)
            {
                // With the Blocking tactic off no block is tried, but the other reactions still
                // are.
                blockable = false;
            }

            // if something is about to touch me
            if (grabbable || blockable || thereIsHitbox || airblockable || inputdir != Vector2.zero)
            {
                // Reacts only while frame index modulo 100 is below skillLevel times 10: level 3
                // reacts on frames 0 to 29 of each hundred. The window is a run of consecutive
                // frames, not a random draw.
                if (context.NextFrameIndex % 100 < (skillLevel * 10))
                {
                    // A grab cannot be blocked, so blocking is dropped.
                    if (grabbable)
                    {
                        blockable = false; // dont block grabs
                    }

                    // Air reactions need floor within 10 below a point 4 units toward the escape
                    // side. Mathf.Sign gives 1 for 0, so with no push that point is to the right.
                    Vector2 step0 = myCenter + Vector2.right * Mathf.Sign(inputdir.x) * 4f;
                    if (airblockable)
                    {
                        if (!CheckStage(step0, step0 + Vector2.down * 10f, StageLine.WallType.FLOOR))
                        {
                            airblockable = false;
                        }
                    }

                    // Only x can be nonzero here; it is clamped to a unit stick value.
                    inputdir.x = Mathf.Clamp(inputdir.x, -1f, 1f);
                    s.Joystick = inputdir;

                    if (meGrounded)
                    {
                        if (incomingProjectile)
                        {
                            if (!(prevInput.Defend && prevInput.Attack))
                            {
                                // A projectile grab needs a fresh Attack-plus-Defend, a random
                                // chance and an open grab input.
                                if ((context.nongame_random.Select(15 - skillLevel) == 0)
                                && (input.standardInputTrigger.cfg.Check(
                                    GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.Grab)))
                                {
                                    // we try grab 
                                    s.Defend = true;
                                    s.Attack = true;
                                    s.Joystick = Vector2.right * projectileDirection;
                                    return true;
                                }
                            }
                        }
                        if (blockable)
                        {
                            // Once blocking, Defend stays held while threats remain; starting a
                            // block is left to a random chance.
                            if (prevInput.Defend || context.nongame_random.Select(15 - skillLevel) == 0)
                            {
                                s.Joystick = Vector2.zero;
                                s.Defend = true;
                                return true;
                            }
                        }
                        if (thereIsHitbox && (!prevInput.Jump) && (
                            (context.nongame_random.Select(15 - skillLevel) == 0)
                            && (input.standardInputTrigger.cfg.Check(
                                GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.Jump))))
                        {
                            s.Jump = true;
                            return true;
                        }
                    }
                    else
                    {
                        if (incomingProjectile)
                        {
                            if (!(prevInput.Defend && prevInput.Attack))
                            {
                                if ((context.nongame_random.Select(15 - skillLevel) == 0)
                                && (input.standardInputTrigger.cfg.Check(
                                    GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirGrab)))
                                {
                                    // we try grab 
                                    s.Defend = true;
                                    s.Attack = true;
                                    s.Joystick = Vector2.right * projectileDirection;
                                    return true;
                                }
                            }
                        }
                        // In the air, Defend is the air dash input, used when dashes remain and
                        // the tactic is on.
                        if (airblockable && !prevInput.Defend)
                        {
                            if (tactics.AirDash && hasDash)
                            {
                                if ((context.nongame_random.Select(15 - skillLevel) == 0)
                                && (input.standardInputTrigger.cfg.Check(
                                    GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirDash)))
                                {
                                    s.Defend = true;
                                    return true;
                                }
                            }
                        }

                        if (thereIsHitbox && (!prevInput.Jump) && hasJump && (
                            (context.nongame_random.Select(15 - skillLevel) == 0) &&
                            (input.standardInputTrigger.cfg.Check(
                                GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirJump))))
                        {
                            s.Jump = true;
                            return true;
                        }
                    }
                    // escape by avoidance of the attack (move away)
                    AABB2D destination = myHurtbox;
                    destination.Move(Vector2.right * 10f * Mathf.Sign(inputdir.x));
                    dbgRects.Add(destination);
                    destination = ClampToAboveNearestStageInfo(destination);
                    dbgRects.Add(destination);
                    s = Navigate(s, destination);
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Targeting

        /// <summary>
        /// Refreshes prio from the reduced state for prio.targetIndex: the target box (hurtbox, or
        /// hitbox if it has none), its center, and the vector and squared distance from this
        /// agent's center. Opponents also copy their CPU help. With no reduced entry, ttype becomes
        /// Nothing and the other fields keep their old values.
        /// </summary>
        private void UpdateCurrentTarget()
        {
            int index;
            if (context.cpuinfo.TryGetReducedAgentIndex(prio.targetIndex, out index))
            {
                var ra = context.cpuinfo.reducedMatchState[index];
                prio.target = ra.hasHurtbox ? ra.hurtbox : ra.hitbox;
                prio.targetRA = ra;
                GameAgent target;
                if (context.GetAgentFromOrderAdded(prio.targetIndex, out target))
                {
                    prio.targetCenter = (Vector2)target.GetCenter();
                    Vector2 centerDif = prio.targetCenter - (Vector2)agent.GetCenter();
                    prio.toTargetCenter = centerDif;
                    prio.toTargetLenSqr = centerDif.sqrMagnitude;

                    GameAgentCPU cpuOther;
                    if( prio.ttype == TargetType.Opponent && target.TryGetCPU(out cpuOther))
                    {
                        prio.targetCPU = cpuOther.help;
                    }
                }
            }
            else
            {
                prio.ttype = TargetType.Nothing; // invalid target
            }
        }

        /// <summary>
        /// Parallel lists: reduced indexes of candidates and the running weight total after each
        /// one, so one random draw over the total picks in proportion.
        /// </summary>
        private List<int> potentialTargets = new List<int>();
        private List<float> potentialTargetWeights = new List<float>();

        /// <summary>
        /// Picks the next target and approach. In Sports mode, the teammate nearest the ball (or
        /// the teammate holding it) goes for the ball, or for an opponent holding it. Everyone else
        /// draws from opponents, threatening projectiles and useful items by weight. Lower levels
        /// may skip targeting by chance, and the next retarget delay is set.
        /// </summary>
        private void FindNewTargetAndApproach()
        {
            potentialTargets.Clear();
            potentialTargetWeights.Clear();
            float totalw = 0f;

            bool weightStocks = context.mode == GameModeSetup.Mode.Stock;
            int myStock = context.stockindex.GetStockCount(myRA.playerIndex);

            Vector2 mypos = (Vector2)agent.GetCenter();
            var myIndex = agent.addedToContextOrder;
            int myTeam = agent.gameteam;
            int myDefTeam = agent.defendteam;

            int pcount = context.cpuinfo.currentReducedAgentCount;

            if (context.mode == GameModeSetup.Mode.Sports)
            {
                bool foundBall = false;
                bool foundBallGrabTarget = false;
                int ballGrabber = -1;
                int ballIndex = -1;
                Vector2 ballpos = Vector2.zero;
                for (int i = 0; i < pcount; ++i)
                {
                    var which = context.cpuinfo.reducedMatchState[i];

                    // Only the first ball entry is used; any failed lookup stops the search before
                    // a holder is recorded.
                    if (which.sportsball)
                    {
                        // unique case
                        GameAgent ball;
                        GameAgentSports sports;
                        if (!context.GetAgentFromOrderAdded(which.orderIndex, out ball)
                            || !ball.TryGetSports(out sports))
                        {
                            break;
                        }
                        if (!sports.liveconfig.activeBall)
                        {
                            break;
                        }
                        ballpos = (Vector2)ball.GetCenter();
                        foundBall = true;
                        ballIndex = which.orderIndex;
                        if (!context.grabindex.TryGetGrabbing(which.orderIndex, out int grabber))
                        {
                            break;
                        }
                        foundBallGrabTarget = true;
                        ballGrabber = grabber;
                        break;
                    }
                }

                if (foundBall)
                {
                    // who is the closest player to the ball and make that your target
                    int closestPlayer = -1;
                    float closestDist = float.MaxValue;
                    for (int i = 0; i < pcount; ++i)
                    {
                        var guy = context.cpuinfo.reducedMatchState[i];

                        // Candidates include this agent. A teammate already holding the ball is
                        // chosen outright.
                        if (guy.player && guy.playerAlive
                            && guy.gameTeam == myTeam)
                        {
                            if (foundBallGrabTarget && ballGrabber == guy.orderIndex)
                            {
                                closestPlayer = ballGrabber;
                                break;
                            }
                            float dist = (ballpos - guy.hurtbox.center).sqrMagnitude;
                            if (dist < closestDist)
                            {
                                closestPlayer = guy.orderIndex;
                                closestDist = dist;
                            }
                        }
                    }
                    // Only the chosen teammate goes for the ball; other agents fall through to
                    // normal targeting.
                    if (closestPlayer == myRA.orderIndex)
                    {
                        // Someone else holds the ball; they cannot be a teammate here, so that
                        // holder becomes an Opponent target.
                        if (foundBallGrabTarget && ballGrabber != myRA.orderIndex)
                        {
                            prio.ttype = TargetType.Opponent;
                            prio.approach = ApproachStyle.Aggressive;
                            prio.targetIndex = ballGrabber;
                        }
                        else
                        {
                            prio.ttype = TargetType.SportsBall;
                            prio.approach = ApproachStyle.Aggressive;
                            prio.targetIndex = ballIndex;
                        }
                        UpdateCurrentTarget();
                        SetNextPrioUpdate(120, 120);

                        return;
                    }
                }
            }

            // first, let's scan existing items around
            for (int i = 0; i < pcount; ++i)
            {
                var target = context.cpuinfo.reducedMatchState[i];

                // target is not self
                if (target.orderIndex == myIndex)
                {
                    continue;
                }

                // if the target is not an ally
                if (target.gameTeam == myTeam)
                {
                    // Anything on this agent's game team is skipped.
                    continue;
                }

                if (target.sportsball)
                {
                    continue;
                }

                if (target.player && target.playerAlive)
                {
                    potentialTargets.Add(i);

                    // Players weigh 2, plus 2 * theirStock - myStock in stock mode when they have
                    // more stocks. Example: 3 stocks against 1 adds 5, for a weight of 7.
                    totalw += 2;

                    if (weightStocks)
                    {
                        int ts = context.stockindex.GetStockCount(target.playerIndex);
                        if (ts > myStock)
                        {
                            totalw += 2 * ts - myStock;
                        }
                    }
                    potentialTargetWeights.Add(totalw);
                }
                // friendly projectiles are ignored
                else if (target.projectile && GameRules.EnemyTeams(myDefTeam, target.attackTeam))
                {
                    // lets see if the projectile is headed towards us
                    var tcenter = target.hitbox.center;
                    // A projectile qualifies when its speed along the line to this agent exceeds
                    // the distance, so dot(velocity, toMe) must top the squared distance. Its
                    // weight is speed squared over distance squared: velocity (10, 0) from 5 units
                    // away gives dot 50 over 25, and weight 4. At distance 0 the weight is 1.
                    Vector2 tome = mypos - tcenter;
                    var mv2 = target.moveVel;

                    var dott = Vector2.Dot(mv2, tome);
                    var selfish = tome.sqrMagnitude > 0 ? (mv2.sqrMagnitude / tome.sqrMagnitude) : 1f;
                    if(dott > tome.sqrMagnitude)
                    {
                        potentialTargets.Add(i);
                        totalw += selfish;
                        potentialTargetWeights.Add(totalw);
                    }
                }
                else if (target.item)
                {
                    // Items need a positive interest weight, must be beneficial or a weapon, and
                    // must react to grab, hit or throw; their weight is interestWeight.
                    GameCPUInfo.ItemInfo iInfo = context.cpuinfo.itemAgentInfo[i];
                    if(iInfo.interestWeight <= 0f)
                    {
                        continue;
                    }
                    // only beneficial items and weapons are worth approaching
                    if (!(iInfo.beneficial || iInfo.weapon))
                    {
                        continue;
                    }
                    if ((iInfo.activatedByGrab || iInfo.activatedByHit || iInfo.activatedByThrow))
                    {
                        potentialTargets.Add(i);
                        totalw += iInfo.interestWeight;
                        potentialTargetWeights.Add(totalw);
                    }
                }
            }

            int p = potentialTargets.Count;
            // The agent stays untargeted and Passive for at least 30 ticks when there are no
            // candidates, or always at level 0. At levels 1 to 8 the same happens on a Ratio(1, 64
            // / (10 - skillLevel)) chance, using integer division: 7 at level 1, 32 at level 8.
            // Level 9 and above never skip this way.
            if (p == 0 || (skillLevel <= 8 && (skillLevel < 1 || context.nongame_random.Ratio(1, 64 / (10 - skillLevel)))))
            {
                prio.ttype = TargetType.Nothing;
                prio.approach = ApproachStyle.Passive;

                // if theres no prio to consider, lets look every 30 frames
                SetNextPrioUpdate(30, 30);
                return;
            }

            // Weighted pick: the first candidate whose running total exceeds the draw. Example:
            // totals 2, 7, 11 and a draw of 5 pick the second.
            float randomrange = context.nongame_random.RangeFloat(0, totalw);
            int selectedPIndex = 0;

            for (int i = 0; i < p; ++i)
            {
                if (randomrange < potentialTargetWeights[i])
                {
                    // range of this item is selected
                    selectedPIndex = i;
                    break;
                }
            }

            // final priority target
            var sp = context.cpuinfo.reducedMatchState[potentialTargets[selectedPIndex]];

            // A candidate that is neither player nor item can only be a projectile here.
            prio.ttype = sp.player ? TargetType.Opponent : sp.item ? TargetType.Item : TargetType.Projectile;
            prio.targetIndex = sp.orderIndex;
            UpdateCurrentTarget();

            // approach style
            if (context.nongame_random.Ratio(7, 3))
            {
                // Ratio(7, 3) decides between Aggressive and Defensive. Items always become
                // Aggressive, since only ExecuteAggressiveApproach hands off to
                // ExecuteItemApproach.
                prio.approach = ApproachStyle.Aggressive;
            }
            else
            {
                prio.approach = ApproachStyle.Defensive;
            }

            // determine action overrides
            if (prio.ttype == TargetType.Item)
            {
                prio.approach = ApproachStyle.Aggressive;
            }

            // Retarget delays: at least 20 ticks in Sports mode, 30 when Defensive, 120 otherwise.
            if(context.mode == GameModeSetup.Mode.Sports)
            {
                SetNextPrioUpdate(20, 20);
                return;
            }
            else if(prio.approach == ApproachStyle.Defensive)
            {
                SetNextPrioUpdate(30, 30);
                return;
            }
            else
            {
                SetNextPrioUpdate(120, 120);
                return;
            }
        }

        /// <summary>
        /// Danger test, made only when no box is below this agent: below the stage's lowest floor
        /// (skipped when relaxed), or within 5 units of the blast box's bottom or sides. The top is
        /// never checked.
        /// </summary>
        private bool PanicAndRecover(bool relaxed = false)
        {
            // Are we above a platform?
            if (!platformBelow)
            {
                // Are we above ground?
                if (!relaxed && myPos.y < context.stage.LowestFloorY())
                {
                    return true;
                }

                // Are we near the blastzones?
                AABB2D blast = context.blastzones.GetBlastBox();
                if (myPos.y < blast.botr.y + 5 || myPos.x < blast.topl.x + 5 || myPos.x > blast.botr.x - 5)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Destination

        /// <summary>
        /// Move-pick cooldown in calls: 100 - skillLevel squared, which is 99 at level 1 and 19 at
        /// level 9.
        /// </summary>
        private void SetNextMoveSelectDelay()
        {
            selectMoveDelay = 100 - skillLevel * skillLevel;
        }

        /// <summary>
        /// Chooses an attack on the current target. While the cooldown runs it only counts down.
        /// Otherwise it ranks moves with Recovery banned and, on a Ratio(skillLevel, 4) chance,
        /// picks uniformly among the first randomMovesBySkillLevel[skillLevel] ranked moves that
        /// could hit and score at least minScore. It returns false with -1 when none qualify.
        /// </summary>
        private bool ConsiderDoingAnAttackOnTarget(out int moveIndex, float minScore = 0f)
        {
            if (selectMoveDelay > 0)
            {
                selectMoveDelay--;
                moveIndex = -1;
                return false;
            }
            var found = FindPotentialMovesFromAllTags(CPUMovesetData.Tag.Recovery);
            if (found > 0 && context.nongame_random.Ratio(skillLevel, 4))
            {
                // go for it
                int randomMoves = randomMovesBySkillLevel[skillLevel];

                // randomness
                int options = 0;
                // The first pass counts qualifying moves up to the cap; the second returns the one
                // at the drawn position. With no qualifying move the second pass never matches, so
                // the method falls through to false.
                for (int i = 0; i < found && options < randomMoves; ++i)
                {
                    var potMove = potentialMoves[i];

                    if (potMove.PotentialHit && potMove.Score >= minScore)
                    {
                        options++;
                    }
                }
                int random = context.nongame_random.Select(options);
                options = 0;
                for (int i = 0; i < found && options < randomMoves; ++i)
                {
                    var potMove = potentialMoves[i];

                    if (potMove.PotentialHit && potMove.Score >= minScore)
                    {
                        options++;
                        if (random < options)
                        {
                            moveIndex = potMove.Index;
                            return true;
                        }

                    }
                }
            }
            moveIndex = -1;
            return false;
        }
        /// <summary>
        /// Same selection with explicit search and ban tags instead of banning Recovery; the
        /// callers pass every tag plus a ban list.
        /// </summary>
        private bool ConsiderDoingAnAttackOnTarget(out int moveIndex, 
            CPUMovesetData.Tag searchTags, CPUMovesetData.Tag banTags, float minScore = 0f)
        {
            if (selectMoveDelay > 0)
            {
                selectMoveDelay--;
                moveIndex = -1;
                return false;
            }
            var found = FindPotentialMoves(searchTags, banTags);
            if (found > 0 && context.nongame_random.Ratio(skillLevel, 4))
            {
                // go for it
                int randomMoves = randomMovesBySkillLevel[skillLevel];

                // randomness
                int options = 0;
                for (int i = 0; i < found && options < randomMoves; ++i)
                {
                    var potMove = potentialMoves[i];

                    if (potMove.PotentialHit && potMove.Score >= minScore)
                    {
                        options++;
                    }
                }
                int random = context.nongame_random.Select(options);
                options = 0;
                for (int i = 0; i < found && options < randomMoves; ++i)
                {
                    var potMove = potentialMoves[i];

                    if (potMove.PotentialHit && potMove.Score >= minScore)
                    {
                        options++;
                        if (random < options)
                        {
                            moveIndex = potMove.Index;
                            return true;
                        }

                    }
                }
            }
            moveIndex = -1;
            return false;
        }

        /// <summary>
        /// Moves bbox so it sits over a Ground/Platform box. It prefers a box it overlaps
        /// horizontally, first the nearest one at or under its bottom, else the nearest above. With
        /// no overlap, the box with the smallest horizontal gap is used. bbox is then shifted into
        /// that box's x span and raised so its bottom is not under the box's bottom edge; it is
        /// never lowered.
        /// </summary>
        private AABB2D ClampToAboveNearestStageInfo(AABB2D bbox)
        {
            int infoCount = context.cpuinfo.currentStageInfo;
            int closestIndex = -1;
            float xdelta = float.MaxValue;
            bool ongnd = false;
            bool ondelta = false;
            for (var i = 0; i < infoCount; ++i)
            {
                GameCPUInfo.StageInfo info = context.cpuinfo.stageInfo[i];
                if (info.type != StageCPUInfo.Type.Ground && info.type != StageCPUInfo.Type.Platform)
                {
                    continue;
                }
                // Until an overlapping box is found, xdelta is a horizontal gap; after that it
                // holds how far bbox's bottom is above the chosen box's bottom.
                if (!ongnd)
                {
                    float xdist = bbox.XdistTo(info.bbox);
                    if (xdist == 0f)
                    {
                        ongnd = true;
                        closestIndex = i;
                        xdelta = bbox.botr.y - info.bbox.botr.y;
                        ondelta = xdelta >= 0f;
                    }
                    else if (xdist < xdelta)
                    {
                        closestIndex = i;
                        xdelta = xdist;
                    }
                }
                else
                {
                    if (bbox.XdistTo(info.bbox) != 0f)
                    {
                        continue;
                    }
                    float yg = bbox.botr.y - info.bbox.botr.y;
                    if (ondelta)
                    {
                        if (yg >= 0f && yg < xdelta)
                        {
                            xdelta = yg;
                            closestIndex = i;
                        }
                    }
                    else
                    {
                        // The first box found at or under bbox replaces any box above it, and from
                        // then on only nearer boxes under it can win.
                        if (yg >= 0f)
                        {
                            ondelta = true;
                            xdelta = yg;
                            closestIndex = i;
                        }
                        else if (yg > xdelta)
                        {
                            xdelta = yg;
                            closestIndex = i;
                        }
                    }
                }
            }

            if (closestIndex > -1)
            {
                var row = context.cpuinfo.stageInfo[closestIndex].bbox;
                // Example: a bbox spanning x 10 to 12, over a box spanning 0 to 8, is moved 4 left
                // to span 6 to 8.
                if (bbox.topl.x < row.topl.x)
                {
                    bbox.Move(Vector2.right * (row.topl.x - bbox.topl.x));
                }
                if (bbox.botr.x > row.botr.x)
                {
                    bbox.Move(Vector2.right * (row.botr.x - bbox.botr.x));
                }
                if (bbox.botr.y < row.botr.y)
                {
                    bbox.Move(Vector2.up * (row.botr.y - bbox.botr.y));
                }
            }
            return bbox;
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Steers toward touch: sets horizontal input toward it, and hands off to NavigateHelpless
        /// when airborne and helpless. It jumps over walls and crowds and stops or takes platform
        /// moves at ledges and in the air. It jumps, air jumps or air dashes when touch is more
        /// than 5 higher, and drops through thin floors when it is more than 5 lower.
        /// </summary>
        private ComputerController.State Navigate(ComputerController.State s, AABB2D touch)
        {
            Vector2 direction = s.Joystick;
            // Horizontal input is set only while not already overlapping touch across; otherwise
            // the incoming x is kept.
            var xxdif = Mathf.Abs(myHurtbox.XdistTo(touch));
            if (xxdif > 0f)
            {
                direction.x = Mathf.Sign(touch.center.x - myCenter.x);
            }

            // step0 is one unit above the feet, and dirness 4 units ahead of it in the travel
            // direction; with no horizontal input they are the same point.
            Vector2 step0 = (Vector2)agent.GetPosition() + Vector2.up;
            Vector2 dirness = step0 + Vector2.right * 4 * direction.x;

            if (!meGrounded && help.Helpless)
            {
                return NavigateHelpless();
            }

            bool crowdedSteps = false;
            // Crowding matters only when both this agent and a blocker 3 units ahead are flagged
            // as crowding.
            if (meGrounded && myRA.crowding && direction.x != 0f)
            {
                int pcount = context.cpuinfo.currentReducedAgentCount;
                AABB2D steps = myHurtbox;
                steps.Move(Vector2.right * 3f * Mathf.Sign(direction.x));
                for (int i = 0; i < pcount; ++i)
                {
                    var crowd = context.cpuinfo.reducedMatchState[i];
                    if (crowd.crowding && steps.Intersects(crowd.hurtbox))
                    {
                        crowdedSteps = true;
                        break;
                    }
                }
            }

            bool steppingUp = false;
            if (meGrounded)
            {
                // A wall or crowd ahead on the ground: jump if possible, and skip the ledge logic
                // below.
                if (crowdedSteps || CheckStage(step0, dirness, StageLine.WallType.WALLS))
                {
                    if ((jumpFrames == 0) && meGrounded && input.standardInputTrigger.cfg.Check(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.Jump)
                        && !prevInput.Jump)
                    {
                        s.Jump = true;
                        jumpFrames = 4;
                    }
                    steppingUp = true;
                }
            }

            // The ledge logic runs when no box is below, or when nothing on the stage lies between
            // step0 and the probe.
            if (!steppingUp && (!platformBelow || !CheckStage(step0, dirness, StageLine.WallType.ANY)))
            {
                // About to fall: no floor within 15 below the probe.
                bool aboutToFall = !CheckStage(dirness, dirness + Vector2.down * 15f, StageLine.WallType.FLOOR);
                bool thrusterSafe = false;

                // thrusterSafe: the nearest edge on the travel side, from UpdateCPU's scan
                // relative to facing, is under 50 units away.
                if(myDir > 0 == direction.x > 0)
                {
                    thrusterSafe = platformNearestForward < 50f;
                }
                else
                {
                    thrusterSafe = platformNearestBehind < 50f;
                }

                float vertPotential = RoughVerticalPotential();
                // nodesFar: the nearest box above is closer than twice the rough vertical reach; a
                // reach of 23 accepts boxes under 46.
                bool nodesFar = platformNearestAbove < vertPotential * 2;

                // Only in the air with nothing below, or on the ground at an edge.
                if ((!meGrounded && !platformBelow) || (meGrounded && aboutToFall))
                {
                    if (thrusterSafe)
                    {
                        // reverse and boost at a platform
                        int stageCount = context.cpuinfo.currentStageInfo;
                        // Search area: this agent's hurtbox widened by 4 with its bottom lowered
                        // by 4. A box ahead counts when its near top corner lies within 45 degrees
                        // of the travel direction or it touches that area. With no horizontal
                        // input no box matches, since Mathf.Sign never returns 0.
                        AABB2D destination = myHurtbox;
                        destination.GrowH(4);
                        var pzzb = destination.botr;
                        pzzb.y -= 4;
                        destination.botr = pzzb;
                        for (int i = 0; i < stageCount; ++i)
                        {
                            var stage = context.cpuinfo.stageInfo[i];
                            if (stage.type != StageCPUInfo.Type.Ground && stage.type != StageCPUInfo.Type.Platform)
                            {
                                continue;
                            }
                            Vector2 bend = direction.x > 0 ? stage.bbox.topl - myCenter : stage.bbox.topr - myCenter;
                            // do we intersect with it, or is it ahead of us
                            if (Mathf.Sign(bend.x) == direction.x)
                            {
                                if (Vector2.Angle(direction.x * Vector2.right, bend) < 45f || destination.Intersects(stage.bbox))
                                {
                                    s.Joystick = direction;
                                    return NavigateToPlatform(s, stage);
                                }
                            }
                        }
                    }

                    if (nodesFar)
                    {
                        // Otherwise climb: pick the box straight above with the least height, or a
                        // box whose near edge is within 45 degrees of straight up. Boxes with a
                        // bottom lower than this agent's are skipped.
                        int thrust = -1;
                        float butDist = 1000f;
                        int stageCount = context.cpuinfo.currentStageInfo;
                        for (int i = 0; i < stageCount; ++i)
                        {
                            var stage = context.cpuinfo.stageInfo[i];
                            if (stage.type != StageCPUInfo.Type.Ground && stage.type != StageCPUInfo.Type.Platform)
                            {
                                continue;
                            }
                            var forwardness = myHurtbox.XdistTo(stage.bbox);
                            var updness = stage.bbox.botr.y - myHurtbox.botr.y;
                            if (updness < 0)
                            {
                                continue;
                            }
                            if (forwardness == 0)
                            {
                                // stand on top
                                if(updness < butDist)
                                {
                                    butDist = updness;
                                    thrust = i;
                                }
                            }
                            else
                            {
                                // on side of platform
                                Vector2 fbend = (
                                    stage.bbox.center.x > myCenter.x ?
                                    stage.bbox.left : stage.bbox.right);
                                var bend = fbend - myCenter;

                                // edge has to be within 45deg of straight up
                                if (Vector2.Angle(Vector2.up, bend) < 45f)
                                {
                                    updness = fbend.y - myHurtbox.botr.y;
                                    if (updness < butDist)
                                    {
                                        butDist = updness;
                                        thrust = i;
                                    }
                                }
                            }
                        }
                        if (thrust > -1)
                        {
                            // Horizontal input is dropped, so the jump or boost goes straight up.
                            direction.x = 0;
                            s.Joystick = direction;
                            return NavigateToPlatform(s, context.cpuinfo.stageInfo[thrust]);
                        }
                    }

                    // With no safe edge nearby, stop moving sideways; Reckless keeps going.
                    if (prio.approach != ApproachStyle.Reckless && !thrusterSafe)
                    {
                        direction.x = 0;
                        s.Joystick = direction;
                        return s;
                    }
                }
            }

            // How far touch's center is above this agent's center.
            float dd = touch.center.y - myHurtbox.center.y;

            // Each option needs jumpFrames at 0. Air jumps and air dashes wait until falling, and
            // an air dash forces the stick up for 5 frames.
            if (dd > 5f && jumpFrames == 0)
            {
                if (meGrounded && (input.standardInputTrigger.cfg.Check(
                    GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.Jump)))
                {
                    if (!prevInput.Jump)
                    {
                        s.Jump = true;
                        jumpFrames = 4;
                    }
                }
                else if (!meGrounded && hasJump && (movement.moveVel.y < 0f) && (input.standardInputTrigger.cfg.Check(
                    GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirJump)))
                {
                    if (!prevInput.Jump)
                    {
                        s.Jump = true;
                        jumpFrames = 4;
                    }
                }
                else if (!meGrounded && tactics.AirDash && hasDash && (movement.moveVel.y < 0f) && (input.standardInputTrigger.cfg.Check(
                    GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirDash)))
                {
                    if (!prevInput.Defend)
                    {
                        s.Defend = true;
                        direction.y = 1f;
                        forceVerticalCtrl = 5;
                        verticalDir = 1;
                    }
                }
                    // platform above
                else if (!meGrounded && (movement.moveVel.y < 0f) && platformNearestAbove > 0f && platformNearestAbove < 10f)
                {
                    // While falling with a box less than 10 above, go for the first box that spans
                    // this agent's x and whose bottom is above its center.
                    int stageCount = context.cpuinfo.currentStageInfo;
                    Vector2 dest = myHurtbox.center;

                    for (int i = 0; i < stageCount; ++i)
                    {
                        var stage = context.cpuinfo.stageInfo[i];
                        if (stage.type != StageCPUInfo.Type.Ground && stage.type != StageCPUInfo.Type.Platform)
                        {
                            continue;
                        }
                        if(stage.bbox.botr.y > dest.y
                            && stage.bbox.botr.x > dest.x
                            && stage.bbox.topl.x < dest.x)
                        {
                            return NavigateToPlatform(s, stage);
                        }
                    }
                }
            }

            // Drop through: touch within 2 across and more than 5 below, while standing on a
            // fall-through surface.
            if (xxdif < 2f && dd < -5f && meGrounded && movement.MovementState.parent.Solid == StageLine.Solidity.FALL && jumpFrames == 0 &&
                !prevInput.Jump)
            {
                s.Jump = true;
                direction.y = -1f;
                forceVerticalCtrl = 5;
                verticalDir = -1;
                jumpFrames = 5;
            }
            s.Joystick = direction;

            return s;
        }

        /// <summary>
        /// Rough horizontal reach. Grounded: 20 plus 10 per air jump and per air dash left.
        /// Airborne: 10 per usable air jump and dash, plus the rightward movement of every
        /// HoldInPlace boost recovery move and of the single best other boost.
        /// </summary>
        private float RoughHorizontalPotential()
        {
            float v = 0f;

            if (meGrounded)
            {
                v = 20f + jumps.TotalAirJumpsLeft * 10f + jumps.TotalAirDashesLeft * 10f;
            }
            else
            {
                if (hasJump && input.standardInputTrigger.cfg.Check(
                    GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirJump))
                {
                    v += jumps.TotalAirJumpsLeft * 10f;
                }
                if (tactics.AirDash && hasDash && input.standardInputTrigger.cfg.Check(
                    GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirDash))
                {
                    v += jumps.TotalAirDashesLeft * 10f;
                }

                float mv_add = 0f;
                if (bmoves.MovesFromTags.TryGetValue(CPUMovesetData.Tag.Recovery, out int[] movesFromTag))
                {
                    for (int i = 0; i < movesFromTag.Length; i++)
                    {
                        CPUMovesetData.Move m = bmoves.AllMoves[movesFromTag[i]];
                        if (m.HasTags(CPUMovesetData.Tag.Boost))
                        {
                            if (m.HasTags(CPUMovesetData.Tag.HoldInPlace))
                            {
                                if (m.move.x > 0)
                                {
                                    v += m.move.x;
                                }
                            }
                            else
                            {
                                if (m.move.x > 0 && m.move.x > mv_add)
                                {
                                    mv_add = m.move.x;
                                }
                            }
                        }
                    }
                }
                v += mv_add;
            }

            return v;
        }

        /// <summary>
        /// Rough vertical reach, built the same way with weights 10, 5 and 3: grounded with 2 air
        /// jumps and 1 dash gives 10 + 10 + 3 = 23.
        /// </summary>
        private float RoughVerticalPotential()
        {
            float v = 0f;

            if (meGrounded)
            {
                v = 10f + jumps.TotalAirJumpsLeft * 5f + jumps.TotalAirDashesLeft * 3f;
            }
            else
            {
                if (hasJump && input.standardInputTrigger.cfg.Check(
                    GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirJump))
                {
                    v += jumps.TotalAirJumpsLeft * 5f;
                }

                if (tactics.AirDash && hasDash && input.standardInputTrigger.cfg.Check(
                    GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirDash))
                {
                    v += jumps.TotalAirDashesLeft * 3f;
                }

                float mv_add = 0f;
                if (bmoves.MovesFromTags.TryGetValue(CPUMovesetData.Tag.Recovery, out int[] movesFromTag))
                {
                    for (int i = 0; i < movesFromTag.Length; i++)
                    {
                        CPUMovesetData.Move m = bmoves.AllMoves[movesFromTag[i]];
                        if (m.HasTags(CPUMovesetData.Tag.Boost))
                        {
                            if (m.HasTags(CPUMovesetData.Tag.HoldInPlace))
                            {
                                if (m.move.y > 0)
                                {
                                    v += m.move.y;
                                }
                            }
                            else
                            {
                                if (m.move.y > 0 && m.move.y > mv_add)
                                {
                                    mv_add = m.move.y;
                                }
                            }
                        }
                    }
                }
                v += mv_add;
            }
            return v;
        }

        /// <summary>
        /// Gets onto platform. Grounded: jump. In the air and below its center: leave from under
        /// solid ground past its nearer end, then air jump or air dash upward while falling, or
        /// else try a boost recovery move. In the air above its center it only steers toward it.
        /// </summary>
        ComputerController.State NavigateToPlatform(ComputerController.State s, GameCPUInfo.StageInfo platform)
        {
            dbgRects.Add(platform.bbox);
            Vector2 platcenter = platform.bbox.center;
            Vector2 direction = s.Joystick;
            direction.x = Mathf.Sign(platcenter.x - myCenter.x);
            bool jumpable = myCenter.y < platcenter.y;
            bool isLand = (platform.type == StageCPUInfo.Type.Ground);
            float hdist = myHurtbox.XdistTo(platform.bbox);
            if (meGrounded)
            {
                if (input.standardInputTrigger.cfg.Check(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.Jump) && !prevInput.Jump)
                {
                    s.Jump = true;
                    jumpFrames = 4;
                }
            }
            else if (jumpable)
            {
                if (isLand)
                {
                    // when under the ground, head out past its nearest edge
                    float fromCenter = myCenter.x - platform.bbox.center.x;
                    // Example: 3 units right of the ground's center and inside its right end, the
                    // input turns right, to come out past that end.
                    Vector2 nearEdge = fromCenter > 0f ? platform.bbox.right : platform.bbox.left;
                    if ((fromCenter > 0f && myCenter.x < nearEdge.x) || (fromCenter <= 0f && myCenter.x > nearEdge.x))
                    {
                        direction.x = Mathf.Sign(myCenter.x - platform.bbox.center.x);
                    }
                }

                if (hasJump && movement.moveVel.y < 0f && (input.standardInputTrigger.cfg.Check(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirJump)))
                {
                    if (!prevInput.Jump)
                    {
                        s.Jump = true;
                        jumpFrames = 4;
                    }
                }
                else if (tactics.AirDash && hasDash && movement.moveVel.y < 0f && (input.standardInputTrigger.cfg.Check(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirDash)))
                {
                    if (!prevInput.Defend)
                    {
                        s.Defend = true;
                        direction.y = 1f;
                        forceVerticalCtrl = 5;
                        verticalDir = 1;
                        if (isLand)
                        {
                            // An air dash over the ground drops horizontal input for 5 frames.
                            if (hdist == 0f)
                            {
                                // has to be over the ground to cancel the dash
                                direction.x = 0f;
                                forceHorizontalCtrl = 5;
                                horizontalDir = 0;
                            }
                        }
                    }
                }
                else
                {
                    // Boost moves aim at the platform's end on this agent's side.
                    if (myCenter.x > platcenter.x)
                    {
                        platcenter = platform.bbox.right;
                    }
                    else
                    {
                        platcenter = platform.bbox.left;
                    }

                    AABB2D buffer = AABB2D.Default;

                    buffer.Include(platcenter);
                    buffer.Grow(1f);

                    dbgRects.Add(buffer);

                    AABB2D ztd = AABB2D.Default;
                    ztd.Include(myCenter);
                    ztd.GrowV(1f);
                    ztd.GrowH(5f);
                    dbgRects.Add(ztd);
                    ztd.Reset();
                    ztd.Include(myCenter);
                    ztd.GrowV(5f);
                    ztd.GrowH(1f);
                    dbgRects.Add(ztd);

                    // Boost moves are tried only when no air jump remains while falling, or when
                    // air jumps are not allowed.
                    if ((!hasJump && movement.moveVel.y < 0f) || !input.standardInputTrigger.cfg.Check(GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.AirJump))
                    {
                        // lets see if there is a boost move towards the right direction
                        int movefound = -1;
                        int movestepfound = -1;
                        float bestdist = 1000f;
                        bool underPlat = false;

                        if (bmoves.MovesFromTags.TryGetValue(CPUMovesetData.Tag.Recovery, out int[] movesFromTag))
                        {
                            float dirlen = (platcenter - myCenter).sqrMagnitude;
                            // Distances here are squared. A HoldInPlace boost that ends nearer the
                            // end point than now and passes CanDoMove starts at once. Among other
                            // boosts, those ending above the end point beat any that do not
                            // (underPlat records that one was seen), and within a group the
                            // nearest ending wins. A boost that does not end above must land
                            // within about 31.6 units (squared 1000) to count.
                            for (int i = 0; i < movesFromTag.Length; i++)
                            {
                                CPUMovesetData.Move m = bmoves.AllMoves[movesFromTag[i]];
                                if (!m.HasTags(CPUMovesetData.Tag.Boost))
                                {
                                    continue;
                                }
                                // parse move vector with myDir
                                Vector2 mvRaw = m.move;
                                if (myDir < 0)
                                {
                                    mvRaw.x *= -1;
                                }
                                Vector2 possibleProd = myCenter + mvRaw;
                                float xdist = (platcenter - (myCenter + mvRaw)).sqrMagnitude;

                                if (m.HasTags(CPUMovesetData.Tag.HoldInPlace))
                                {
                                    // go above platform
                                    if (xdist < dirlen && CanDoMove(ref m))
                                    {
                                        return StartMoveImmediate(m.id);
                                    }
                                }
                                else if (underPlat)
                                {
                                    if (possibleProd.y > platcenter.y)
                                    {
                                        if (xdist < bestdist)
                                        {
                                            bestdist = xdist;
                                            movefound = movesFromTag[i];
                                            movestepfound = m.id;
                                        }
                                    }
                                }
                                else
                                {
                                    if (possibleProd.y > platcenter.y)
                                    {
                                        underPlat = true;
                                        bestdist = xdist;
                                        movefound = movesFromTag[i];
                                        movestepfound = m.id;
                                    }
                                    else
                                    {
                                        if (xdist < bestdist)
                                        {
                                            bestdist = xdist;
                                            movefound = movesFromTag[i];
                                            movestepfound = m.id;
                                        }
                                    }
                                }
                            }
                            // The best boost must still pass CanDoMove and must not end more than
                            // 3 above the end point.
                            if (movefound > -1
                                && CanDoMove(ref bmoves.AllMoves[movefound]))
                            {
                                Vector2 mv = bmoves.AllMoves[movefound].move;
                                if (myDir < 0)
                                {
                                    mv.x *= -1;
                                }
                                if (!((myCenter + mv).y - platcenter.y > 3f))
                                {
                                    return StartMoveImmediate(movestepfound);
                                }
                            }
                        }
                    }
                }
            }

            s.Joystick = direction;
            return s;
        }

        /// <summary>
        /// Helpless fall: only horizontal drift toward the best landing, with no other input.
        /// </summary>
        ComputerController.State NavigateHelpless()
        {
            Vector2 direction = Vector2.zero;

            var stepCount = context.cpuinfo.currentStageInfo;

            float sd = 90f;
            var aStep = -1;
            Vector2 vsStep = Vector2.zero;
            for (int i = 0; i < stepCount; ++i)
            {
                GameCPUInfo.StageInfo stage = context.cpuinfo.stageInfo[i];
                if(stage.type != StageCPUInfo.Type.Ground && stage.type != StageCPUInfo.Type.Platform)
                {
                    continue;
                }
                // Each Ground/Platform box whose center is at most 5 above this agent scores the
                // angle from straight down to its nearer end.
                var curD = stage.bbox.center;

                // skip platforms too far above us
                if (curD.y > myPos.y + 5)
                {
                    continue;
                }

                // find relatively forward reachable platform
                if (myPos.x > curD.x)
                {
                    curD = stage.bbox.right;
                }
                else
                {
                    curD = stage.bbox.left;
                }

                float distForward = Vector2.Angle(Vector2.down, curD - myPos);
                // A point within 5 units across scores three times that gap instead, and a box
                // this agent is over scores 0. Example: a box end 10 across and 10 down scores 45;
                // an edge 3 across scores 9.
                float xspeed = (myPos.x > stage.bbox.topl.x && myPos.x < stage.bbox.botr.x) ? 0f :
                    Mathf.Abs(curD.x - myPos.x);
                if (xspeed < 5f)
                {
                    distForward = xspeed * 3f;
                }
                if (distForward < sd)
                {
                    sd = distForward;
                    aStep = i;
                    // A zero score means this agent is already over the box, so no drift is
                    // needed.
                    vsStep = distForward == 0f ? myPos : curD;
                }
            }

            // do closest stage look
            float ed = 90f;
            Vector2 vsEdge = Vector2.zero;
            // Up to 16 stage edges are scored the same way; the lowest score under 90 wins, and an
            // edge only when strictly lower than the best box.
            for (int i = 0; i < 16; ++i)
            {
                if (context.stage.TryGetEdge(i, out GameStage.EdgeState edge))
                {
                    Vector2 curD = edge.position;

                    // skip edges too far above us
                    if (curD.y > myPos.y + 5)
                    {
                        continue;
                    }

                    float distForward = Vector2.Angle(Vector2.down, curD - myPos);
                    float xspeed = Mathf.Abs(curD.x - myPos.x);
                    if (xspeed < 5f)
                    {
                        distForward = xspeed * 3f;
                    }
                    if (distForward < ed)
                    {
                        ed = distForward;
                        vsEdge = curD;
                    }
                }
            }
            Vector2 closestKey = myPos;
            if (ed < sd)
            {
                closestKey = vsEdge;
            }
            else if(aStep > -1)
            {
                closestKey = vsStep;
            }

            if(closestKey.x != myPos.x)
            {
                direction.x = Mathf.Sign(closestKey.x - myPos.x);
            }

            return new ComputerController.State
            {
                Joystick = direction,
            };
        }

        /// <summary>
        /// Same gates as FindPotentialMoves for a single move, without search tags: skillgate,
        /// grounded or aerial tag, and disabled tactics (skipped for Recovery moves). It also
        /// checks the state window and the data requisites with the same compares.
        /// </summary>
        private bool CanDoMove(ref CPUMovesetData.Move move)
        {
            CPUMovesetData.Tag grounded = meGrounded ? CPUMovesetData.Tag.Grounded : CPUMovesetData.Tag.Aerial;

            // skill check
            if (skillLevel < move.skillgate)
            {
                return false;
            }

            // has tags
            if (!move.HasTags(grounded))
            {
                return false;
            }

            if (!move.HasTags(CPUMovesetData.Tag.Recovery))
            {
                if (!tactics.FastAttacks)
                {
                    if (move.HasTags(CPUMovesetData.Tag.Fast)) return false;
                }
                if (!tactics.SlowAttacks)
                {
                    if (move.HasTags(CPUMovesetData.Tag.Slow)) return false;
                }
                if (!tactics.WeakAttacks)
                {
                    if (move.HasTags(CPUMovesetData.Tag.Normal)) return false;
                }
                if (!tactics.StrongAttacks)
                {
                    if (move.HasTags(CPUMovesetData.Tag.Kill)) return false;
                }
                if (!tactics.ProjectileAttacks)
                {
                    if (move.HasTags(CPUMovesetData.Tag.Projectile)) return false;
                }
                if (!tactics.Grabs)
                {
                    if (move.HasTags(CPUMovesetData.Tag.Grab)) return false;
                }
            }

            // does this move need to come from a state
            bool standardInputOpen = move.standardMove != GameAgentStandardInput.StandardInputTrigger.Config.CheckMoves.NONE
                ? standardOpen(move.standardMove)
                : false;

            if (move.stateLocked && !standardInputOpen)
            {
                if (bmoves.MovesFromState.ContainsKey(curStateId))
                {
                    var movesFromState = bmoves.MovesFromState[curStateId];
                    bool foundMoveFromState = false;
                    for (int sid = 0; sid < movesFromState.Length; sid++)
                    {
                        var mfs = movesFromState[sid];
                        if (mfs.moveid != move.id) continue; // not this move
                        if (frameOfState < mfs.fromFrameOfState || frameOfState > mfs.untilFrameOfState) continue;

                        foundMoveFromState = true;
                        break;
                    }
                    if (!foundMoveFromState) return false; // did not find
                }
                else return false;
            }

            // is this move lacking data requisites
            if (move.dataReqs > 0)
            {
                int reqs = move.dataReqs;
                for (var j = 0; j < reqs; j++)
                {
                    var dr = move.GetDataRequisite(j);
                    float datafloat = (dr.timer ? data.GetTimer(dr.data) : data.GetFloat(dr.data));
                    switch (dr.compare)
                    {
                        case CPUMovesetData.DataCompare.Equal: if (dr.value == datafloat) continue; else return false;
                        case CPUMovesetData.DataCompare.NotEqual: if (dr.value != datafloat) continue; else return false;
                        // Larger needs the stored value strictly above the requisite's; EOLarger
                        // accepts equal.
                        case CPUMovesetData.DataCompare.Larger: if (dr.value >= datafloat) return false; else continue;
                        case CPUMovesetData.DataCompare.Smaller: if (dr.value <= datafloat) return false; else continue;
                        case CPUMovesetData.DataCompare.EOLarger: if (dr.value > datafloat) return false; else continue;
                        case CPUMovesetData.DataCompare.EOSmaller: if (dr.value < datafloat) return false; else continue;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Starts the move at time 0 and returns its first input on the same frame.
        /// </summary>
        private ComputerController.State StartMoveImmediate(int moveIndex)
        {
            runningMove = moveIndex;
            runningMoveFrame = 0;

            return RunCurrentMove();
        }

        #endregion

        /// <summary>
        /// Records a used move in the ring; the seventh later write overwrites it.
        /// </summary>
        private void PreventSpam(uint preventionId)
        {
            selectedMoves[selectedMovesRingIndex++] = preventionId;
            if (selectedMovesRingIndex >= SelectedMovesRingMax)
            {
                selectedMovesRingIndex = 0;
            }
        }

        #region Move State Info Update

        /// <summary>
        /// Loads the tactics for skillLevel from CPUStandardTactics, replacing any bits set through
        /// SetTactics.
        /// </summary>
        public void UpdateTacticsForLevel()
        {
            tactics = CPUStandardTactics.Instance.GetTacticsForLevel(skillLevel).tactics;
        }

        /// <summary>
        /// Per-frame entry point, run after PrepareCPU. It refreshes the snapshot fields and
        /// rescans the stage for boxes below, ahead, behind and above. It then sends
        /// priorityApproach's result to the controller and keeps it as prevInput. Agents without a
        /// ComputerController or a moveset do nothing.
        /// </summary>
        public void UpdateCPU()
        {
            if (!isCpu)
            {
                return;
            }
            if (moveset == null)
            {
                return;
            }

            if (!checkedTactics)
            {
                UpdateTacticsForLevel();
                checkedTactics = true;
            }

            dbgRects.Clear();
            prevStateId = curStateId;
            curStateId = state.CurrentStateId;
            // Whole frames in the current state, matched against move windows.
            frameOfState = Mathf.FloorToInt(state.CurrentStateFrame);
            prevBlocked = curBlocked;
            if (help.AntiBlock)
            {
                if (data.GetFloat(dataId_stun) > 0f)
                {
                    curBlocked = true;
                }
            }
            else
            {
                curBlocked = false;
            }
            // Read throughout to decide whether air jumps and air dashes are still possible.
            hasJump = jumps.JumpsLeft > 0;
            hasDash = jumps.AirDashesLeft > 0;

            int myIndex;
            if (context.cpuinfo.TryGetReducedAgentIndex(agent.addedToContextOrder, out myIndex))
            {
                var myReducedInfo = context.cpuinfo.reducedMatchState[myIndex];
                myHurtbox = myReducedInfo.hurtbox;
                myRA = myReducedInfo;
            }
            myPos = movement.MovementState.worldPos;
            myCenter = (Vector2)agent.GetCenter();
            myDir = agent.ForwardDir;
            meGrounded = movement.MovementState.grounded;
            // 1000 stands for no box found, which fails the under-50 and under-10 tests later.
            platformBelow = false;
            platformNearestForward = 1000f;
            platformNearestBehind = 1000f;
            platformNearestAbove = 1000f;

            int stageCount = context.cpuinfo.currentStageInfo;
            for (int i = 0; i < stageCount; ++i)
            {
                GameCPUInfo.StageInfo info = context.cpuinfo.stageInfo[i];
                if (info.type != StageCPUInfo.Type.Ground && info.type != StageCPUInfo.Type.Platform)
                {
                    continue;
                }
                float xdist = myHurtbox.XdistTo(info.bbox);
                // A box spanning this agent: below its feet, it sets platformBelow and zero gaps
                // forward and behind; otherwise it is a candidate above.
                if (xdist == 0f)
                {
                    // below?
                    if (info.bbox.botr.y < myHurtbox.botr.y)
                    {
                        platformBelow = true;
                        platformNearestForward = xdist;
                        platformNearestBehind = xdist;
                    }
                    else
                    {
                        float platup = info.bbox.botr.y - myHurtbox.botr.y;
                        if (platup < platformNearestAbove)
                        {
                            platformNearestAbove = platup;
                        }
                    }
                }
                else
                {
                    Vector2 nearestEdge;
                    // For boxes to the side, the nearer end is used. It counts as above when
                    // within 45 degrees of straight up, and as ahead when on the facing side and
                    // below the feet or within 45 degrees of forward. It counts as behind when on
                    // the other side, with the box's bottom under the feet and the end below them
                    // or within 45 degrees backward.
                    if (info.bbox.center.x > myCenter.x)
                    {
                        nearestEdge = info.bbox.left;
                    }
                    else
                    {
                        nearestEdge = info.bbox.right;
                    }

                    Vector2 dvvectoredge = nearestEdge - myCenter;
                    // edge within 45deg of straight up
                    if (Vector2.Angle(Vector2.up, dvvectoredge) < 45f)
                    {
                        float platup = nearestEdge.y - myHurtbox.botr.y;
                        if (platup < platformNearestAbove)
                        {
                            platformNearestAbove = platup;
                        }
                    }

                    if (nearestEdge.x > myCenter.x == myDir > 0f)
                    {
                        if (nearestEdge.y < myHurtbox.botr.y || Vector2.Angle(Vector2.right * myDir, dvvectoredge) < 45f)
                        {
                            if (xdist < platformNearestForward)
                            {
                                platformNearestForward = xdist;
                            }
                        }
                    }
                    else if (info.bbox.botr.y < myHurtbox.botr.y)
                    {
                        if (nearestEdge.y < myHurtbox.botr.y || Vector2.Angle(Vector2.left * myDir, dvvectoredge) < 45f)
                        {
                            if (xdist < platformNearestBehind)
                            {
                                platformNearestBehind = xdist;
                            }
                        }
                    }
                }
            }
            // prevInput takes the value sent, so next frame's fresh-press checks see what the
            // controller actually received.
            controller.Set(prevInput = priorityApproach());
        }

        /// <summary>
        /// Inspector text: skill, approach, target and the platform scan results.
        /// </summary>
        public string GetInspectStats()
        {
            StringBuilder builder = (new StringBuilder());
            builder.Append("Skill Level: ");
            builder.Append(skillLevel.ToString());
            builder.AppendLine();
            builder.Append("Approach: ");
            builder.Append(prio.approach.ToString());
            builder.AppendLine();
            builder.Append("Target type: ");
            builder.Append(prio.ttype.ToString());
            builder.AppendLine();
            builder.Append("Target index: ");
            builder.Append(prio.targetIndex);
            builder.AppendLine();
            builder.Append("Platform below: ");
            builder.Append(platformBelow);
            builder.AppendLine();
            builder.Append("Platform above: ");
            builder.Append(platformNearestAbove);
            builder.AppendLine();
            builder.Append("Platform forward: ");
            builder.Append(platformNearestForward);
            builder.AppendLine();
            builder.Append("Platform behind: ");
            builder.Append(platformNearestBehind);
            builder.AppendLine();
            return builder.ToString();
        }

        #endregion
    }
}

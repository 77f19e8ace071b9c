/*
 * Runs an online test flow as a chain of state objects: connect to matchmaking, find or create a
 * lobby, search for a match, agree on characters and stage, then run the networked game and show
 * results. Update calls the current state's UpdateState each frame and then, unless the state was
 * replaced during that call, its DisplayState, which fills two StringBuilders copied to the left
 * and right text meshes. States advance by passing a new state to SwitchState, and the in-lobby
 * states fall back to LookForLobbies when the lobby routine stops. All states share the
 * TestOnlineLobby instance, whose localSetup is read, changed and written back with
 * localSetupChanged raised.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SlapNetwork;

namespace Melvorio
{
    /// <summary>
    /// Inspector fields wire up the lobby, runner, UI and metadata. menuInput is one buffer shared
    /// by every state, so a state that must ignore presses made before it began calls ClearFrames
    /// on entry, as several of the states below do.
    /// </summary>
    public class TestOnline : MonoBehaviour
    {
        /// <summary>
        /// These four values are copied onto the game runner in RunMatch's Start step, and
        /// artificialDelay is also passed to TestOnlineRemoteInput there.
        /// </summary>
        public bool enableRollbacks = false;
        public int delayBaseFrames;
        public int rollbackMaxFrames;
        public int artificialDelay = 0;

        /// <summary>
        /// lobby is the hub every state reads: connection status, lobby and user listings, the
        /// local and remote player setups, and the match slots.
        /// </summary>
        public TestOnlineLobby lobby;
        public OnlineGameRunner runner;
        public GameModeSetup modesetup;
        /// <summary>
        /// ctrl is picked in InLobbyIdle from whichever device polling returns; RunMatch gives it
        /// to the local player. While it is null, InLobbyIdle ignores confirm and cursor movement.
        /// </summary>
        public GameController ctrl;
        /// <summary>
        /// Character and stage metadata; their array lengths bound the wrap-around in match
        /// configuration and the modulo lookups in the displays and in RunMatch.
        /// </summary>
        public GameMetaData gmd;
        /// <summary>
        /// visibility is hidden when the game starts and shown again when results appear;
        /// background is hidden at results and shown again when the player continues.
        /// </summary>
        public GameObject visibility;
        public TextMesh setupTextLeftHand;
        public TextMesh setupTextRightHand;
        public GameObject background;
        /// <summary>
        /// spawnUI entries are added to the runner in OnGameStart; OnGameEnd clears them and adds
        /// spawnGameEndUI instead.
        /// </summary>
        public GameUIObject[] spawnUI;
        public GameUIObject spawnGameEndUI;
        public GameResultsRunner results;
        private GameInput menuInput = new GameInput();
        /// <summary>
        /// Set to ConnectToMatchmaking in Start and afterwards replaced only through SwitchState.
        /// </summary>
        private TestOnlineState state;
        private bool switchedState = false; //detect state transition
        /// <summary>
        /// Both builders are cleared before each display pass; sbl feeds the left text mesh and sbr
        /// the right one.
        /// </summary>
        private StringBuilder sbl = new StringBuilder(); //reuse string builders
        private StringBuilder sbr = new StringBuilder();

        /// <summary>
        /// Called by states from inside their own UpdateState. The flag makes Update skip the
        /// display step for that frame, so the outgoing state never draws after handing over, and
        /// the incoming state always gets at least one UpdateState before its first DisplayState.
        /// </summary>
        public void SwitchState(TestOnlineState toState)
        {
            state = toState;
            switchedState = true;
        }

        /// <summary>
        /// Starts the controllers and then sets the first state; Update calls into state without a
        /// null check, so it relies on this having run.
        /// </summary>
        private void Start()
        {
            StartControllers.StartAll();
            state = new ConnectToMatchmaking();
        }

        private void Update()
        {
            // The state may call SwitchState inside this call, which replaces state before the
            // check below runs.
            state.UpdateState(this, menuInput);

            if(switchedState)
            {
                switchedState = false;
                return;
            }

            // Because the builders are emptied first, a DisplayState that returns true without
            // appending anything blanks both meshes, which happens in the Start steps of
            // LookForLobbies and CreateLobby.
            sbl.Clear();
            sbr.Clear();
            // When DisplayState returns false the meshes keep their last text, so a state that
            // prints once keeps its message on screen.
            if(state.DisplayState(sbl, sbr, this))
            {
                setupTextLeftHand.text = sbl.ToString();
                setupTextRightHand.text = sbr.ToString();
            }
        }

        /// <summary>
        /// Base for every state: both virtual methods do nothing by default, and the two protected
        /// helpers are shared by the in-lobby states.
        /// </summary>
        public class TestOnlineState
        {
            public virtual void UpdateState(TestOnline tester, GameInput menuInput)
            {

            }

            //return true if something was written to text strings
            public virtual bool DisplayState(StringBuilder leftHand, StringBuilder rightHand, TestOnline tester)
            {
                return false;
            }

            /// <summary>
            /// Writes one line per lobby member that has a known connected setup: its status,
            /// nickname and ping. Members without a setup are skipped, and nothing at all is
            /// written when the lobby routine is off or when user info or user listings are
            /// unavailable.
            /// </summary>
            protected void FillLobbyMembersRightHand(StringBuilder rightHand, TestOnline tester)
            {
                if(tester.lobby.LobbyRoutineActive)
                {
                    var lobbyMembers = tester.lobby.GetLobbyMembers();

                    SlapNetUserInfo clientInfo;
                    // The boolean results of these two lookups are not used; only the null test on
                    // their out values below decides whether to continue.
                    tester.lobby.TryGetUserInfo(out clientInfo);

                    SlapNetUserListings clientUsers;
                    tester.lobby.TryGetUsers(out clientUsers);

                    if(clientInfo == null || clientUsers == null)
                    {
                        return;
                    }

                    for(int i = 0, d = lobbyMembers.Count; i < d; i++)
                    {
                        var member = lobbyMembers[i];

                        TestOnlineLobby.ConnectedPlayerSetup playerSetup;
                        if(tester.lobby.TryGetConnectedPlayer(member, out playerSetup))
                        {
                            rightHand.Append(playerSetup.status1.ToString());
                            rightHand.Append(" ");
                            rightHand.Append(clientInfo.GetNickname(member));
                            rightHand.Append(" ");
                            // The local user gets a placeholder of six characters, the same width
                            // ResolvedPing6chars produces, so the ping column stays aligned.
                            rightHand.Append(member == tester.lobby.User ? "     -" : clientUsers.ResolvedPing6chars(member));
                            rightHand.AppendLine();
                        }
                    }
                }
            }

            /// <summary>
            /// Called each frame by the in-lobby states. For each non-null member of the joined
            /// lobby whose peer connection is Disconnected, Error or Closed, asks the user listings
            /// to refresh that connection. Nothing happens unless both listings are available and a
            /// lobby is joined.
            /// </summary>
            protected void RefreshLostConnections(TestOnline tester)
            {
                SlapNetLobbyListings lobbyListings;
                SlapNetUserListings userListings;
                if(tester.lobby.TryGetLobbies(out lobbyListings) 
                    && tester.lobby.TryGetUsers(out userListings) 
                    && lobbyListings.Joined)
                {
                    var lobbyMembers = tester.lobby.GetLobbyMembers();

                    for(int i = 0, d = lobbyMembers.Count; i < d; i++)
                    {
                        var member = lobbyMembers[i];

                        if(member != null)
                        {
                            var cstate = userListings.GetConnectionState(member);
                            if(cstate == SlapNetUserListings.P2PConnectionState.Disconnected 
                                || cstate == SlapNetUserListings.P2PConnectionState.Error
                                || cstate == SlapNetUserListings.P2PConnectionState.Closed)
                            {
                                userListings.RefreshConnection(member);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First state: issues one matchmaking connection request and moves to LookForLobbies once
        /// the lobby reports Connected.
        /// </summary>
        public class ConnectToMatchmaking : TestOnlineState
        {
            /// <summary>
            /// connected records that a request is out or has succeeded, not that the link is up;
            /// the switch to LookForLobbies checks CurrentConnectionStatus instead.
            /// </summary>
            private bool connected = false;
            private bool displayed = false;

            public override void UpdateState(TestOnline tester, GameInput menuInput)
            {
                if(!connected && tester.lobby.CurrentConnectionStatus == ConnectionStatus.Disconnected)
                {
                    // The callback writes its success into connected, so a failed attempt can
                    // clear the flag and let a later Disconnected frame issue a new request.
                    tester.lobby.ConnectToMatchmaking((b) => { connected = b; });
                    connected = true; //prevent infinite connection attempts
                    return;
                }

                // Checked on every update regardless of connected, so an already connected lobby
                // moves on straight away.
                if(tester.lobby.CurrentConnectionStatus == ConnectionStatus.Connected)
                {
                    tester.SwitchState(new LookForLobbies());
                }
            }

            /// <summary>
            /// Prints the message on the first call only and returns false afterwards, so Update
            /// leaves that text in place rather than rewriting it each frame.
            /// </summary>
            public override bool DisplayState(StringBuilder leftHand, StringBuilder rightHand, TestOnline tester)
            {
                if(displayed)
                {
                    return false;
                }
                displayed = true;

                leftHand.Append("Connecting to matchmaking server...");
                return true;
            }
        }

        /// <summary>
        /// Searches for lobbies tagged for this test, lists them under a "Create new lobby" entry
        /// and joins the chosen one. The inner State steps through the work, and changed marks when
        /// the left text must be rebuilt. If the lobby listings become unavailable it returns to
        /// ConnectToMatchmaking.
        /// </summary>
        public class LookForLobbies : TestOnlineState
        {
            public enum State
            {
                Start,
                SearchingForLobbies,
                DisplayingLobbies,
                JoiningLobby,
            }
            
            private State state = State.Start;
            private bool changed = false;
            /// <summary>
            /// 0 selects "Create new lobby"; a value k from 1 to LobbyCount selects lobby index
            /// k-1.
            /// </summary>
            private int cursor = 0;

            public override void UpdateState(TestOnline tester, GameInput menuInput)
            {
                SlapNetLobbyListings lobbylistings;
                if(tester.lobby.TryGetLobbies(out lobbylistings))
                {
                    switch(state)
                    {
                        case State.Start:
                            // Arriving here from an in-lobby state leaves the lobby routine
                            // running; this branch leaves the lobby and stops the routine, and the
                            // state stays Start until the routine reports inactive, when the else
                            // branch starts a fresh search.
                            if(tester.lobby.LobbyRoutineActive)
                            {
                                lobbylistings.LeaveLobby();
                                tester.lobby.StopLobbyRoutine();
                            }
                            else
                            {
                                changed = true;
                                lobbylistings.Clear(); //clear listings we already have
                                // Only lobbies whose "version" data equals this value are found;
                                // CreateLobby sets the same key and value on lobbies it creates,
                                // so the two must change together.
                                lobbylistings.Search.AddStringFilter("version", "tvgame_test", LobbySearchParams.StringComparison.Equal);
                                lobbylistings.SearchForLobbies();
                                state = State.SearchingForLobbies;
                            }
                            break;
                        case State.SearchingForLobbies:
                            if(lobbylistings.SearchDone)
                            {
                                // Clears buffered input so presses made while searching do not act
                                // on the newly shown list.
                                menuInput.ClearFrames();
                                changed = true;
                                cursor = 0;
                                state = State.DisplayingLobbies;
                            }
                            break;
                        case State.DisplayingLobbies:
                            // Polls every device into menuInput; of Yes, No, Up and Down only one
                            // is acted on per frame, checked in that order.
                            Controllers.PollMenuWithEverything(ref menuInput);

                            BufferHelp.SlicedBuffer bfr = menuInput.GetBuffer();
                            int lobbyCount = lobbylistings.LobbyCount;
                            if(Controllers.MenuYes(bfr))
                            {
                                // With cursor 0, or with an empty list, Yes opens CreateLobby
                                // instead. Example: with three lobbies and cursor 2, JoinLobby(1)
                                // joins the second listed lobby.
                                if(lobbyCount > 0 && cursor > 0)
                                {
                                    lobbylistings.JoinLobby(cursor-1);
                                    state = State.JoiningLobby;
                                    changed = true;
                                }
                                else
                                {
                                    tester.SwitchState(new CreateLobby());
                                }
                            }
                            else if(Controllers.MenuNo(bfr))
                            {
                                // No goes back to Start, which clears the listings and searches
                                // again.
                                state = State.Start;
                                changed = true;
                            }
                            else if(Controllers.MenuUp(bfr))
                            {
                                // The cursor is clamped to 0..LobbyCount, and changed is raised
                                // only when it actually moved, so a press at either end causes no
                                // redraw.
                                cursor--;
                                if(cursor < 0)
                                {
                                    cursor = 0;
                                }
                                else
                                {
                                    changed = true;
                                }
                            }
                            else if(Controllers.MenuDown(bfr))
                            {
                                cursor++;
                                if(cursor > lobbyCount)
                                {
                                    cursor = lobbyCount;
                                }
                                else
                                {
                                    changed = true;
                                }
                            }
                            break;
                        case State.JoiningLobby:
                            // Waits for the join request to finish; Joined then tells success from
                            // failure.
                            if(!lobbylistings.Joining)
                            {
                                if(lobbylistings.Joined)
                                {
                                    // On success the lobby state is reset, the lobby routine
                                    // started, and ValidateLobby waits for the routine to validate
                                    // the lobby.
                                    tester.lobby.ResetLobbyState();
                                    tester.lobby.StartLobbyRoutine();
                                    tester.SwitchState(new ValidateLobby());
                                }
                                else
                                {
                                    state = State.Start; //fail!
                                    changed = true;
                                }
                            }
                            break;
                    }
                }
                else
                {
                    tester.SwitchState(new ConnectToMatchmaking());
                }
            }

            /// <summary>
            /// Rebuilds the left text only when changed is set and returns true in that case even
            /// if the listings were unavailable and nothing was written, which blanks the meshes.
            /// </summary>
            public override bool DisplayState(StringBuilder leftHand, StringBuilder rightHand, TestOnline tester)
            {
                if(changed)
                {
                    SlapNetLobbyListings lobbylistings;
                    if(tester.lobby.TryGetLobbies(out lobbylistings))
                    {
                        switch(state)
                        {
                            case State.Start:
                                break;
                            case State.SearchingForLobbies:
                                leftHand.Append("Searching for Lobbies...");
                                break;
                            case State.DisplayingLobbies:
                                int lobbyCount = lobbylistings.LobbyCount;
                                // Row 0 is the create entry and lobby i follows on its own line as
                                // row i+1, the same mapping UpdateState uses for the cursor.
                                leftHand.Append(cursor == 0 ? " --> Create new lobby" : "     Create new lobby");
                                for(int i = 0; i < lobbyCount; i++)
                                {
                                    leftHand.AppendLine();
                                    leftHand.Append(cursor == i+1 ? " --> " : "     ");

                                    SlapNetLobbyListings.Lobby lobby;
                                    if(lobbylistings.AccessLobby(i, out lobby))
                                    {
                                        string result;
                                        // "users" and "title" are lobby data keys; a missing user
                                        // count is simply left out, and a missing title shows as
                                        // "untitled lobby".
                                        if(lobby.TryGetData("users", out result))
                                        {
                                            leftHand.Append(result);
                                            leftHand.Append(" - ");
                                        }

                                        string title;
                                        if(lobby.TryGetData("title", out title))
                                        {
                                            leftHand.Append(title);
                                        }
                                        else
                                        {
                                            leftHand.Append("untitled lobby");
                                        }
                                    }
                                    else
                                    {
                                        // If AccessLobby fails for an index, a placeholder is
                                        // printed so each row still sits at its cursor position.
                                        leftHand.Append("<not a lobby>");
                                    }
                                }
                                break;
                            case State.JoiningLobby:
                                leftHand.Append("Joining lobby...");
                                break;
                        }
                    }

                    changed = false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Lets the host edit player count, mode settings and item settings, then creates a lobby,
        /// publishes its metadata and rules through TestOnlineLobby, waits for validation and makes
        /// it joinable before moving to InLobbyIdle. A failed creation or a stopped lobby routine
        /// returns to Start, which reloads mode from modesetup and resets the cursor while keeping
        /// players and items.
        /// </summary>
        public class CreateLobby : TestOnlineState
        {
            public enum State
            {
                Start,
                Configure,
                Creating,
                Validate,
                Open,
            }

            private State state = State.Start;
            /// <summary>
            /// Only ever 2 or 4 after the first edit; row 0 of the mode column toggles between
            /// them.
            /// </summary>
            private byte players = 4;
            /// <summary>
            /// mode is loaded from modesetup.modeCfg in Start; items begins at the field's default
            /// value and is edited in the item column.
            /// </summary>
            private GameModeSetup.ModeConfig mode;
            private GameModeSetup.ItemConfig items;
            /// <summary>
            /// Row index within the column chosen by editItems: 0..10 for the mode column, 0..21
            /// for the item column, where row 0 is item frequency and row k is item k-1.
            /// </summary>
            private int cursor = 0;
            private bool editItems = false;
            private bool changed = false;

            public override void UpdateState(TestOnline tester, GameInput menuInput)
            {
                switch(state)
                {
                    case State.Start:
                        mode = tester.modesetup.modeCfg;
                        // Only Timed and Stock are kept as a starting mode; any other value is
                        // replaced with Stock.
                        if(mode.mode != GameModeSetup.Mode.Timed && mode.mode != GameModeSetup.Mode.Stock)
                        {
                            mode.mode = GameModeSetup.Mode.Stock;
                        }
                        changed = true;
                        state = State.Configure;
                        // Clears input so the press that opened this state does not immediately
                        // change a setting.
                        menuInput.ClearFrames();
                        cursor = 0;
                        break;
                    case State.Configure:
                        Controllers.PollMenuWithEverything(ref menuInput);

                        BufferHelp.SlicedBuffer bfr = menuInput.GetBuffer();

                        int amount = 0;
                        // Yes counts as +1, so it adjusts the current row rather than confirming;
                        // MenuStart is what creates the lobby.
                        if(Controllers.MenuRight(bfr) || Controllers.MenuYes(bfr))
                        {
                            amount = 1;
                        }
                        else if(Controllers.MenuLeft(bfr))
                        {
                            amount = -1;
                        }

                        // Opt2 or Opt3 switches column and cancels any adjustment this frame, and
                        // the cursor is clamped to the new column's last row: row 15 in the item
                        // column becomes row 10 in the mode column.
                        if(Controllers.MenuOpt2(bfr) || Controllers.MenuOpt3(bfr))
                        {
                            amount = 0;
                            editItems = !editItems;
                            if(editItems)
                            {
                                if(cursor > 21)
                                {
                                    cursor = 21;
                                }
                            }
                            else
                            {
                                if(cursor > 10)
                                {
                                    cursor = 10;
                                }
                            }
                            changed = true;
                        }
                        else if(Controllers.MenuNo(bfr))
                        {
                            // No returns to LookForLobbies without creating anything.
                            tester.SwitchState(new LookForLobbies());
                        }
                        else if(Controllers.MenuUp(bfr))
                        {
                            // Up and Down clamp to the current column's range, raising changed
                            // only on a real move.
                            cursor--;
                            if(cursor < 0)
                            {
                                cursor = 0;
                            }
                            else
                            {
                                changed = true;
                            }
                        }
                        else if(Controllers.MenuDown(bfr))
                        {
                            cursor++;
                            if(editItems)
                            {
                                if(cursor > 21)
                                {
                                    cursor = 21;
                                }
                                else
                                {
                                    changed = true;
                                }
                            }
                            else
                            {
                                if(cursor > 10)
                                {
                                    cursor = 10;
                                }
                                else
                                {
                                    changed = true;
                                }
                            }
                        }
                        else if(amount != 0)
                        {
                            if(editItems)
                            {
                                // Row 0 of the item column steps frequency within 0..10; every
                                // other row toggles item cursor-1 whichever direction was pressed.
                                if(cursor == 0)
                                {
                                    items.frequency = Mathf.Clamp(items.frequency + amount, 0, 10);
                                }
                                else
                                {
                                    items.SetItem(cursor-1, !items.GetItem(cursor-1));
                                }
                            }
                            else
                            {
                                switch(cursor)
                                {
                                    case 0: //amount can only be 1 or -1, just toggle
                                        players = (players == 4 ? (byte)2 : (byte)4);
                                        break;
                                    case 1:
                                        // The local named mode shadows the field, hence this.mode
                                        // below. The value wraps within 1..3: 3 plus 1 gives 1,
                                        // and 1 minus 1 gives 3.
                                        int mode = (int)this.mode.mode + amount;
                                        if(mode < 1)
                                        {
                                            mode = 3;
                                        }
                                        if(mode > 3)
                                        {
                                            mode = 1;
                                        }
                                        this.mode.mode = (GameModeSetup.Mode)mode;
                                        break;
                                    case 2:
                                        this.mode.criticalKOs = !this.mode.criticalKOs;
                                        break;
                                    case 3:
                                        this.mode.teams = !this.mode.teams;
                                        break;
                                    case 4:
                                        this.mode.friendlyFire = !this.mode.friendlyFire;
                                        break;
                                    case 5:
                                        // Each step is 3600 frames, and the display divides by
                                        // 3600 and labels the result Minutes. The value is clamped
                                        // to 3600..36000, shown as 1 to 10 minutes; stepping up
                                        // from 36000 clamps back to 36000.
                                        this.mode.timeFrames += amount * 3600;
                                        if(this.mode.timeFrames < 3600)
                                        {
                                            this.mode.timeFrames = 3600;
                                        }
                                        if(this.mode.timeFrames > 3600*10)
                                        {
                                            this.mode.timeFrames = 3600*10;
                                        }
                                        break;
                                    case 6:
                                        this.mode.timedStock = !this.mode.timedStock;
                                        break;
                                    case 7:
                                        this.mode.stockLimit += amount;
                                        break;
                                    case 8:
                                        // The end condition wraps within 0..2 through its enum
                                        // cast, so stepping down from 0 gives 2.
                                        int sportsConditionIndex = (int)this.mode.sportsEndCondition + amount;
                                        if(sportsConditionIndex < 0)
                                        {
                                            sportsConditionIndex = 2;
                                        }
                                        if(sportsConditionIndex > 2)
                                        {
                                            sportsConditionIndex = 0;
                                        }
                                        this.mode.sportsEndCondition = (GameModeSports.EndCondition)sportsConditionIndex;
                                        break;
                                    case 9:
                                        // The ball type wraps the same way within 0..4.
                                        int sportsBallIndex = (int)this.mode.sportsBallType + amount;
                                        if(sportsBallIndex < 0)
                                        {
                                            sportsBallIndex = 4;
                                        }
                                        if(sportsBallIndex > 4)
                                        {
                                            sportsBallIndex = 0;
                                        }
                                        this.mode.sportsBallType = (GameModeSports.Ball)sportsBallIndex;
                                        break;
                                    case 10:
                                        // The score limit is clamped rather than wrapped, staying
                                        // within 1..10.
                                        this.mode.sportsScoreLimit += amount;
                                        if(this.mode.sportsScoreLimit < 1)
                                        {
                                            this.mode.sportsScoreLimit = 1;
                                        }
                                        if(this.mode.sportsScoreLimit > 10)
                                        {
                                            this.mode.sportsScoreLimit = 10;
                                        }
                                        break;
                                }
                            }
                            // Any adjustment redraws, even one clamped at a bound that left the
                            // value unchanged.
                            changed = true;
                        }
                        else if(Controllers.MenuStart(bfr))
                        {
                            // Reached only on a frame without a column switch, No, Up, Down or
                            // adjustment press. The lobby is created with 12, the same figure used
                            // in the user count text set after creation.
                            SlapNetLobbyListings llisting;
                            if(tester.lobby.TryGetLobbies(out llisting))
                            {
                                llisting.CreateLobby(12);
                                state = State.Creating;
                                changed = true;
                            }
                        }
                        break;
                    case State.Creating:
                        SlapNetLobbyListings llist;
                        if(tester.lobby.TryGetLobbies(out llist))
                        {
                            // Waits for the create request to finish; Joined tells success from
                            // failure.
                            if(!llist.Creating)
                            {
                                if(llist.Joined)
                                {
                                    //must set metadata before starting the lobby routine
                                    //or else we will send two updates to set metadata.
                                    llist.JoinedLobby.SetData("version", "tvgame_test");

                                    //after success, set title metadata and local player
                                    //configuration and start lobby routine
                                    tester.lobby.ResetLobbyState();
                                    // The title reads like "4 players - Stock", built from the
                                    // player count and the mode enum name.
                                    tester.lobby.lobbyTitle = players.ToString() + " players - " + mode.mode.ToString();
                                    tester.lobby.lobbyUserCount = "1/12";
                                    // Each upload flag is raised together with the value it
                                    // covers, the same way localSetupChanged accompanies
                                    // localSetup.
                                    tester.lobby.uploadLobbyTitle = true;
                                    tester.lobby.localSetup = TestOnlineLobby.ConnectedPlayerSetup.Default;
                                    tester.lobby.localSetupChanged = true;
                                    // Rules start from RulesSetup.Default, with the edited player
                                    // count, mode and items replacing those fields.
                                    var rules = TestOnlineLobby.RulesSetup.Default;
                                    rules.players = players;
                                    rules.mode = mode;
                                    rules.items = items;
                                    tester.lobby.lobbyRules = rules;
                                    tester.lobby.uploadRules = true;
                                    tester.lobby.StartLobbyRoutine();
                                    state = State.Validate;
                                    changed = true;
                                }
                                else
                                {
                                    state = State.Start;
                                    changed = true;
                                }
                            }
                        }
                        break;
                    case State.Validate:
                        // Waits while the routine runs until it validates the lobby; if the
                        // routine stops first, creation starts over from Start.
                        if(tester.lobby.LobbyRoutineActive)
                        {
                            if(tester.lobby.LobbyValidated)
                            {
                                state = State.Open;
                                changed = true;
                            }
                        }
                        else
                        {
                            state = State.Start;
                            changed = true;
                        }
                        break;
                    case State.Open:
                        SlapNetLobbyListings li;
                        if(tester.lobby.TryGetLobbies(out li))
                        {
                            if(li.Joined)
                            {
                                // Joinable is switched on only here, after validation has passed;
                                // if the lobby was lost in the meantime, Start begins creation
                                // again.
                                li.JoinedLobby.lobby.SetJoinable(true);

                                tester.SwitchState(new InLobbyIdle());
                            }
                            else
                            {
                                state = State.Start;
                                changed = true;
                            }
                        }
                        break;
                }
            }

            /// <summary>
            /// Rebuilds both columns when changed is set. The arrow appears in the left column only
            /// while editItems is false and in the right column only while it is true, so one row
            /// is marked at a time. Start has no case here and produces empty text.
            /// </summary>
            public override bool DisplayState(StringBuilder leftHand, StringBuilder rightHand, TestOnline tester)
            {
                if(changed)
                {
                    switch(state)
                    {
                        case State.Configure:
                            leftHand.Append(cursor == 0  && !editItems? " --> " : "     ");
                            leftHand.Append("Players: ");
                            leftHand.Append(players);
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 1  && !editItems? " --> " : "     ");
                            leftHand.Append("Mode: ");
                            leftHand.Append(mode.mode.ToString());
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 2  && !editItems? " --> " : "     ");
                            leftHand.Append("Critical KOs: ");
                            leftHand.Append(mode.criticalKOs ? "ON" : "OFF");
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 3  && !editItems? " --> " : "     ");
                            leftHand.Append("Teams: ");
                            leftHand.Append(mode.teams ? "ON" : "OFF");
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 4  && !editItems? " --> " : "     ");
                            leftHand.Append("Friendly Fire: ");
                            leftHand.Append(mode.friendlyFire ? "ON" : "OFF");
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 5  && !editItems? " --> " : "     ");
                            leftHand.Append("Time: ");
                            // Integer division, so only whole minutes are shown.
                            leftHand.Append(mode.timeFrames / 3600);
                            leftHand.Append(" Minutes");
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 6  && !editItems? " --> " : "     ");
                            leftHand.Append("Timed Stock: ");
                            leftHand.Append(mode.timedStock ? "ON" : "OFF");
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 7  && !editItems? " --> " : "     ");
                            leftHand.Append("Stocks: ");
                            leftHand.Append(mode.stockLimit);
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 8  && !editItems? " --> " : "     ");
                            leftHand.Append("Sports End: ");
                            leftHand.Append(mode.sportsEndCondition.ToString());
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 9  && !editItems? " --> " : "     ");
                            leftHand.Append("Sports Ball: ");
                            leftHand.Append(mode.sportsBallType.ToString());
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 10  && !editItems? " --> " : "     ");
                            leftHand.Append("Sports Score Limit: ");
                            leftHand.Append(mode.sportsScoreLimit);
                            leftHand.AppendLine();
                            leftHand.Append("Press Start to create lobby");


                            rightHand.Append(cursor == 0 && editItems ? "-->   " : "      ");
                            rightHand.Append("Item Frequency: ");
                            rightHand.Append(items.frequency);
                            // A trailing space keeps a one-digit frequency as wide as the
                            // two-digit 10.
                            if(items.frequency < 10)
                            {
                                rightHand.Append(' ');
                            }
                            rightHand.AppendLine();

                            // Lists the 21 items in index order, naming each by casting the index
                            // to GameModeSetup.Items; the count matches the item column's cursor
                            // limit of 21.
                            for(int i = 0; i < 21; i++)
                            {
                                rightHand.Append(cursor == i+1 && editItems ? "-->   " : "      ");
                                if(items.GetItem(i))
                                {
                                    rightHand.Append("ON    ");
                                }
                                else
                                {
                                    rightHand.Append("OFF   ");
                                }
                                string itemName = ((GameModeSetup.Items)i).ToString();
                                rightHand.Append(itemName);

                                // Pads names shorter than 12 characters to a width of 12; longer
                                // names are written as they are.
                                for(int space = 12-itemName.Length; space > 0; space--)
                                {
                                    rightHand.Append(' ');
                                }

                                rightHand.AppendLine();
                            }
                            break;
                        // All steps after Configure share one message, drawn once when the step
                        // changes.
                        case State.Creating:
                        case State.Validate:
                        case State.Open:
                            leftHand.Append("Creating lobby...");
                            break;
                    }

                    changed = false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Entered after joining another player's lobby: waits for the lobby routine to validate
        /// the lobby and then enters InLobbyIdle, or returns to LookForLobbies if the routine stops
        /// first.
        /// </summary>
        public class ValidateLobby : TestOnlineState
        {
            private bool displayed = false;

            public override void UpdateState(TestOnline tester, GameInput menuInput)
            {
                if(tester.lobby.LobbyRoutineActive)
                {
                    if(tester.lobby.LobbyValidated)
                    {
                        tester.SwitchState(new InLobbyIdle());
                    }
                }
                else
                {
                    tester.SwitchState(new LookForLobbies());
                }
            }

            public override bool DisplayState(StringBuilder leftHand, StringBuilder rightHand, TestOnline tester)
            {
                if(!displayed)
                {
                    leftHand.Append("Validating lobby...");
                }
                return false;
            }
        }

        /// <summary>
        /// Lobby home screen: picks the local controller, shows members, and lets the player search
        /// for any match or for a match with one chosen member by publishing a Searching status in
        /// localSetup. No leaves for LookForLobbies, whose Start step leaves the lobby and stops
        /// the routine.
        /// </summary>
        public class InLobbyIdle : TestOnlineState
        {
            /// <summary>
            /// Input is cleared once, on the first update, so a press carried over from the
            /// previous state is not read again here.
            /// </summary>
            private bool inputCleared = false;
            /// <summary>
            /// 0 is "Search for any match"; k is lobby member k-1.
            /// </summary>
            private int cursor = 0;

            public override void UpdateState(TestOnline tester, GameInput menuInput)
            {
                if(!inputCleared)
                {
                    inputCleared = true;
                    menuInput.ClearFrames();
                }

                if(tester.lobby.LobbyRoutineActive)
                {
                    RefreshLostConnections(tester);

                    // When polling returns a controller it replaces ctrl; a null result keeps the
                    // one chosen before.
                    GameController newctrl = Controllers.PollMenuWithEverythingGetController(ref menuInput);
                    if(newctrl != null)
                    {
                        tester.ctrl = newctrl;
                    }

                    BufferHelp.SlicedBuffer bfr = menuInput.GetBuffer();

                    var lobbyMembers = tester.lobby.GetLobbyMembers();

                    // No works even without a controller; confirm and cursor movement need ctrl to
                    // be set.
                    if(Controllers.MenuNo(bfr))
                    {
                        tester.SwitchState(new LookForLobbies());
                    }
                    else if(tester.ctrl != null)
                    {
                        if(Controllers.MenuYes(bfr))
                        {
                            if(cursor == 0)
                            {
                                // Starts a search for any match: the setup is cleared with
                                // ClearSearchAndIdle before Searching is set, and InLobbySearching
                                // treats a null wantMatchWithPlayer as any match.
                                var existingsetup = tester.lobby.localSetup;
                                existingsetup.ClearSearchAndIdle();
                                existingsetup.status1 = TestOnlineLobby.PlayerStatus.Searching;
                                tester.lobby.localSetup = existingsetup;
                                tester.lobby.localSetupChanged = true;
                                menuInput.ClearFrames();
                                tester.SwitchState(new InLobbySearching());
                            }
                            else
                            {
                                // Picking oneself or a null member does nothing. Example: with
                                // members [A, self, B], cursor 3 stores B in wantMatchWithPlayer,
                                // while cursor 2 is ignored.
                                int index = cursor-1;
                                if(index < lobbyMembers.Count 
                                    && lobbyMembers[index] != null 
                                    && lobbyMembers[index] != tester.lobby.User)
                                {
                                    var existingsetup = tester.lobby.localSetup;
                                    existingsetup.ClearSearchAndIdle();
                                    existingsetup.status1 = TestOnlineLobby.PlayerStatus.Searching;
                                    existingsetup.wantMatchWithPlayer = lobbyMembers[index];
                                    tester.lobby.localSetup = existingsetup;
                                    tester.lobby.localSetupChanged = true;
                                    menuInput.ClearFrames();
                                    tester.SwitchState(new InLobbySearching());
                                }
                            }
                        }
                        else if(Controllers.MenuUp(bfr))
                        {
                            cursor--;
                            if(cursor < 0)
                            {
                                cursor = 0;
                            }
                        }
                        else if(Controllers.MenuDown(bfr))
                        {
                            cursor++;
                            if(cursor > lobbyMembers.Count)
                            {
                                cursor = lobbyMembers.Count;
                            }
                        }
                    }

                    // Re-clamped each update because members can leave: a cursor of 3 becomes 2
                    // when the member count drops to 2.
                    if(cursor > lobbyMembers.Count)
                    {
                        cursor = lobbyMembers.Count;
                    }
                }
                else
                {
                    tester.SwitchState(new LookForLobbies());
                }
            }

            /// <summary>
            /// Returns true on each call, so the text is rebuilt whenever it is displayed: members
            /// on the right, then controller name, the search entry and one row per member on the
            /// left, in GetLobbyMembers order so cursor k marks member k-1.
            /// </summary>
            public override bool DisplayState(StringBuilder leftHand, StringBuilder rightHand, TestOnline tester)
            {
                FillLobbyMembersRightHand(rightHand, tester);

                leftHand.Append("Controller: ");
                if(tester.ctrl != null)
                {
                    leftHand.AppendLine(tester.ctrl.FancyName());
                }
                else
                {
                    leftHand.AppendLine("No Controller");
                }

                leftHand.Append(cursor == 0 ? " --> " : "     ");
                leftHand.Append("Search for any match");
                leftHand.AppendLine();

                SlapNetUserInfo userInfo;
                if(tester.lobby.TryGetUserInfo(out userInfo))
                {
                    var lobbyMembers = tester.lobby.GetLobbyMembers();
                    for(int i = 0, d = lobbyMembers.Count; i < d; i++)
                    {
                        var member = lobbyMembers[i];
                        leftHand.Append(cursor == i+1 ? " --> " : "     ");
                        // A null member still gets a row so the rows keep matching the cursor
                        // mapping.
                        leftHand.Append(member == null ? "invalid user" : userInfo.GetNickname(member));
                        leftHand.AppendLine();
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Waits for the lobby to place the local user in an active match slot. With a wanted
        /// player the slot must hold both users; otherwise any slot holding the local user and at
        /// least one other. The first fitting slot index is stored in InMatchIndex with status
        /// InMatch.
        /// </summary>
        public class InLobbySearching : TestOnlineState
        {
            public override void UpdateState(TestOnline tester, GameInput menuInput)
            {
                if(tester.lobby.LobbyRoutineActive)
                {
                    RefreshLostConnections(tester);

                    Controllers.PollMenuWithEverything(ref menuInput);

                    BufferHelp.SlicedBuffer bfr = menuInput.GetBuffer();

                    var search = tester.lobby.localSetup;

                    bool wantmatch = search.wantMatchWithPlayer != null;

                    int matchindex = -1;
                    // Scans match slots 0 to 19 in order and stops at the first that fits.
                    for(int i = 0; i < 20; i++)
                    {
                        var match = tester.lobby.GetMatchSetup(i);
                        if(match.active)
                        {
                            if(wantmatch)
                            {
                                if(match.HasMatched(tester.lobby.User) && match.HasMatched(search.wantMatchWithPlayer))
                                {
                                    matchindex = i;
                                    break;
                                }
                            }
                            else if(match.HasMatched(tester.lobby.User) && match.AmountMatched > 1)
                            {
                                matchindex = i;
                                break;
                            }
                        }
                    }

                    // A found match takes priority over a No press in the same frame.
                    if(matchindex > -1)
                    {
                        search.status1 = TestOnlineLobby.PlayerStatus.InMatch;
                        search.InMatchIndex = matchindex;
                        tester.lobby.localSetup = search;
                        tester.lobby.localSetupChanged = true;
                        tester.SwitchState(new InlobbySetupMatch());
                    }
                    else if(Controllers.MenuNo(bfr))
                    {
                        // Cancelling clears the search data and returns to idle.
                        search.ClearSearchAndIdle();
                        tester.lobby.localSetup = search;
                        tester.lobby.localSetupChanged = true;
                        tester.SwitchState(new InLobbyIdle());
                    }
                }
                else
                {
                    tester.SwitchState(new LookForLobbies());
                }
            }

            public override bool DisplayState(StringBuilder leftHand, StringBuilder rightHand, TestOnline tester)
            {
                FillLobbyMembersRightHand(rightHand, tester);
                leftHand.Append("Matching...");
                return true;
            }
        }

        /// <summary>
        /// Per-match configuration and ready handshake. Each update checks that the match slot is
        /// still active and holds the local user, then dispatches on the local status: InMatch
        /// edits the setup, Ready gathers peers and waits for the captain, Locked waits for every
        /// member to lock or load before RunMatch. Losing the match returns to InLobbyIdle.
        /// </summary>
        public class InlobbySetupMatch : TestOnlineState
        {
            private int cursor = 0;
            private bool inputCleared = false;

            public override void UpdateState(TestOnline tester, GameInput menuInput)
            {
                if(!inputCleared)
                {
                    menuInput.ClearFrames();
                    inputCleared = true;
                }

                // Input is polled before the lobby check on each update, so the buffer stays
                // current whatever the status.
                Controllers.PollMenuWithEverything(ref menuInput);

                BufferHelp.SlicedBuffer bfr = menuInput.GetBuffer();

                if(tester.lobby.LobbyRoutineActive)
                {
                    RefreshLostConnections(tester);

                    var localsetup = tester.lobby.localSetup;

                    int inmatchindex = localsetup.InMatchIndex;
                    if(inmatchindex > -1)
                    {
                        var match = tester.lobby.GetMatchSetup(inmatchindex);
                        if(match.active && match.HasMatched(tester.lobby.User))
                        {
                            switch(localsetup.status1)
                            {
                                case TestOnlineLobby.PlayerStatus.InMatch: Configure(localsetup, tester, bfr); break;
                                case TestOnlineLobby.PlayerStatus.Ready: WaitReady(localsetup, tester, bfr); break;
                                case TestOnlineLobby.PlayerStatus.Locked: WaitLocked(localsetup, tester); break;
                                // Leaving clears the setup but stays in this state for this frame;
                                // later updates run the checks above against the cleared setup.
                                case TestOnlineLobby.PlayerStatus.LeavingMatch: 
                                    localsetup.ClearSearchAndIdle();
                                    tester.lobby.localSetup = localsetup;
                                    tester.lobby.localSetupChanged = true;
                                    break;
                            }
                        }
                        else
                        {
                            localsetup.ClearSearchAndIdle();
                            tester.lobby.localSetup = localsetup;
                            tester.lobby.localSetupChanged = true;
                            tester.SwitchState(new InLobbyIdle());
                        }
                    }
                    else
                    {
                        localsetup.ClearSearchAndIdle();
                        tester.lobby.localSetup = localsetup;
                        tester.lobby.localSetupChanged = true;
                        tester.SwitchState(new InLobbyIdle());
                    }
                }
                else
                {
                    tester.SwitchState(new LookForLobbies());
                }
            }

            /// <summary>
            /// Edits player1 of the local setup. Rows: 0 character, 1 skin, 2 color, 3 team, 4
            /// stage, 5 READY, 6 LEAVE MATCH. Left gives -1; Right or Yes gives +1 and wins if both
            /// are pressed. Every adjustment republishes the setup, even on rows 5 and 6 when
            /// nothing changed.
            /// </summary>
            private void Configure(TestOnlineLobby.ConnectedPlayerSetup localsetup, TestOnline tester, BufferHelp.SlicedBuffer bfr)
            {
                int amount = 0;
                if(Controllers.MenuLeft(bfr))
                {
                    amount = -1;
                }
                if(Controllers.MenuRight(bfr) || Controllers.MenuYes(bfr))
                {
                    amount = 1;
                }

                // No abandons the match and returns to idle, taking priority over any adjustment.
                if(Controllers.MenuNo(bfr))
                {
                    localsetup.ClearSearchAndIdle();
                    tester.lobby.localSetup = localsetup;
                    tester.lobby.localSetupChanged = true;
                    tester.SwitchState(new InLobbyIdle());
                }
                else if(amount != 0)
                {
                    var p1 = localsetup.player1;
                    switch(cursor)
                    {
                        case 0: //Character
                            var setc = p1.character;
                            // The character index wraps over characterMetas: with five characters,
                            // 4 plus 1 gives 0 and 0 minus 1 gives 4. Skin and color reset to 0 so
                            // they stay valid for the new character.
                            int setc_agent = setc.character + amount;
                            if(setc_agent < 0)
                            {
                                setc_agent = tester.gmd.characterMetas.Length-1;
                            }
                            if(setc_agent >= tester.gmd.characterMetas.Length)
                            {
                                setc_agent = 0;
                            }
                            setc.character = (byte)setc_agent;
                            setc.skin = 0; //just use first skin for now
                            setc.color = 0;
                            p1.character = setc;
                            break;
                        case 1: //Skin
                            var setcs = p1.character;
                            // Skin wraps over the current character's skins, and color resets
                            // because the color range depends on the skin.
                            int setc_skin = setcs.skin + amount;
                            if(setc_skin < 0)
                            {
                                setc_skin = tester.gmd.characterMetas[setcs.character].skins.Length-1;
                            }
                            if(setc_skin >= tester.gmd.characterMetas[setcs.character].skins.Length)
                            {
                                setc_skin = 0;
                            }
                            setcs.skin = (byte)setc_skin;
                            setcs.color = 0;
                            p1.character = setcs;
                            break;
                        case 2: //Color
                            var setccl = p1.character;
                            // Color wraps over the length of the current skin's locNames array,
                            // which serves as the color count.
                            int setc_color = setccl.color + amount;
                            if(setc_color < 0)
                            {
                                setc_color = tester.gmd.characterMetas[setccl.character].skins[setccl.skin].locNames.Length-1;
                            }
                            if(setc_color >= tester.gmd.characterMetas[setccl.character].skins[setccl.skin].locNames.Length)
                            {
                                setc_color = 0;
                            }
                            setccl.color = (byte)setc_color;
                            p1.character = setccl;
                            break;
                        case 3: //Team
                            // Team wraps within 0..2.
                            int team = p1.team + amount;
                            if(team < 0)
                            {
                                team = 2;
                            }
                            if(team > 2)
                            {
                                team = 0;
                            }
                            p1.team = (byte)team;
                            break;
                        case 4: //Stage
                            var setst = p1.stage;
                            // Stage wraps over stageMetas. This is the player's own pick; the
                            // captain later draws the match stage from all picks.
                            int setst_set = setst.stage + amount;
                            if(setst_set < 0)
                            {
                                setst_set = tester.gmd.stageMetas.Length-1;
                            }
                            if(setst_set >= tester.gmd.stageMetas.Length)
                            {
                                setst_set = 0;
                            }
                            setst.stage = (byte)setst_set;
                            p1.stage = setst;
                            break;
                        case 5: //READY
                            // READY and LEAVE MATCH need Yes itself; Right alone gives +1 but does
                            // not trigger them.
                            if(amount > 0 && Controllers.MenuYes(bfr))
                            {
                                localsetup.status1 = TestOnlineLobby.PlayerStatus.Ready;
                            }
                            break;
                        case 6: //LEAVE MATCH
                            if(amount > 0 && Controllers.MenuYes(bfr))
                            {
                                localsetup.status1 = TestOnlineLobby.PlayerStatus.LeavingMatch;
                            }
                            break;
                    }
                    localsetup.player1 = p1;

                    tester.lobby.localSetup = localsetup;
                    tester.lobby.localSetupChanged = true;
                }
                else if(Controllers.MenuUp(bfr))
                {
                    // The cursor is clamped to rows 0..6.
                    cursor--;
                    if(cursor < 0)
                    {
                        cursor = 0;
                    }
                }
                else if(Controllers.MenuDown(bfr))
                {
                    cursor++;
                    if(cursor > 6)
                    {
                        cursor = 6;
                    }
                }
            }

            /// <summary>
            /// Runs while the local status is Ready. No returns to InMatch. Otherwise it rebuilds
            /// matchSetup from the match's four slots and, once every matched member is ready,
            /// either acts as captain and locks in a stage or follows a captain that has set
            /// tryLock.
            /// </summary>
            private void WaitReady(TestOnlineLobby.ConnectedPlayerSetup localsetup, TestOnline tester, BufferHelp.SlicedBuffer bfr)
            {
                if(Controllers.MenuNo(bfr))
                {
                    localsetup.status1 = TestOnlineLobby.PlayerStatus.InMatch;
                    tester.lobby.localSetup = localsetup;
                    tester.lobby.localSetupChanged = true;
                }
                else
                {
                    var localmatchsetup = localsetup.matchSetup;

                    int matchindex = localsetup.InMatchIndex;
                    if(matchindex > -1)
                    {
                        int amountmatched = 0;
                        int amountready = 0;

                        var match = tester.lobby.GetMatchSetup(matchindex);

                        // players is a bitmask: bit i is set when match slot i holds the local
                        // user or a member whose setup names this match, and that slot's player
                        // setup and stage pick are copied in.
                        localmatchsetup.players = 0;
                        List<byte> stages = new List<byte>();
                        for (int i = 0; i < 4; i++)
                        {
                            var member = match[i];
                            if(member == tester.lobby.User)
                            {
                                localmatchsetup.players = ByteUtility.SetBit(localmatchsetup.players, i, true);
                                localmatchsetup[i] = localsetup.player1;
                                stages.Add(localsetup.player1.stage.stage);

                                // The local user counts as both matched and ready.
                                amountmatched++;
                                amountready++;
                            }
                            else
                            {
                                TestOnlineLobby.ConnectedPlayerSetup remotesetup;
                                // A remote member counts as matched when its setup names this
                                // match, but as ready only with an active connection and status
                                // Ready or Locked. Example: three matched with one remote still in
                                // InMatch gives amountready 2 of 3, so nothing locks.
                                if(member != null && tester.lobby.TryGetConnectedPlayer(member, out remotesetup) && remotesetup.InMatchIndex == matchindex)
                                {
                                    localmatchsetup.players = ByteUtility.SetBit(localmatchsetup.players, i, true);
                                    localmatchsetup[i] = remotesetup.player1;
                                    stages.Add(remotesetup.player1.stage.stage);
                                    amountmatched++;

                                    SlapNetUserListings userlistings;
                                    if(tester.lobby.TryGetUsers(out userlistings) && userlistings.HasActiveConnectionTo(member))
                                    {
                                        if(remotesetup.status1 == TestOnlineLobby.PlayerStatus.Ready 
                                            || remotesetup.status1 == TestOnlineLobby.PlayerStatus.Locked)
                                        {
                                            if(userlistings.HasActiveConnectionTo(member))
                                            {
                                                amountready++;
                                            } 
                                        }
                                    }
                                }
                            }
                        }

                        // A lone player never locks: at least two members must be matched, all of
                        // them ready.
                        if(amountmatched > 1 && amountready == amountmatched)
                        {
                            var matchcaptain = match.MatchCaptain;
                            // mycaptainindex is the local user's slot in the match, tested against
                            // the captain's players bitmask below.
                            int mycaptainindex = match.HasMatchedIndex(tester.lobby.User);
                            //Selected match captain negotiates what to lock into place. In our case it's the stage.
                            if(matchcaptain == tester.lobby.User)
                            {
                                // The captain locks itself and draws one stage at random from the
                                // collected picks, falling back to its own pick if none were
                                // collected. Only the captain draws and the others copy its setup,
                                // so followers take the captain's stage.
                                localsetup.status1 = TestOnlineLobby.PlayerStatus.Locked;

                                var localstagesetup = localmatchsetup.stage;
                                localstagesetup.stage = stages.Count > 0 ? stages[UnityEngine.Random.Range(0, stages.Count)] : localsetup.player1.stage.stage;
                                localmatchsetup.stage = localstagesetup;
                                localmatchsetup.tryLock = true;
                            }
                            else
                            {
                                TestOnlineLobby.ConnectedPlayerSetup remotecap;
                                if(matchcaptain != null 
                                    && tester.lobby.TryGetConnectedPlayer(matchcaptain, out remotecap) 
                                    && remotecap.InMatchIndex == matchindex)
                                {
                                    // A follower adopts the captain's whole matchSetup and locks
                                    // only when the captain has set tryLock and has included this
                                    // player's slot; tryLock is then cleared on localmatchsetup
                                    // before it is published.
                                    localmatchsetup = remotecap.matchSetup;
                                    if(localmatchsetup.tryLock && ByteUtility.GetBit(localmatchsetup.players, mycaptainindex))
                                    {
                                        localsetup.status1 = TestOnlineLobby.PlayerStatus.Locked;
                                    }
                                    localmatchsetup.tryLock = false;
                                }
                            }
                        }
                    }

                    // Publishes only when the setup differs from the stored one, carries tryLock,
                    // or the status became Locked, so a plain waiting frame does not raise
                    // localSetupChanged.
                    if(!localmatchsetup.Equal(localsetup.matchSetup)
                        || localmatchsetup.tryLock
                        || localsetup.status1 == TestOnlineLobby.PlayerStatus.Locked)
                    {
                        localsetup.matchSetup = localmatchsetup;
                        tester.lobby.localSetup = localsetup;
                        tester.lobby.localSetupChanged = true;
                    }
                }
            }

            /// <summary>
            /// Runs while the local status is Locked. With no captain, or a captain in this match
            /// whose tryLock is false, the player returns to Ready. Otherwise it counts the members
            /// in the captain's players bitmask, and when all count as ready it publishes the setup
            /// and starts RunMatch.
            /// </summary>
            private void WaitLocked(TestOnlineLobby.ConnectedPlayerSetup localsetup, TestOnline tester)
            {
                var localmatchsetup = localsetup.matchSetup;

                int matchindex = localsetup.InMatchIndex;
                if(matchindex > -1)
                {
                    int members = 0;
                    int ready = 0;

                    var match = tester.lobby.GetMatchSetup(matchindex);
                    var matchcaptain = match.MatchCaptain;
                    if(matchcaptain == null)
                    {
                        // With no captain the lock is dropped: tryLock cleared and the status set
                        // back to Ready, where WaitReady negotiates again.
                        localmatchsetup.tryLock = false;
                        localsetup.matchSetup = localmatchsetup;
                        localsetup.status1 = TestOnlineLobby.PlayerStatus.Ready;
                        tester.lobby.localSetup = localsetup;
                        tester.lobby.localSetupChanged = true;
                    }
                    else 
                    {
                        if(matchcaptain != tester.lobby.User)
                        {
                            TestOnlineLobby.ConnectedPlayerSetup remotecap;
                            if(tester.lobby.TryGetConnectedPlayer(matchcaptain, out remotecap)
                                && remotecap.InMatchIndex == matchindex)
                            {
                                // When the captain's tryLock is false, the follower returns to
                                // Ready and stops here.
                                if(!remotecap.matchSetup.tryLock)
                                {
                                    localmatchsetup.tryLock = false;
                                    localsetup.matchSetup = localmatchsetup;
                                    localsetup.status1 = TestOnlineLobby.PlayerStatus.Ready;
                                    tester.lobby.localSetup = localsetup;
                                    tester.lobby.localSetupChanged = true;
                                    return;
                                }
                                localmatchsetup = remotecap.matchSetup;
                                localmatchsetup.tryLock = false;
                            }
                        }

                        // The captain counts from its own matchSetup and a follower from the
                        // captain's, adopted above. Locked, Loading and Prepared all count as
                        // ready; RunMatch publishes Loading when it starts, so members that moved
                        // on first still count.
                        byte mp = localmatchsetup.players;
                        for(int i = 0; i < 4; i++)
                        {
                            if(ByteUtility.GetBit(mp, i)) //if this player is from the lobby
                            {
                                members++;
                                var member = match[i];
                                if(member == tester.lobby.User)
                                {
                                    ready++;
                                }
                                else
                                {
                                    TestOnlineLobby.ConnectedPlayerSetup remotesetup;
                                    SlapNetUserListings userlistings;
                                    if(member != null 
                                        && tester.lobby.TryGetConnectedPlayer(member, out remotesetup)
                                        && remotesetup.InMatchIndex == matchindex
                                        && tester.lobby.TryGetUsers(out userlistings)
                                        && userlistings.HasActiveConnectionTo(member))
                                    {
                                        if(remotesetup.status1 == TestOnlineLobby.PlayerStatus.Locked 
                                        || remotesetup.status1 == TestOnlineLobby.PlayerStatus.Loading
                                        || remotesetup.status1 == TestOnlineLobby.PlayerStatus.Prepared)
                                        {
                                            ready++;
                                        }
                                    }
                                }
                            }
                        }

                        // Example: a bitmask with slots 0 and 1 set gives members 2; once the
                        // remote is Locked over an active connection, ready is 2 and RunMatch
                        // begins.
                        if(members == ready)
                        {
                            localsetup.matchSetup = localmatchsetup;
                            tester.lobby.localSetup = localsetup;
                            tester.lobby.localSetupChanged = true;
                            tester.SwitchState(new RunMatch());
                            return;
                        }
                    }                   
                }

                // Publishes when the adopted setup differs from the stored one or the status is no
                // longer Locked.
                if(!localmatchsetup.Equal(localsetup.matchSetup)
                    || localsetup.status1 != TestOnlineLobby.PlayerStatus.Locked)
                {
                    localsetup.matchSetup = localmatchsetup;
                    tester.lobby.localSetup = localsetup;
                    tester.lobby.localSetupChanged = true;
                }
            }

            /// <summary>
            /// Returns true on each call, rebuilding both columns. The right column lists each
            /// match slot member whose setup names this match: nickname, character id, skin id,
            /// color, stage id, status and ping. The left column shows the local player's choices,
            /// with arrows only while editing in InMatch.
            /// </summary>
            public override bool DisplayState(StringBuilder leftHand, StringBuilder rightHand, TestOnline tester)
            {
                if(tester.lobby.LobbyRoutineActive)
                {
                    var localsetup = tester.lobby.localSetup;

                    int matchindex = localsetup.InMatchIndex;
                    if(matchindex > -1)
                    {
                        var match = tester.lobby.GetMatchSetup(matchindex);

                        SlapNetUserInfo userinfo;
                        SlapNetUserListings userlistings;
                        if(tester.lobby.TryGetUserInfo(out userinfo)
                            && tester.lobby.TryGetUsers(out userlistings))
                        {
                            for(int i = 0; i < 4; i++)
                            {
                                var member = match[i];

                                TestOnlineLobby.ConnectedPlayerSetup remotesetup;
                                if(member != null 
                                    && tester.lobby.TryGetConnectedPlayer(member, out remotesetup)
                                    && remotesetup.InMatchIndex == matchindex)
                                {
                                    rightHand.AppendLine(userinfo.GetNickname(member));
                                    // Remote indexes are reduced with modulo before indexing, so a
                                    // character, skin or stage index past the end of this client's
                                    // metadata arrays lands on a valid entry.
                                    var c = tester.gmd.characterMetas[remotesetup.player1.character.character % tester.gmd.characterMetas.Length];
                                    var cs = c.skins[remotesetup.player1.character.skin % c.skins.Length];
                                    rightHand.Append(c.id);
                                    rightHand.Append(" ");
                                    rightHand.Append(cs.id);
                                    rightHand.Append(" ");
                                    rightHand.Append(remotesetup.player1.character.color);
                                    rightHand.Append(" ");
                                    rightHand.AppendLine();
                                    var st = tester.gmd.stageMetas[remotesetup.player1.stage.stage % tester.gmd.stageMetas.Length];
                                    rightHand.AppendLine(st.id);
                                    rightHand.Append(remotesetup.status1.ToString());
                                    rightHand.AppendLine(member == tester.lobby.User ? "     -" : userlistings.ResolvedPing6chars(member));
                                    rightHand.AppendLine();
                                }
                            }
                        }
                    }

                    var player = localsetup.player1;
                    var character = tester.gmd.characterMetas[player.character.character % tester.gmd.characterMetas.Length];
                    var cskin = character.skins[player.character.skin % character.skins.Length];
                    // Statuses other than InMatch, Ready and Locked, such as LeavingMatch, leave
                    // the left column empty.
                    switch(localsetup.status1)
                    {
                        case TestOnlineLobby.PlayerStatus.InMatch:
                            leftHand.Append(cursor == 0 ? " --> " : "     ");
                            leftHand.Append("Character: ");
                            leftHand.Append(character.id);
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 1 ? " --> " : "     ");
                            leftHand.Append("Skin: ");
                            leftHand.Append(cskin.id);
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 2 ? " --> " : "     ");
                            leftHand.Append("Color: ");
                            leftHand.Append(player.character.color);
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 3 ? " --> " : "     ");
                            leftHand.Append("Team: ");
                            leftHand.Append(player.team);
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 4 ? " --> " : "     ");
                            leftHand.Append("Stage: ");
                            leftHand.Append(tester.gmd.stageMetas[player.stage.stage % tester.gmd.stageMetas.Length].id);
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 5 ? " --> " : "     ");
                            leftHand.Append("READY");
                            leftHand.AppendLine();
                            leftHand.Append(cursor == 6 ? " --> " : "     ");
                            leftHand.Append("LEAVE MATCH");
                            break;
                        case TestOnlineLobby.PlayerStatus.Ready:
                            leftHand.Append("     ");
                            leftHand.Append("Character: ");
                            leftHand.Append(character.id);
                            leftHand.AppendLine();
                            leftHand.Append("     ");
                            leftHand.Append("Skin: ");
                            leftHand.Append(cskin.id);
                            leftHand.AppendLine();
                            leftHand.Append("     ");
                            leftHand.Append("Color: ");
                            leftHand.Append(player.character.color);
                            leftHand.AppendLine();
                            leftHand.Append("     ");
                            leftHand.Append("Team: ");
                            leftHand.Append(player.team);
                            leftHand.AppendLine();
                            leftHand.Append("     ");
                            leftHand.Append("Stage: ");
                            leftHand.Append(tester.gmd.stageMetas[player.stage.stage % tester.gmd.stageMetas.Length].id);
                            leftHand.AppendLine();
                            leftHand.Append("     READY - Waiting for other players");
                            break;
                        case TestOnlineLobby.PlayerStatus.Locked:
                            leftHand.Append("     ");
                            leftHand.Append("Character: ");
                            leftHand.Append(character.id);
                            leftHand.AppendLine();
                            leftHand.Append("     ");
                            leftHand.Append("Skin: ");
                            leftHand.Append(cskin.id);
                            leftHand.AppendLine();
                            leftHand.Append("     ");
                            leftHand.Append("Color: ");
                            leftHand.Append(player.character.color);
                            leftHand.AppendLine();
                            leftHand.Append("     ");
                            leftHand.Append("Team: ");
                            leftHand.Append(player.team);
                            leftHand.AppendLine();
                            leftHand.Append("     ");
                            leftHand.Append("Stage: ");
                            leftHand.Append(tester.gmd.stageMetas[player.stage.stage % tester.gmd.stageMetas.Length].id);
                            leftHand.AppendLine();
                            leftHand.Append("     LOCKED - Waiting for other players");
                            break;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Builds the game from the captain's matchSetup, starts the runner, and follows it through
        /// loading, play, a two-second end pause and the results screen. The runner's start and end
        /// callbacks move the inner state; from results, MenuStart returns the local player to
        /// InlobbySetupMatch in the same match slot.
        /// </summary>
        public class RunMatch : TestOnlineState
        {
            public enum State
            {
                Start,
                WaitingForGameStart,
                GameRunning,
                GameEnd,
                Results,
            }

            private State state = State.Start;
            /// <summary>
            /// Holds the tester for the runner callbacks, which take no arguments; assigned at the
            /// top of the Start step.
            /// </summary>
            private TestOnline t;

            /// <summary>
            /// Set to 2 seconds in OnGameEnd and counted down in unscaled time during GameEnd.
            /// </summary>
            private float endGameTimer = 0f;
            /// <summary>
            /// Frame count read from the runner when results appear; shown on screen and passed to
            /// SaveCurrentReplay.
            /// </summary>
            private int replayFrames = 0;
            private bool savedReplay = false;

            /// <summary>
            /// Per-player data handed to the game setup: nickname, whether the player is local,
            /// platform and live ping. It is its own IOnlinePlayerData.
            /// </summary>
            private class UserExtData : GameSetup.IPlayerExtData, GameSetup.IOnlinePlayerData
            {
                private SlapNetUserInfo uinfo;
                private SlapNetUserListings ulisting;
                private IUser user;

                public UserExtData(SlapNetUserInfo uinfo, SlapNetUserListings ulisting, IUser user, bool local)
                {
                    this.uinfo = uinfo;
                    this.ulisting = ulisting;
                    this.user = user;
                    // The nickname is read once here and not refreshed afterwards.
                    Name = uinfo.GetNickname(user);
                    Local = local;
                    if(local)
                    {
                        Platform = "local";
                    }
                    else
                    {
                        Platform = "unknown";
                        // For remote users Platform stays "unknown" until GetFullUserId completes,
                        // then becomes the text before the first colon; a result without a colon
                        // leaves "unknown".
                        user.GetFullUserId().Then((res) =>
                        {
                            int colon = res.IndexOf(":");
                            if(colon != -1)
                            {
                                Platform = res.Substring(0, colon); //which platform this is
                            }
                        });
                    }
                }

                public string Name
                {
                    get;
                    private set;
                }

                public GameSetup.IOnlinePlayerData OnlineData
                {
                    get
                    {
                        return this;
                    }
                }

                public string Platform
                {
                    get;
                    private set;
                }

                /// <summary>
                /// Local players report 0; others read the average ping from the user listings on
                /// each access.
                /// </summary>
                public int Ping
                {
                    get
                    {
                        if(Local)
                        {
                            return 0;
                        }
                        return ulisting.AvgPing(user);
                    }
                }

                public bool Local
                {
                    get;
                    private set;
                }
            }

            public override void UpdateState(TestOnline tester, GameInput menuInput)
            {
                switch(state)
                {
                    // Runs once: builds player and stage settings from the captain's matchSetup,
                    // fills the replay data, configures and starts the runner, then publishes
                    // Loading.
                    case State.Start:
                        {
                            t = tester;
                            var localsetup = tester.lobby.localSetup;
                            int matchindex = localsetup.InMatchIndex;
                            var match = tester.lobby.GetMatchSetup(matchindex);

                            var matchcapuser = match.MatchCaptain;

                            TestOnlineLobby.ConnectedPlayerSetup capsetup;
                            // Players and stage come from the captain's matchSetup rather than
                            // this client's own, so clients following the same captain build from
                            // the same data.
                            tester.lobby.TryGetConnectedPlayer(matchcapuser, out capsetup);
                            var setup = capsetup.matchSetup;

                            //output new game settings
                            var gset = tester.runner.Setup;

                            byte stageid = setup.stage.stage;

                            List<IUser> users = new List<IUser>();
                            int ind = 0;
                            for(int i = 0; i < 4; i++)
                            {
                                // Slots are compacted: ind counts players added so far and the
                                // player count grows by one each time. Example: with bits 0 and 2
                                // set, slot 0 becomes game player 0 and slot 2 becomes game player
                                // 1.
                                if(ByteUtility.GetBit(setup.players, i))
                                {
                                    var user = match[i];
                                    if(user != null)
                                    {
                                        // users gets the same order as the game players, and
                                        // TestOnlineRemoteInput receives it in that order below.
                                        users.Add(user);
                                        var psetup = setup[i];

                                        ind++;
                                        gset.SetPlayerCount(ind);

                                        GameSetup.PlayerSetting pset;
                                        if(gset.TryGetPlayer(ind-1, out pset))
                                        {
                                            pset.extData = null;

                                            var replayp = GameReplay.replayData.players[ind-1];
                                            SlapNetUserInfo uinfo;
                                            if(tester.lobby.TryGetUserInfo(out uinfo))
                                            {
                                                GameReplay.replayData.onlineNames[ind-1] = uinfo.GetNickname(user);

                                                SlapNetUserListings ulisting;
                                                if(tester.lobby.TryGetUsers(out ulisting))
                                                {
                                                    // extData stays null when user info or user listings
                                                    // are unavailable.
                                                    pset.extData = new UserExtData(uinfo, ulisting, user, user == tester.lobby.User);
                                                }
                                            }

                                            var charmeta = tester.gmd.characterMetas[psetup.character.character % tester.gmd.characterMetas.Length];

                                            pset.active = true;
                                            pset.agentId = charmeta.id;
                                            pset.skinId = charmeta.skins[psetup.character.skin % charmeta.skins.Length].id;
                                            pset.colorIndex = psetup.character.color;
                                            // Only the local user gets the real controller; every
                                            // other player gets an OnlineController.
                                            if(user == tester.lobby.User)
                                            {
                                                pset.controller = tester.ctrl;
                                            }
                                            else
                                            {
                                                pset.controller = new OnlineController();
                                            }
                                            // With teams on, onTeam is the chosen team, and attack
                                            // and defend teams use the match slot index under
                                            // friendly fire or the chosen team otherwise. With
                                            // teams off, all three use the slot index.
                                            if(match.rules.mode.teams)
                                            {
                                                replayp.team = psetup.team;

                                                pset.onTeam = psetup.team;
                                                if(match.rules.mode.friendlyFire)
                                                {
                                                    pset.attackteam = i; //to have a friendly fire effect set to
                                                    pset.defendteam = i; //team=playerindex in the game runner
                                                }
                                                else
                                                {
                                                    pset.attackteam = psetup.team;
                                                    pset.defendteam = psetup.team;
                                                }
                                            }
                                            else
                                            {
                                                replayp.team = (byte)i;

                                                pset.onTeam = i;
                                                pset.attackteam = i;
                                                pset.defendteam = i;
                                            }
                                            replayp.active = true;
                                            replayp.CharacterID = pset.agentId;
                                            replayp.SkinID = pset.skinId;
                                            replayp.color = psetup.character.color;
                                            replayp.cpu = false;
                                            replayp.cpulevel = 1;
                                            GameReplay.replayData.players[ind-1] = replayp;
                                        }
                                    }
                                }
                            }
                            // Replay slots after the last added player are marked inactive and
                            // their names emptied, so nothing from an earlier match remains.
                            for(int i = ind; i < 4; i++)
                            {
                                GameReplay.replayData.onlineNames[i] = string.Empty;
                                var replayp = GameReplay.replayData.players[i];
                                replayp.active = false;
                                GameReplay.replayData.players[i] = replayp;
                            }
                            gset.SetStageCount(1);

                            GameSetup.StageSetting stageset;
                            if(gset.TryGetStage(0, out stageset))
                            {
                                var replays = GameReplay.replayData.stage;
                                // The stage index wraps with modulo like the other metadata
                                // lookups.
                                var stagemeta = tester.gmd.stageMetas[stageid % tester.gmd.stageMetas.Length];
                                stageset.active = true;
                                stageset.agentId = stagemeta.id;
                                stageset.skinId = string.Empty;
                                stageset.ReadSettings(stagemeta);

                                replays.StageID = stagemeta.id;
                                GameReplay.replayData.stage = replays;

                                //start music
                                GameMusicSystem mus;
                                if(GameMusicSystem.TryGetInstance(out mus))
                                {
                                    mus.StartMusic(stagemeta.musicIdDefault);
                                }
                            }

                            //setup replay data
                            GameReplay.replayData.gameVersion = 2010;

                            //randomize later, currently need to be synchronized across clients
                            GameReplay.replayData.randomseed = 0;
                            // Item and mode settings come from match.rules, the same source used
                            // for the runner setup below.
                            GameReplay.replayData.itemCfg = match.rules.items;
                            GameReplay.replayData.modeCfg = match.rules.mode;
                            GameReplay.replayData.online = true;
                            GameReplay.replayData.ConfigInputChannels();

                            //setup game runner
                            tester.modesetup.modeCfg = match.rules.mode;
                            tester.modesetup.itemCfg = match.rules.items;
                            tester.modesetup.SetupRunner(tester.runner);
                            tester.runner.randomseed = 0;
                            tester.runner.enableRollbacks = tester.enableRollbacks;
                            tester.runner.delayBaseFrames = tester.delayBaseFrames;
                            tester.runner.artificialdelay = tester.artificialDelay;
                            tester.runner.rollbackMaxFrames = tester.rollbackMaxFrames;

                            List<IUser> removeusers = new List<IUser>();

                            tester.runner.SetupOnline(new TestOnlineRemoteInput(users.ToArray(), removeusers.ToArray(), tester.lobby, tester.artificialDelay), ind);
                            // StartRun receives OnGameStart and OnGameEnd, which change the inner
                            // State; until they fire, WaitingForGameStart and GameRunning do
                            // nothing.
                            tester.runner.StartRun(OnGameStart, OnGameEnd, true);

                            state = State.WaitingForGameStart;
                            // Loading is published so peers still in WaitLocked count this player
                            // as ready.
                            localsetup.status1 = TestOnlineLobby.PlayerStatus.Loading;
                            tester.lobby.localSetup = localsetup;
                            tester.lobby.localSetupChanged = true;
                        }
                        break;
                    case State.WaitingForGameStart:
                        break;
                    case State.GameRunning:
                        break;
                    case State.GameEnd:
                        // Unscaled time keeps the countdown independent of Unity's time scale.
                        endGameTimer -= Time.unscaledDeltaTime;
                        if(endGameTimer <= 0f)
                        {
                            // NextFrameIndex of the finished game becomes the replay length shown
                            // on the results screen and used when saving.
                            replayFrames = tester.runner.DelaySpawnedGame.NextFrameIndex;

                            tester.runner.ClearUI();
                            tester.results.DisplayResults(new GameResults(
                                tester.runner, 
                                tester.runner.DelaySpawnedGame, 
                                tester.modesetup.modeCfg, 
                                true, 
                                false, 
                                false, 
                                0, 
                                null), tester.runner, true);
                            state = State.Results;
                            // Visibility returns and the background is hidden while results are
                            // up; continuing shows the background again.
                            tester.visibility.SetActive(true);
                            tester.background.SetActive(false);

                            // Clears input so presses made at the end of play do not act on the
                            // results screen.
                            menuInput.ClearFrames();
                        }                       
                        break;
                    case State.Results:
                        // Time.deltaTime times 60 expresses the frame time in sixtieths of a
                        // second.
                        tester.results.UpdateResults(Time.deltaTime*60f);
                        Controllers.PollMenuWithEverything(ref menuInput);
                        var b = menuInput.GetBuffer();
                        // No saves the replay at most once, and only when ReplayFiles allows it;
                        // once saved, No is ignored and only MenuStart acts.
                        if(!savedReplay && Controllers.MenuNo(b))
                        {
                            if(ReplayFiles.CanSaveReplay())
                            {
                                ReplayFiles.SaveCurrentReplay(GameReplay.replayData.GetReplayFilename(tester.gmd), replayFrames, GameReplay.replayData);
                                savedReplay = true;
                            }
                        }
                        else if(Controllers.MenuStart(b))
                        {
                            // Continuing clears UI and runner and returns to InMatch in the same
                            // match slot with tryLock cleared, so the next round starts again from
                            // configuration.
                            tester.background.SetActive(true);
                            tester.results.HideResults();
                            tester.runner.ClearRunner();
                            menuInput.ClearFrames();
                            var localsetup = tester.lobby.localSetup;
                            localsetup.status1 = TestOnlineLobby.PlayerStatus.InMatch;
                            var matchsetup = localsetup.matchSetup;
                            matchsetup.tryLock = false;
                            localsetup.matchSetup = matchsetup;
                            tester.lobby.localSetup = localsetup;
                            tester.lobby.localSetupChanged = true;
                            tester.SwitchState(new InlobbySetupMatch());
                        }
                        break;
                }
            }

            /// <summary>
            /// Only the loading and results screens write text; during play and the end pause it
            /// returns false and the meshes keep their previous text.
            /// </summary>
            public override bool DisplayState(StringBuilder leftHand, StringBuilder rightHand, TestOnline tester)
            {
                switch(state)
                {
                    case State.WaitingForGameStart:
                        leftHand.Append("Loading...");
                        return true;
                    case State.Results:
                        leftHand.Append("SAVE REPLAY? (");
                        leftHand.Append(replayFrames);
                        leftHand.AppendLine(" frames)");
                        leftHand.AppendLine();
                        if(savedReplay)
                        {
                            leftHand.AppendLine("Saved replay!");
                            leftHand.AppendLine("MenuStart: continue");
                        }
                        else
                        {
                            leftHand.AppendLine("MenuNo: save replay");
                            leftHand.AppendLine("MenuStart: continue");
                        }
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Runner callback at game start: hides visibility, adds the game UI, moves to
            /// GameRunning and publishes Running.
            /// </summary>
            private void OnGameStart()
            {
                t.visibility.SetActive(false);
                for(int i = 0; i < t.spawnUI.Length; i++)
                {
                    t.runner.AddUI(t.spawnUI[i]);
                }
                state = State.GameRunning;

                var localsetup = t.lobby.localSetup;
                localsetup.status1 = TestOnlineLobby.PlayerStatus.Running;
                t.lobby.localSetup = localsetup;
                t.lobby.localSetupChanged = true;
            }

            /// <summary>
            /// Runner callback at game end: stops music, swaps the game UI for the end UI and
            /// starts the two-second pause that leads to results.
            /// </summary>
            private void OnGameEnd()
            {
                GameMusicSystem mus;
                if(GameMusicSystem.TryGetInstance(out mus))
                {
                    mus.StopMusic();
                }

                t.runner.ClearUI();
                t.runner.AddUI(t.spawnGameEndUI);
                state = State.GameEnd;
                endGameTimer = 2f;
            }
        }
    }
}

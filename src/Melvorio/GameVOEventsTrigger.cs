/*
 * Turns game impacts (goals, KOs, heavy knockback, lost stocks, item spawns) and menu or result
 * callbacks into named announcer events. It looks up each event in a metadata asset loaded from
 * Resources and passes the chosen line ids to GameVOSystem.Instance to play. Single events pick
 * one random line from their bank. Concatenated events play several lines in a row and can put
 * caller data into their overridable lines with string.Format. Cooldown timers advance in Update
 * and gate the KO, critical-hit and item-spawn lines. Awake loads the metadata and subscribes to
 * impacts before any event can fire, and OnDestroy unsubscribes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static Melvorio.GameStats;

namespace Melvorio
{
    public class GameVOEventsTrigger : MonoBehaviour
    {
        private const string METADATA_PATH = "VoiceOver/GameVoiceOverEventsMetadata";
        private const string TEAM_EXCLAMATION_FORMAT = "{0}_exclamation";
        /// <summary>
        /// Unity component that only exposes an inspector-settable array of text assets named
        /// upgrade.
        /// </summary>
        private const int CONSECUTIVE_GOALS_TARGET = 4;

        /// <summary>
        /// Indexed directly by team number. OnVersusScreen and OnSportPoint expect team indices 0
        /// to 2; only OnResults checks the bounds.
        /// </summary>
        private string[] TEAM_NAMES = new string[] { "announcer_team_red", "announcer_team_blue", "announcer_team_yellow" };
        /// <summary>
        /// Indexed by the impact's player index in OnPlayerDefeated, so valid indices are 0 to 3.
        /// </summary>
        private string[] PLAYER_NAMES = new string[] { "announcer_player_1", "announcer_player_2", "announcer_player_3", "announcer_player_4" };

        private float CRITICAL_WAIT_TIME = 45f;
        private float KO_WAIT_TIME = 18;
        private float ITEM_SPAWNED_TIME = 140f;

        /// <summary>
        /// Read by callers that wait on the versus announcement. The flag is false from the start
        /// of OnVersusScreen until the line is actually started, which happens after the slime
        /// transition, or until the 0.2 s fallback is set.
        /// </summary>
        public bool DeterminedVersusLineDuration;
        public float VersusLineDuration;
        public VoEventsMetadata eventsMetadata;
        public GameMetaData gameMetaData;

        private float timeSinceLastCritical;
        private float timeSinceLastKO;
        private float timeSinceLastItemSpawn;
        private bool titleScreenPresented;

        /// <summary>
        /// Starts at the default 0 until ResetSportsData sets it to -1. Without a reset, team 0's
        /// first goal is counted as a repeat.
        /// </summary>
        private int lastGoalTeam;
        private int consecutiveTeamGoals;

        /// <summary>
        /// While true, OnKO plays nothing. Only ResetSportsData or the setter clears it.
        /// </summary>
        private bool _isLastKOSelfDestruct = false;
        public bool IsLastKOSelfDestruct
        {
            get { return _isLastKOSelfDestruct; }
            set { _isLastKOSelfDestruct = value; }
        }

        private void Awake()
        {
            // Every event lookup depends on this asset. gameMetaData is assigned only when a
            // GameStartScript is found; otherwise it keeps its current value, and OnResults
            // returns early if it is null.
            eventsMetadata = Resources.Load<VoEventsMetadata>(METADATA_PATH);
            GameImpactEvents.AddReactor(ListenToGameImpacts);
            GameStartScript gmd = FindObjectOfType<GameStartScript>();
            if (gmd == null)
            {
                return;
            }
            gameMetaData = gmd.gmd;
        }

        //-------------------
        private void Update()
        {
            // Each timer only grows until it reaches its cooldown, so it stops just past the
            // threshold instead of growing without limit.
            if (timeSinceLastCritical < CRITICAL_WAIT_TIME)
            {
                timeSinceLastCritical += Time.deltaTime;
            }

            if (timeSinceLastKO < KO_WAIT_TIME)
            {
                timeSinceLastKO += Time.deltaTime;
            }

            if (timeSinceLastItemSpawn < ITEM_SPAWNED_TIME)
            {
                timeSinceLastItemSpawn += Time.deltaTime;
            }
        }
        //-------------------
        private void OnDestroy()
        {
            GameImpactEvents.RemoveReactor(ListenToGameImpacts);
        }

        //-------------------
        private void ListenToGameImpacts(GameImpactEvents.Impact i)
        {
            // KO and CriticalKO share the KO line, and HighKnockback plays the critical-hit line.
            // Any other impact type is ignored.
            switch (i.t)
            {
                case GameImpactEvents.ImpactType.Goal:
                    OnSportPoint(i.teamIndex);
                    break;
                case GameImpactEvents.ImpactType.KO:
                case GameImpactEvents.ImpactType.CriticalKO:
                    OnKO();
                    break;
                case GameImpactEvents.ImpactType.HighKnockback:
                    OnCriticalHit();
                    break;
                case GameImpactEvents.ImpactType.LostAllStocks:
                    OnPlayerDefeated(i.playerIndex);
                    break;
                case GameImpactEvents.ImpactType.ItemSpawn:
                    OnItemSpawned();
                    break;
            }
        }
        //-------------------
        private BaseVoiceOverEvent LoadEvent(string eventId)
        {
            // Returns null for an id that is not in the metadata dictionary, which makes both
            // Start methods return 0.
            BaseVoiceOverEvent vo = null;
            if (eventsMetadata.EventsDict.TryGetValue(eventId, out vo))
            {
                return vo;
            }

            return null;
        }

        //-------------------
        public float StartEvent(string eventId, bool stopLessPriority = false)
        {
            BaseVoiceOverEvent vo = LoadEvent(eventId);
            if (vo == null)
            {
                return 0;
            }

            // Random.Range with int arguments excludes the maximum, so a bank of 3 lines yields an
            // index from 0 to 2. The bank must hold at least one line.
            string[] linebank = vo.GetAnnouncerLines();

            string voName;
            if (linebank.Length > 1)
            {
                voName = linebank[UnityEngine.Random.Range(0, linebank.Length)];
            }
            else
            {
                voName = linebank[0];
            }

            // When asked, this first stops every source whose priority number is at least this
            // event's. The result is the duration from PlaySound, or 0 if the priority check
            // rejected the line.
            if (stopLessPriority)
            {
                GameVOSystem.Instance.StopFromPriority(vo.priority);
            }

            return GameVOSystem.Instance.PlaySound(voName, vo.priority);
        }

        /// <summary>
        /// These coroutines run on this component, so the StopAllCoroutines call in OnArcadeResults
        /// cancels any that are still waiting.
        /// </summary>
        private IEnumerator StartDelayedEvent(string eventId, float waitTime)
        {
            yield return new WaitForSeconds(waitTime);
            StartEvent(eventId);
        }

        private IEnumerator StartDelayedConcatEvent(string eventId, string[] toReplaceData, float waitTime)
        {
            yield return new WaitForSeconds(waitTime);
            StartConcatenatedEvent(eventId, toReplaceData);
        }

        private IEnumerator StartConcatEventAfterSlime(string eventId, string[] toReplaceData)
        {
            // WaitUntil checks the flag once per frame and starts the versus line on the first
            // frame the transition reports finished.
            yield return new WaitUntil(() => MenuSystem.CurrentSystem.FinishedSlimeTransition);
            StartConcatenatedEvent(eventId, toReplaceData);
        }
        //-------------------
        public float StartConcatenatedEvent(string eventId, string[] toReplaceData = null)
        {
            // A direct cast: an id that names an event of another type throws, while a missing id
            // stays null and returns 0.
            VoiceOverConcatenatedClipsEvent vo = (VoiceOverConcatenatedClipsEvent)LoadEvent(eventId);
            if (vo == null)
            {
                return 0;
            }
            string[] linebank;
            if (toReplaceData != null)
            {
                linebank = GetReplacedStrings(vo, toReplaceData);
            }
            else
            {
                linebank = vo.GetAnnouncerLines();
            }

            // This is the summed duration of all lines, or 0 if rejected. For versus_screen it is
            // recorded and the flag is set even when it is 0.
            float duration = GameVOSystem.Instance.PlaySoundsConcatenated(vo.priority, linebank);

            if (eventId == "versus_screen")
            {
                VersusLineDuration = duration;
                DeterminedVersusLineDuration = true;
            }

            return duration;
        }

        //-------------------
        private string[] GetReplacedStrings(VoiceOverConcatenatedClipsEvent vsEvent, string[] replaceWith)
        {
            string[] lines = vsEvent.GetAnnouncerLines();
            int nextToReplace = 0;
            for (int i = 0; i < vsEvent.concatenatedLines.Length; i++)
            {
                if (vsEvent.concatenatedLines[i].isOverridable && nextToReplace < replaceWith.Length)
                {
                    lines[i] = string.Format(lines[i], replaceWith[nextToReplace]);
                    nextToReplace++;
                }
            }
            return lines;
        }

        //-------------------
        // Annoucer public events
        //-------------------
        public void OnTitleScreen()
        {
            // Plays at most once for the life of this component.
            if (titleScreenPresented)
            {
                return;
            }
            StartEvent("title_screen");
            titleScreenPresented = true;
        }

        public void OnlineLobbies()
        {
            StartEvent("online_lobbies");
        }

        public void CompetitivePlay()
        {
            StartEvent("competitive");
        }

        public void QuickPlay()
        {
            StartEvent("quickplay");
        }

        /// <summary>
        /// Modes other than Stock, Timed and Sports play nothing.
        /// </summary>
        public void OnModeChanged(GameModeSetup.Mode mode)
        {
            switch (mode)
            {
                case GameModeSetup.Mode.Stock:
                    StartEvent("stocks_mode");
                    break;
                case GameModeSetup.Mode.Timed:
                    StartEvent("timed_mode");
                    break;
                case GameModeSetup.Mode.Sports:
                    StartEvent("sports_screen");
                    break;
            }
        }

        public void OnTeamsModeChanged(bool enabled)
        {
            if (enabled)
            {
                StartEvent("teams_mode");
            }
            else
            {
                StartEvent("free_for_all");
            }
        }

        public void OnStageSelect()
        {
            StartEvent("stage_select");
        }

        public void OnVersusScreen(GameSetup.PlayerData[] playerDataList)
        {
            // Two players get their character announcer ids. Otherwise the line is chosen by how
            // many distinct teams there are.
            DeterminedVersusLineDuration = false;
            if (playerDataList.Length == 2)
            {
                string[] versusLines = {
                    playerDataList[0].charMeta.charNameAnnouncerId,
                    playerDataList[1].charMeta.charNameAnnouncerId
                };
                StartCoroutine(StartConcatEventAfterSlime("versus_screen", versusLines));
            }
            else
            {
                // Teams are collected in the order they are first seen. For teams 1, 0, 1, 0 the
                // list is [1, 0], so TEAM_NAMES[1] is announced before TEAM_NAMES[0].
                List<int> teams = new List<int>();
                for (int i = 0; i < playerDataList.Length; i++)
                {
                    if(!teams.Contains(playerDataList[i].team)) {
                        teams.Add(playerDataList[i].team);
                    }
                }
                // With anything other than exactly two teams, no line plays and a 0.2 s duration
                // is reported at once, so the waiting caller can go on.
                if(teams.Count == 2) {
                    string[] versusLines = {
                        TEAM_NAMES[teams[0]],
                        TEAM_NAMES[teams[1]]
                    };
                    StartCoroutine(StartConcatEventAfterSlime("versus_screen", versusLines));
                } else {
                    DeterminedVersusLineDuration = true;
                    VersusLineDuration = 0.2f;
                }
            }
        }

        public void OnCharacterSelectScreen(CharacterSelectScreen.Mode p_mode)
        {
            // Cuts every playing line before the screen's own line starts.
            GameVOSystem.Instance.StopAll();
            switch (p_mode)
            {
                case CharacterSelectScreen.Mode.LocalBattle:
                case CharacterSelectScreen.Mode.OnlineQuickplay:
                case CharacterSelectScreen.Mode.OnlineLobby:
                    StartEvent("character_select");
                    break;
                case CharacterSelectScreen.Mode.ArcadeBattle:
                    StartEvent("arcade_screen");
                    break;
                case CharacterSelectScreen.Mode.Training:
                    StartEvent("training_screen");
                    break;
            }
        }

        //-------------------
        public void OnCharacterSelected(CharacterMetaData charMeta)
        {
            // Priority 0 makes PlaySound use the GameVO's own priority.
            string armed = String.Format("{0}_back", charMeta.charNameAnnouncerId);
            GameVOSystem.Instance.PlaySound(armed, 0);
        }

        //-------------------
        public float OnStageSelected(string stageLineId)
        {
            return GameVOSystem.Instance.PlaySound(stageLineId, 0);
        }

        //-------------------

        public void OnBattleEnd()
        {
            StartEvent("match_end");
        }

        //-------------------
        public void OnResults(GameResults results, GameRunner runner)
        {
            // Random.Range(0, 2) gives an even chance of winner_is, which names the winner, or
            // plain winner.
            string[] toConcat = { "winner_is", "winner" };
            int pickedLine = UnityEngine.Random.Range(0, toConcat.Length);
            if (pickedLine == 0)
            {
                string charName = "";
                string team = "";

                for (int i = 0; i < results.players.Length; i++)
                {
                    // If several active players share first place, the last one in the array wins.
                    // A team index of 3 or more leaves team empty, which produces the id
                    // "_exclamation".
                    if (results.players[i].place == 1 && results.players[i].active)
                    {
                        charName = results.players[i].characterId;
                        if (results.players[i].team < TEAM_NAMES.Length)
                        {
                            team = TEAM_NAMES[results.players[i].team];
                        }
                    }
                }

                if (string.IsNullOrEmpty(charName))
                {
                    return;
                }

                if (gameMetaData == null)
                {
                    return;
                }

                CharacterMetaData charMeta = gameMetaData.GetCharacterById(charName);

                // Team and sports matches announce the team, for example team 2 gives
                // announcer_team_yellow_exclamation. Other matches announce the character's
                // exclamation id.
                if (results.mode.teams || results.mode.mode == GameModeSetup.Mode.Sports)
                {
                    StartConcatenatedEvent(toConcat[pickedLine], new string[] { String.Format(TEAM_EXCLAMATION_FORMAT, team) });
                    return;
                }

                StartConcatenatedEvent(toConcat[pickedLine], new string[] { charMeta.charNameAnnouncerExclamationId });
            }
            else
            {
                StartEvent(toConcat[pickedLine]);
            }
        }

        public bool OnArcadeResults(GameResults results, GameRunner runner)
        {
            // Cancels any delayed line still pending. A win means some active, non-CPU player
            // placed first. Each outcome line plays after 1.2 s, perfect_victory needs zero
            // continues in the last arcade record, and the return value is the win flag.
            StopAllCoroutines();
            bool win = false;
            for (int i = 0; i < results.players.Length; i++)
            {
                if (results.players[i].place == 1 && results.players[i].active && !results.players[i].cpu)
                {
                    win = true;
                }
            }
            if (win)
            {
                if (ArcadeRecords.Instance.lastRecord.continues == 0)
                {
                    StartCoroutine(StartDelayedEvent("perfect_victory", 1.2f));
                    return true;
                }
                else
                {
                    StartCoroutine(StartDelayedEvent("arcade_win", 1.2f));
                    return true;
                }
            }
            else
            {
                StartCoroutine(StartDelayedEvent("arcade_lose", 1.2f));
                return false;
            }
        }

        public void OnGamePaused()
        {
            StartEvent("on_pause_game");
        }
        
        public void OnGameResumed()
        {
            StartEvent("on_resume_game");
        }

        public void OnSportPoint(int scoreForTeam)
        {
            string[] toConcat = { "point_in_sports", "point_in_sports", "team_scores_point" };
            int pickedLine = UnityEngine.Random.Range(0, toConcat.Length);
            bool overrideFirstLine = false;

            // After a reset, a team's goals give the counter values 0, 1, 2, 3 and then 4. The
            // third and fourth goals turn slot 1 into point_for_team, and the fifth plays
            // winning_01 or winning_02 and sets the counter back to 0.
            if (scoreForTeam == lastGoalTeam)
            {
                consecutiveTeamGoals++;
                if (consecutiveTeamGoals == CONSECUTIVE_GOALS_TARGET)
                {
                    consecutiveTeamGoals = 0;
                    toConcat = new string[] { "winning_01", "winning_02" };
                    pickedLine = UnityEngine.Random.Range(0, toConcat.Length);
                    StartConcatenatedEvent(toConcat[pickedLine], new string[] { TEAM_NAMES[scoreForTeam] });
                    return;
                }
                else if (consecutiveTeamGoals > 1)
                {
                    toConcat[1] = "point_for_team";
                    overrideFirstLine = true;
                }
            }
            else
            {
                lastGoalTeam = scoreForTeam;
                consecutiveTeamGoals = 0;
            }

            // Concatenated events get the team name. Slot 0, or slot 1 when it was not overridden,
            // plays point_in_sports as a plain event.
            if (pickedLine == 1 && overrideFirstLine)
            {
                StartConcatenatedEvent(toConcat[pickedLine], new string[] { TEAM_NAMES[scoreForTeam] });
            }
            else if (pickedLine > 1)
            {
                StartConcatenatedEvent(toConcat[pickedLine], new string[] { TEAM_NAMES[scoreForTeam] });
            }
            else
            {
                StartEvent(toConcat[pickedLine]);
            }
        }

        public void ResetSportsData()
        {
            _isLastKOSelfDestruct = false;
            // -1 matches no team, so the next goal always starts a new streak.
            lastGoalTeam = -1;
            consecutiveTeamGoals = 0;
        }

        public void OnKO()
        {
            // Self-destruct KOs are skipped entirely and do not reset any cooldown.
            if (_isLastKOSelfDestruct)
            {
                return;
            }

            // A KO also resets the critical timer, so a critical-hit line must wait a full 45 s
            // after any KO line, and the reverse applies too.
            if(timeSinceLastKO >= KO_WAIT_TIME) {
                StartEvent("on_ko", true);
                timeSinceLastKO = 0;
                timeSinceLastCritical = 0;
            }
        }

        /// <summary>
        /// Like OnKO, this stops sources at or below its priority and resets both timers when it
        /// plays.
        /// </summary>
        public void OnCriticalHit()
        {
            // Don't repeat soon after last critical
            if (timeSinceLastCritical >= CRITICAL_WAIT_TIME)
            {
                StartEvent("on_critical_hit", true);
                timeSinceLastKO = 0;
                timeSinceLastCritical = 0;
            }
        }

        public void OnStreak()
        {
        }

        public void OnTeamStreak()
        {
        }

        public void OnPlayerDefeated(int player)
        {
            // Substitutes the player's announcer id into the is_defeated sequence.
            StartConcatenatedEvent("is_defeated", new string[] { PLAYER_NAMES[player] });
        }

        public void OnItemSpawned()
        {
            // Plays the item_spawns sequence without replacements, and the 140 s cooldown restarts
            // only when the call is made.
            if(timeSinceLastItemSpawn >= ITEM_SPAWNED_TIME) {
                StartConcatenatedEvent("item_spawns");
                timeSinceLastItemSpawn = 0;
            }
        }
    }
}

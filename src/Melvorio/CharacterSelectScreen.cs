/*
 * Menu screen that runs character selection as an asynchronous job. SelectCharacter records the
 * mode in shared state, switches to the screen and hands it a fresh JobTag through WaitForSelect.
 * That tag is resolved with the player setups and arcade difficulty when the done action fires. It
 * is rejected when the menu closes or an invite arrives. currTag, canceled and the done and cancel
 * actions are the shared state these paths use to make sure a pending job is settled at most once.
 */
using System;

using Quatevik.Async;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melvorio
{
    public class CharacterSelectScreen : MenuUpdatable
    {

        public enum Mode
        {
            LocalBattle,
            ArcadeBattle,
            OnlineQuickplay,
            OnlineCompetitive,
            OnlineLobby,
            Training
        }

        [SerializeField]
        private SetUpGame setUpGame;
        [SerializeField]
        private MenuActionFunc _onDone;
        [SerializeField]
        private MenuActionFunc _onCancel;

        /// <summary>
        /// Optional listener that SlotUpdated forwards to; it is null when the caller gave no
        /// events.
        /// </summary>
        private IEvents currEvents;

        /// <summary>
        /// Pending selection job; it is set to null just before the job is resolved or rejected, so
        /// the other paths leave it alone.
        /// </summary>
        private JobTag<Results> currTag;
        /// <summary>
        /// Set by the cancel action or by MenuClose; it stops the done action from resolving
        /// afterwards.
        /// </summary>
        private bool canceled;

        private InvitesDelegateListener.Tag invitesTag;

        public void SlotUpdated(int idx, SetUpGame.PlayerSetup setup, SetUpGame.Character character)
        {
            if (currEvents != null)
                {currEvents.SlotUpdated(idx, setup, character);}
        }


        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            // The tag is kept so MenuClose can unregister the invite handler.
            invitesTag = InvitesDelegateListener.Activate(gameObject, null, GotInvite);
        }

        private void WaitForSelect(MenuSystem sys, Mode mode, JobTag<Results> tag, IEvents events)
        {
            currEvents = events;
            // Reset on every call so a cancel from an earlier selection does not block this one.
            canceled = false;
            currTag = tag;
            if (_onCancel != null)
            {_onCancel.Func = (_) => {
                canceled = true;
            };}
            // The done action captures the local tag, not currTag, and clears currTag before
            // resolving so MenuClose will not reject an already resolved job.
            _onDone.Func = (_) => {
                if (!canceled)
                {
                    currTag = null;
                    tag.Resolve(new Results(sys.sharedState.RetrievePlayerSetup(), setUpGame.ArcadeDifficulty));
                }
            };
        }

        private void GotInvite(MainInvitesListener.Invite invite)
        {
            // A pending selection is rejected with a system cancel before the invite is joined, so
            // the awaiting caller stops waiting.
            if (currTag != null) {
                var ct = currTag;
                currTag = null;
                ct.Reject(new SystemCancelException("Invite cancel"));
            }
            Debug.Log("CharacterSelectScreen got invite");
            invite.Join();
        }

        public override void MenuClose()
        {
            if (invitesTag != null) {
                invitesTag.Clear();
            }
            // Setting canceled first keeps a later done action from resolving the job that is
            // rejected here.
            if (currTag != null)
            {
                var ct = currTag;
                canceled = true;
                currTag = null;
                ct.Reject(new OperationCanceledException("User cancel"));
            }
        }


        public static Job<Results> SelectCharacter(MenuSystem sys, Mode mode, IEvents events = null)
        {
            // The mode is stored before the screen opens so its components can read it;
            // CharacterSlotData checks it for arcade mode.
            sys.sharedState.StoreCharacterSelectMode(mode);
            // The returned job finishes only when the screen's tag is resolved or rejected, not
            // when the screen switch completes.
            return sys.SwitchAndFetch<CharacterSelectScreen>("charselect").Then(ss => {
                var tag = new JobTag<Results>();
                ss.WaitForSelect(sys, mode, tag, events);
                return tag.Job;
            });
        }

        /// <summary>
        /// Use this instead of mode == Mode.OnlineQuickplay and such
        /// </summary>
        public static bool ModeIsOnline(Mode mode)
        {
            bool online = false;
            switch (mode)
            {
                case Mode.OnlineQuickplay:
                case Mode.OnlineCompetitive:
                case Mode.OnlineLobby:
                    online = true;
                    break;
            }
            return online;
        }

        /// <summary>
        /// Outcome of a finished selection; arcadeDifficultySelected defaults to 0 when none is
        /// given.
        /// </summary>
        public class Results
        {
            public SetUpGame.PlayerSetup[] players;
            public int arcadeDifficultySelected;
            public Results(SetUpGame.PlayerSetup[] players, int arcadeDifficulty = 0)
            {
                this.players = players;
                arcadeDifficultySelected = arcadeDifficulty;
            }
        }

        public interface IEvents
        {

            void SlotUpdated(int idx, SetUpGame.PlayerSetup setup, SetUpGame.Character character);

        }
    }
}

/*
 * Collects invites from the networking layer and starts joining a chosen invite's lobby. Awake
 * keeps the component only when SlapNet reports invite support; it then subscribes OnGotInvite and
 * publishes the component as Instance. A startup invite is joined at once, with the menu hidden
 * until the request settles. Each invite goes into two lists: all current invites, and a queue of
 * unhandled ones that callers drain with PopNewInvite. Joining goes through a coroutine that
 * returns to the main menu, opens the online menu and joins the lobby.
 */
using Quatevik.Async;
using SlapNetwork;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class MainInvitesListener : MonoBehaviour
    {
        /// <summary>
        /// One received invite, with its arrival time in UTC and a reference back to the listener
        /// that owns it.
        /// </summary>
        public class Invite
        {
            private MainInvitesListener listener;

            public InvitationData Data { get; private set; }
            public DateTime Timestamp { get; private set; }

            public Invite(MainInvitesListener listener, InvitationData data)
            {
                this.listener = listener;
                this.Data = data;
                Timestamp = DateTime.UtcNow;
            }

            public void Join()
            {
                UnityEngine.Debug.Log("Joining invite");
                listener.DoJoin(Data);
            }

            public void Clear()
            {
                // The listener reference is cleared before removal, so repeated calls remove the
                // invite only once.
                if (listener != null)
                {
                    var old = listener;
                    listener = null;
                    old.ClearInvite(this);
                }
            }
        }

        public static MainInvitesListener Instance { get; private set; }

        [SerializeField] private MenuSystem _menusys;

        /// <summary>
        /// Holds every received invite that has not been cleared; newInvites is the subset not yet
        /// handled. Every accessor guards both lists with the one lock on currentInvitations.
        /// </summary>
        private List<Invite> currentInvitations = new List<Invite>();
        private List<Invite> newInvites = new List<Invite>();

        private IInvites invites;

        public bool HasNewInvites
        {
            get
            {
                lock(currentInvitations)
                {
                    return newInvites.Count > 0;
                }
            }
        }

        public int NewInvitesCount
        {
            get
            {
                lock(currentInvitations)
                {
                    return newInvites.Count;
                }
            }
        }

        public int InvitesCount
        {
            get
            {
                lock(currentInvitations)
                {
                    return currentInvitations.Count;
                }
            }
        }

        public void ClearNewInvitations()
        {
            lock(currentInvitations)
            {
                newInvites.Clear();
            }
        }

        /// <summary>
        /// Takes the oldest new invite in arrival order; it stays in currentInvitations. Returns
        /// null when the queue is empty.
        /// </summary>
        public Invite PopNewInvite()
        {
            lock(currentInvitations)
            {
                if (newInvites.Count > 0)
                {
                    var v = newInvites[0];
                    newInvites.RemoveAt(0);
                    return v;
                }
                return null;
            }
        }

        public bool IsNew(Invite inv)
        {
            lock(currentInvitations)
            {
                return newInvites.Contains(inv);
            }
        }

        public void GetAllInvites(List<Invite> result)
        {
            lock(currentInvitations)
            {
                result.AddRange(currentInvitations);
            }
        }

        public void ClearAllInvites()
        {
            lock(currentInvitations)
            {
                currentInvitations.Clear();
                newInvites.Clear();
            }
        }

        private void ClearInvite(Invite tag)
        {
            lock(currentInvitations)
            {
                currentInvitations.Remove(tag);
                newInvites.Remove(tag);
            }
        }

        void Awake()
        {
            var invites = SlapNet.GetInvites();
            // Without invite support, the component removes itself at once, and this component
            // neither subscribes nor sets Instance.
            if (invites != null && invites.InvitesSupported)
            {
                Setup(invites);
            }
            else
            {
                Debug.Log("Invites not supported");
                DestroyImmediate(this);
            }
        }

        void OnDestroy()
        {
            if (invites != null)
            {
                invites.OnJoinRequest -= OnGotInvite;
            }
        }

        void Setup(IInvites invites)
        {
            SlapNet.EnsurePump();
            this.invites = invites;
            invites.OnJoinRequest += OnGotInvite;
            Instance = this;

            if (invites.HasStartupInvite)
            {
                DoGetStartupInvite();
            }
        }
        
        void DoGetStartupInvite()
        {
            UnityEngine.Debug.Log("Trying to join startup lobby...");
            _menusys.Hide();

            // The result passes through SlapNet.PushToUnityThread before the continuation touches
            // the menu. On failure, the menu is shown again and switched back to the main menu
            // before the error is logged.
            invites.GetStartupInvite().Then(data => SlapNet.PushToUnityThread(data)).Then((InvitationData data) =>
            {
                _menusys.Show();
                DoJoin(data);
            }).Catch(err =>
            {
                _menusys.Show();
                if (_menusys.CurrentScreen() != "mainmenu")
                {
                    _menusys.RequestSwitchScreen("mainmenu", null, true, false);
                }
                Debug.LogException(err);
            });
        }

        /// <summary>
        /// After a 0.25 second delay, clears the menu and switches to the main menu unless it is
        /// already shown, yielding each frame until the switch callback fires. It then opens the
        /// online menu for the invite's region and joins the lobby, logging failures.
        /// </summary>
        IEnumerator WaitStartJoin(InvitationData data)
        {
            yield return new WaitForSeconds(0.25f);
            
            if (_menusys.CurrentScreen() != "mainmenu")
            {
                _menusys.ClearMenu(true);
                bool switching = true;

                _menusys.RequestSwitchScreen("mainmenu", _ => switching = false, true, false);

                while(switching)
                {
                    yield return null;
                }
            }

            UnityEngine.Debug.Log("Open online menu, token region: " + data.region);
            OnlineMenuContent.OpenOnlineMenu(_menusys, data.region).Then(os =>
            {
                UnityEngine.Debug.Log("Join lobby");
                return os.JoinLobby(data.lobby);
            }).Catch(err =>
            {
                Debug.LogError("Online menu could not be opened: " + err.Message);
            });
        }

        /// <summary>
        /// Both the startup invite and Invite.Join reach the lobby through this coroutine.
        /// </summary>
        private void DoJoin(InvitationData data)
        {
            StartCoroutine(WaitStartJoin(data));
        }

        void OnGotInvite(InvitationData data)
        {
            lock(currentInvitations)
            {
                // A new invite is added to both lists, so it stays in the full list after it is
                // popped from the new queue.
                var inv = new Invite(this, data);
                currentInvitations.Add(inv);
                newInvites.Add(inv);
            }
        }
    }
}

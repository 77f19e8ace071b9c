/*
 * On each menu update, takes the next new invite from the shared invite store and joins it. The
 * waiting flag is set on the first one and not cleared, so one listener joins at most one invite
 * this way.
 */
using Quatevik.Async;
using SlapNetwork;
using UnityEngine;

namespace Melvorio
{
    public class InvitesListener : MenuUpdatable
    {
        [SerializeField] private MainInvitesListener _mainstore;

        private bool waiting;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            if (_mainstore == null)
            {
                _mainstore = MainInvitesListener.Instance;
            }
        }

        public override void MenuStateUpdate(MenuSystem.UpdContext upd)
        {
            if (_mainstore != null && !waiting && _mainstore.HasNewInvites)
            {
                waiting = true;
                _mainstore.PopNewInvite().Join();
            }
        }
    }
}

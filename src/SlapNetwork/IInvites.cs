using System;





using Quatevik.Async;



namespace SlapNetwork

{
    public interface IInvites

    {

        /// <summary>

        /// Does the platform implementation support getting invites?

        /// </summary>

        bool InvitesSupported

        {

            get;

        }



        /// <summary>

        /// True when any messages regarding invites awaits prior to doing some kind of login.

        /// This is how you can react to particular startup, such as "User wants to join XX's game".

        /// Use this value to find out whether or not to ignore...

        /// </summary>

        bool HasStartupInvite

        {

            get;

        }



        /// <summary>
        /// Opens the platform invite menu for this user, lobby and region.
        /// </summary>
        void ActivateInviteMenu(IUser user, ILobby lobby, string region);



        /// <summary>
        /// Job form of HasStartupInvite, for when the answer is only known asynchronously.
        /// </summary>
        Job<bool> HasStartupInviteJob();



        /// <summary>
        /// Fetches the invite that HasStartupInvite reports.
        /// </summary>
        Job<InvitationData> GetStartupInvite();



        /// <summary>

        /// Actual invites...

        /// </summary>

        event Action<InvitationData> OnInvite;



        /// <summary>

        /// Join-requests...

        /// </summary>

        event Action<InvitationData> OnJoinRequest;

    }

}

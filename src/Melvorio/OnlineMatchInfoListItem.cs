/*
 * Shows one match participant: name, avatar, chosen character name, portrait and versus
 * background. Apply binds the row to a lobby and user and subscribes to the lobby's user updates,
 * so an update of any user redraws this row through UpdateData. OnDisable drops that subscription.
 * Every redraw also refreshes the versus layout when a wait screen is assigned, along with the
 * opponent tabs on the setup and stage select screens.
 */
using UnityEngine;
using Quatevik.Async;
using SlapNetwork;

namespace Melvorio
{
    public class OnlineMatchInfoListItem : MonoBehaviour
    {
        public OnlineLobby.User currUser { get; set; }
        public MenuPlatformTextDecorator _nameText;
        public MenuPlatformImageReplacer _userAvatar;
        public MenuTextContent _charText;
        public SetSlotPortrait _charPort;
        public SetSlotPortrait _versusBackground;

        OnlineLobby currLobby;
        GameMetaData metadata;

        public CharacterMetaData characterMetaData { get; set; }

        [SerializeField]
        OnlineWaitMatchScreen onlineWaitMatchScreen;

        OnlineMatchInfo onlineMatchInfo;

        public void Apply(OnlineLobby lobby, OnlineLobby.User user, GameMetaData metadata, OnlineMatchInfo onlineMatchInfo)
        {
            // A reused row unsubscribes from its previous lobby first, so rebinding does not leave
            // a second handler on the old lobby.
            if (currLobby != null)
            {
                currLobby.OnUserUpdate -= UserUpdate;
            }
            this.metadata = metadata;
            currLobby = lobby;
            currUser = user;
            this.onlineMatchInfo = onlineMatchInfo;
            lobby.OnUserUpdate += UserUpdate;
            UpdateData();
        }

        private void UpdateData()
        {
            // Nothing is drawn until the menu preload exists, so the row keeps its old content and
            // characterMetaData keeps its old value.
            if(MenuSystem.CurrentSystem.MenuPreload == null)
            {
                return;
            }

            var platform = SlapNet.GetPlatform().PlatformName;
            _nameText.SetUserName(currUser);
            _userAvatar.Apply(currUser.Avatar, currUser.Platform, platform);           

            OnlineLobby.PlayerSetup s;
            // Only player slot 0 of the user's setup is shown. Its character enum is used directly
            // as an index into characterMetas, and the first portrait of the first skin is taken.
            if (currUser.Setup.GetPlayer(0, out s))
            {
                var ch = metadata.characterMetas[(int)s.character.character];
                _charText.SetLocalizedString(ch.locName);

                _charPort.SetResourceTexture(ch.skins[0].resPortraits[0]);
                _versusBackground.SetSprite(CharactersDataPreload.GetCharacterUIElement(ch.id).VSBackground);

                characterMetaData = ch; 

            }
            else
            {
                // With no player in slot 0, the row shows a placeholder, clears the portrait and
                // background, and sets characterMetaData to null.
                _charText.SetString(". . .");
                _charPort.SetResourceTexture(null);
                _versusBackground.SetSprite(null);
                characterMetaData = null;
            }
            if(onlineWaitMatchScreen != null)
            {
                onlineWaitMatchScreen.SetupVersusScreenLayout();
            }

            SetUpGame.UpdateOnlineOpponentTabs(onlineMatchInfo);
            StageSelectScreen.UpdateOnlineOpponentTabs(onlineMatchInfo);
        }

        void UserUpdate(OnlineLobby.User user)
        {
            UpdateData();
        }

        void OnDisable()
        {
            if (currUser != null)
            {
                currLobby.OnUserUpdate -= UserUpdate;
                currUser = null;
            }
        }
    }
}

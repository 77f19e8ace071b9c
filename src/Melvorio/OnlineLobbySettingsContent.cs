/*
 * Lets the lobby settings be edited while this menu is open. A new title is held back until the
 * menu closes, while rule changes are applied as soon as the rules popup returns. MenuOpen must
 * run before the other members, since it loads the lobby data from shared state.
 */
using UnityEngine;

namespace Melvorio
{
    public class OnlineLobbySettingsContent : MenuUpdatable
    {
        [SerializeField]
        MenuActionFunc _showRules;

        OnlineLobbyContent.Data currData;
        MenuSystem currSys;

        string newTitle;
        bool changed;
        
        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            currData = sharedState.GetData("online_lobbydata") as OnlineLobbyContent.Data;
            currSys = sys;
            changed = false;
            _showRules.Func = ShowRules;
        }

        public override void MenuClose()
        {
            // The title is written only if TitleChanged ran since MenuOpen. The current settings
            // are read and only their title is replaced before they are written back.
            if (changed) {
                changed = false;
                var setting = currData.lobby.LobbySettings;
                setting.title = newTitle;
                currData.lobby.SetLobbySettings(setting);
            }
        }

        public void TitleChanged(string title)
        {
            newTitle = title;
            changed = true;
        }

        void ShowRules(object s)
        {
            var lobby = currData.lobby;
            OnlineCreateGameContent.ShowAsSettings(currSys,
                lobby.Rules, null)
                .Then(res => {
                    if (res.changed)
                        lobby.SetRules(res.rules);
                });
        }
    }
}

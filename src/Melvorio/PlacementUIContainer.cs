using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
    public class XboxUserInfoUI : MenuUpdatable {
        [SerializeField]
        private TMP_Text usernameText;
        [SerializeField]
        private Image userImage;
        private void Awake() 
        {
            // The panel starts hidden.
            gameObject.SetActive(false);
        }
    }
    public class PlacementUIContainer : MonoBehaviour
    {
        #region Variables
        [Header("Player Information")]
        [SerializeField]
        private TMP_Text playerIdText;              //Displays the Player Number
        [SerializeField]
        private TMP_Text[] playerName;              //Displays the Online user name
        [SerializeField]
        private TMP_Text[] placementText;           //Display the Number Placement
        [SerializeField]
        private TMP_Text[] charName;                //Displays the Character Name
        [SerializeField]
        private GameObject playerReady;             //Displays the Ready Sign
        [SerializeField]
        private SetSlotPortrait charBackground;     //The character background assest
        [SerializeField]
        private RenderVisualizer characterRenderVisualizer;  //Holds the Character Visualizer
        [Header("Stats")]
        [SerializeField]
        private TMP_Text statKos;                   //Displays the KOs
        [SerializeField]
        private TMP_Text statKod;                   //Displays the KOd
        [SerializeField]
        private TMP_Text statSds;                   //Displays the Self Destructs
        [SerializeField]
        private TMP_Text statTopText;               //Displays the Pallatized Text for KOS
        [SerializeField]
        private TMP_Text statMiddleText;            //Displays the Pallatized Text for KOD
        [SerializeField]
        private TMP_Text statBottomText;            //Displays the Pallatized Text for Self Destructs
        [Header("Color Assets")]
        [SerializeField]
        private Image playerPlacement;              //Image for Player Placement
        [SerializeField]
        private Image playerNameHolder;             //Image for the Name Text in Local or Online
        [SerializeField]
        private Image playerHolder;                 //Color of the Holder behind the Name
        [Header("MenuButton")]
        [SerializeField]
        private MenuActionFunc func;                //The Menu Action for Pressing
        [SerializeField]
        private Image playerGlow;                   //Player Portrait Glow
        [SerializeField]
        private GameObject usernameHolder;          //Holds the All of the Online Information


        /// <summary>
        /// Stays -1 until Apply assigns the 0-based index.
        /// </summary>
        public int playerId = -1;
        #endregion

        #region Actions
        public bool Ready { 
            get;
            set; 
        }
        public bool IsCPU { 
            get; 
            set; 
        }

        #endregion 

        #region Links
        public MenuAutoFlowItem autoFlowItem;
        #endregion
        #region Methods
        public void Hide()
        {
            gameObject.SetActive(false);
        }
        /// <summary>
        /// Fills every panel field from the match results. Each text array may hold several copies
        /// of a label, and all copies get the same value.
        /// </summary>
        public void Apply(CharacterMetaData cmd, GameStats.PlayerStats stats, int place, string name, int _playerId, bool _isCPU,GameModeSetup.Mode mode,Sprite placementSprite, Sprite playerNameAsset, Sprite _playerName,bool isOnline)
        {
            IsCPU = _isCPU;

            if (isOnline)
            {                                           
                playerGlow.enabled = true;          //Turns on the Player Border Glow
                usernameHolder.SetActive(true);     //Turns on the Username 
            }
            else
            {                                           
                playerGlow.enabled = false;         //Turns Off Player Border Glow      
                usernameHolder.SetActive(false);    //Turns Off Username
            }

            for (int i = 0; i < playerName.Length; i++)
            {
                playerName[i].text = name; //Sets the Username
            }

            // _playerId is the 1-based player number shown on screen, while playerId is the
            // 0-based index into the match's Users list. For example, player 3 is stored as index
            // 2 and labelled with abbr_player followed by "3".
            playerId = _playerId - 1;
            playerIdText.text = Localization.abbr_player + _playerId.ToString();

            for (int i = 0; i < placementText.Length; i++)
            {
                placementText[i].text = place.ToString(); 
            }

            for (int i = 0; i < charName.Length; i++)
            {
                charName[i].text = Localization.GetText(cmd.locName); //Sets the Character Name
            }

            string image = cmd.resPlayerSlotBackground;
                
            charBackground.SetResourceTexture(image);                           //Sets the Background Texture
            characterRenderVisualizer.ShowCharacter(cmd, false); //Turns on the Character
            playerPlacement.sprite = placementSprite;
            playerNameHolder.sprite = playerNameAsset;
            playerHolder.sprite = _playerName;

            // Sports mode reuses the same three stat rows for goals and own goals. The bottom row
            // and its value are cleared so no stale self destruct count stays visible.
            if (mode != GameModeSetup.Mode.Sports)
            {
                statTopText.text = Localization.stat_kos;
                statMiddleText.text = Localization.stat_kod;
                statBottomText.text = Localization.stat_sds;
                // KOs is a collection, so its count is the number shown.
                statKos.text = stats.KOs.Count.ToString();
                statKod.text = stats.KOd.ToString();
                statSds.text = stats.selfDestructs.ToString();
            }
            else
            {
                statTopText.text = Localization.stat_goals;
                statMiddleText.text = Localization.stat_own_goals;
                statBottomText.text = string.Empty;
                statKos.text = stats.sportsScored.ToString();
                statKod.text = stats.sportsOwnGoals.ToString();
                statSds.text = string.Empty;
            }
            // Apply only sets the handler when it is null, so a handler set earlier by
            // SetManagePlayerPressed is kept when Apply runs again.
            if (func.Func == null)
                func.Func = DoNothing;        //Sets theAction to do nothing if it is currently null
        }
        public void SetManagePlayerPressed()
        {
            func.Func = PressedPlayer;       //Sets the Action to manage the pressed player

        }
        void DoNothing(object s)
        {
            Debug.Log("Do nothing");
        }
        void PressedPlayer(object s)
        {
            MenuSystem menuSystem = MenuSystem.CurrentSystem; 
            OnlineLobby.User local = 
                menuSystem.sharedState.GetData<OnlineLobbyContent.Data>("online_lobbydata").lobby.LocalUser;
            // This relies on Apply having already set playerId. The default of -1 is not a valid
            // index into Users.
            OnlineLobby.User thisUser = 
                local.Match.RealMatch.Users[playerId].LobbyUser;
            OnlineBlockList blocklist = OnlineMenuContent.GetData(menuSystem.sharedState).localBlocklist;

            // Casting both sides to object compares references, not any overloaded equality, so
            // pressing your own panel opens no menu.
            if ((object)local != (object)thisUser)
                OnlineManagePlayer.Show(menuSystem, thisUser, blocklist);
        }
        /// <summary>
        /// The Ready flag and its indicator are always updated together, so they stay in step.
        /// </summary>
        public void TogglePlayerReady()
        {
            Ready = !Ready;             //Toggles the current parameters
            playerReady.SetActive(Ready);       //Shows the Ready Indicator
            
        }
        /// <summary>
        /// This only takes effect for CPU players, which depends on IsCPU having been set by Apply.
        /// Human panels ignore the call.
        /// </summary>
        public void ToggleCPU(bool ready)
        {
            if (IsCPU)
            {
                Ready = ready;              //Toggles the current parameters
                playerReady.SetActive(ready);       //Shows the Ready Indicator
            }
         }
        #endregion
    }
}

/*
 * Shows one online lobby match as an openable entry: a numbered header, a player counter, one row
 * per user and a rules window. Initialize then picks one of three states from the match data. A
 * closed or already running match greys out both join and spectate and leaves no inner focus
 * target; a full match allows only spectating; otherwise both actions are live and focus opens on
 * join. Opening and closing also swap the header font.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Melvorio;

public class MatchButton : LobbyOpenableButton
{
    private List<OnlineLobby.User> usersList = new List<OnlineLobby.User>();
    private List<MatchPlayer> matchPlayersList = new List<MatchPlayer>();

    [HideInInspector]
    public OnlineLobby.Match Match;

    [SerializeField]
    private TextMeshProUGUI matchText;
    [SerializeField]
    private TMP_FontAsset matchTextOpenedFont;
    [SerializeField]
    private TMP_FontAsset matchTextClosedFont;

    [SerializeField]
    private MatchPlayer matchPlayerPrefab;
    [SerializeField]
    private Transform matchPlayersParent;
    [SerializeField]
    private MatchRulesWindow matchRulesWindow;

    [SerializeField]
    private MenuActionFunc onPressedJoin;
    [SerializeField]
    private MenuActionFunc onPressedSpectate;

    [SerializeField]
    private TextMeshProUGUI playerCounter;

    [SerializeField]
    private Sprite disabledSprite;
    [SerializeField]
    private Sprite enabledSprite;

    public void Initialize(OnlineLobbyContent onlineLobbyContent, MenuScrollView menuScrollView, OnlineLobby.Match match)
    {
        base.Initialize(onlineLobbyContent, menuScrollView);

        Match = match;

        // The number is the button's position in MatchButtonsList plus one, so the third button
        // reads the match header text followed by " 3"; a button not yet in the list gets 0.
        matchText.text = Localization.menu_header_match + " " + (onlineLobbyContent.MatchButtonsList.IndexOf(this) + 1);
        SetupMatchPlayersList();

        SetupPlayerCounter(match);

        matchRulesWindow.Initialize(match.Rules);

        // Clearing defaultInnerMenuAutoFlowItem makes the base OpenButton keep focus on the entry
        // itself instead of moving it to a disabled button.
        if(match.IsClosed || match.RealMatch != null)
        {
            Debug.Log("Disable buttons");
            onPressedJoin.GetComponent<Image>().sprite = disabledSprite;
            onPressedSpectate.GetComponent<Image>().sprite = disabledSprite;
            onPressedJoin.GetComponent<MenuAutoFlowItem>().enabled = false;
            onPressedSpectate.GetComponent<MenuAutoFlowItem>().enabled = false;
            onPressedJoin.GetComponent<FocusActiveObjects>().enabled = false;
            onPressedSpectate.GetComponent<FocusActiveObjects>().enabled = false;

            defaultInnerMenuAutoFlowItem = null;

            return;
        }

        // Full means NumUsers equals Rules.players; only the spectate action is wired in this
        // state.
        if(match.NumUsers == match.Rules.players)
        {
            Debug.Log("Disable join");
            onPressedJoin.GetComponent<Image>().sprite = disabledSprite;
            onPressedSpectate.GetComponent<Image>().sprite = enabledSprite;
            onPressedJoin.GetComponent<MenuAutoFlowItem>().enabled = false;
            onPressedSpectate.GetComponent<MenuAutoFlowItem>().enabled = true;
            onPressedJoin.GetComponent<FocusActiveObjects>().enabled = false;
            onPressedSpectate.GetComponent<FocusActiveObjects>().enabled = true;
            
            defaultInnerMenuAutoFlowItem = onPressedSpectate.GetComponent<MenuAutoFlowItem>();

            onPressedSpectate.Func = (a) => { onlineLobbyContent.OnPressedSpectate(match); };
        }
        else
        {
            Debug.Log("Set up buttons actions");
            onPressedJoin.GetComponent<Image>().sprite = enabledSprite;
            onPressedSpectate.GetComponent<Image>().sprite = enabledSprite;
            onPressedJoin.GetComponent<MenuAutoFlowItem>().enabled = true;
            onPressedSpectate.GetComponent<MenuAutoFlowItem>().enabled = true;
            onPressedJoin.GetComponent<FocusActiveObjects>().enabled = true;
            onPressedSpectate.GetComponent<FocusActiveObjects>().enabled = true;

            defaultInnerMenuAutoFlowItem = onPressedJoin.GetComponent<MenuAutoFlowItem>();

            SetupActions(onlineLobbyContent, match);
        }
    }

    private void SetupActions(OnlineLobbyContent onlineLobbyContent, OnlineLobby.Match match)
    {
        onPressedJoin.Func = (a) => { onlineLobbyContent.OnPressedJoin(match); };
        onPressedSpectate.Func = (a) => { onlineLobbyContent.OnPressedSpectate(match); };
    }

    private void SetupPlayerCounter(OnlineLobby.Match match)
    {
        List<OnlineLobby.User> userList = new List<OnlineLobby.User>();
        match.GetUsers(userList);

        // For 3 users and 4 allowed players this gives "(3/4 " plus the lowercased players text
        // and ")".
        playerCounter.text = "(" + userList.Count + "/" + match.Rules.players + " " + Localization.menu_players.ToLower() + ")";
    }

    private void SetupMatchPlayersList()
    {
        // usersList is a reused field, so it is cleared before GetUsers fills it.
        usersList.Clear();

        Match.GetUsers(usersList);

        ArrayUtility.MapComponentPool(matchPlayerPrefab, matchPlayersList, usersList, InitializeMatchPlayer, null);

        // Every existing row is destroyed and one new row is instantiated per user under
        // matchPlayersParent, so the list ends with one MatchPlayer per user in user order.
        foreach (MatchPlayer matchPlayer in matchPlayersList)
        {
            Destroy(matchPlayer.gameObject);
        }
        matchPlayersList.Clear();

        foreach (OnlineLobby.User user in usersList)
        {
            MatchPlayer matchPlayer = Instantiate(matchPlayerPrefab, matchPlayersParent, false);
            matchPlayer.Initialize(user);
            matchPlayer.transform.localPosition = Vector3.zero;

            matchPlayersList.Add(matchPlayer);
        }
    }

    /// <summary>
    /// Callback handed to ArrayUtility.MapComponentPool; it fills a row for one user and places it
    /// at the local origin of matchPlayersParent.
    /// </summary>
    private void InitializeMatchPlayer(MatchPlayer matchPlayer, OnlineLobby.User user)
    {
        matchPlayer.Initialize(user);
        matchPlayer.transform.SetParent(matchPlayersParent);
        matchPlayer.transform.localPosition = Vector3.zero;
    }

    /// <summary>
    /// The font swaps run after the base open and close, following the shared sprite and content
    /// changes.
    /// </summary>
    protected override void OpenButton()
    {
        base.OpenButton();

        matchText.font = matchTextOpenedFont;
    }

    protected override void CloseButton()
    {
        base.CloseButton();

        matchText.font = matchTextClosedFont;
    }
}

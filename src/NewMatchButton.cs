/*
 * Turns the new-match entry into a LobbyOpenableButton that wires itself in Start and shows the
 * current lobby's rules whenever it opens.
 */
using UnityEngine;
using Melvorio;

public class NewMatchButton : LobbyOpenableButton
{
    public GameObject CustomButton;

    [SerializeField]
    private MatchRulesWindow matchRulesWindow;

    [SerializeField]
    private OnlineLobbyContent onlineLobbyContent;

    [SerializeField]
    private MenuScrollView menuScrollView;

    [SerializeField]
    private MenuAutoFlowItem defaultMenuAutoFlowItem;

    [SerializeField]
    private MenuAutoFlowItem customMenuAutoFlowItem;

    private void Start()
    {
        // Initialize runs this class's CloseButton, so both flow items start disabled.
        Initialize(onlineLobbyContent, menuScrollView);

        UpdateRulesWindow();
    }

    protected override void OpenButton()
    {
        // Both items are enabled before the base open, which may move focus to the inner default
        // item.
        defaultMenuAutoFlowItem.enabled = true;
        customMenuAutoFlowItem.enabled = true;

        base.OpenButton();
        UpdateRulesWindow();
    }

    protected override void CloseButton()
    {
        defaultMenuAutoFlowItem.enabled = false;
        customMenuAutoFlowItem.enabled = false;

        base.CloseButton();
    }

    public void UpdateRulesWindow()
    {
        // Does nothing until the lobby content has CurrData.
        if(onlineLobbyContent.CurrData != null)
            matchRulesWindow.Initialize(onlineLobbyContent.CurrData.lobby.Rules);
    }
}

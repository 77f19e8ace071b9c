/*
 * Makes a lobby list entry that expands when focused: opening swaps to the opened sprites, shows
 * its content and may hand menu focus to an inner item, while closing reverses this. Focusing one
 * entry closes every other LobbyOpenableButton found in the scene, so at most one stays open.
 * Subclasses call Initialize first, which starts the entry closed, and extend OpenButton and
 * CloseButton.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Melvorio;

public class LobbyOpenableButton : MenuFocusable
{
    [SerializeField]
    private Image buttonImage;
    [SerializeField]
    private Image highlightImage;

    [SerializeField]
    private Sprite buttonOpenedSprite;
    [SerializeField]
    private Sprite buttonOpenedHighlightSprite;
    [SerializeField]
    private Sprite buttonClosedSprite;
    [SerializeField]
    private Sprite buttonClosedHighlightSprite;

    [SerializeField]
    private GameObject openedContent;

    [SerializeField]
    private MenuAutoFlowItem menuAutoFlowItem;

    [SerializeField]
    protected MenuAutoFlowItem defaultInnerMenuAutoFlowItem;

    protected OnlineLobbyContent amh;

    private MenuScrollView menuScrollView;

    private LobbyOpenableButtonsParent lobbyOpenableButtonsParent;

    /// <summary>
    /// Must run before OnFocus, which uses amh and menuScrollView. Because CloseButton is virtual,
    /// a subclass override already runs at the end of this method.
    /// </summary>
    protected void Initialize(OnlineLobbyContent onlineLobbyContent, MenuScrollView menuScrollView)
    {
        this.amh = onlineLobbyContent;
        this.menuScrollView = menuScrollView;

        lobbyOpenableButtonsParent = GetComponentInParent<LobbyOpenableButtonsParent>();

        // Set buttons to close position.
        CloseButton();
    }

    public override void OnFocus()
    {
        amh.SetCurrentMenuScrollView(menuScrollView);
        OpenButton();
        // Close all other buttons.
        CloseAllOtherLobbyOpenableButtons();
    }

    private void CloseAllOtherLobbyOpenableButtons()
    {
        // Scans all active LobbyOpenableButton objects in the scene, subclasses included, not just
        // the siblings of this entry.
        LobbyOpenableButton[] lobbyOpenableButtons = FindObjectsOfType<LobbyOpenableButton>();

        for (int i = 0; i < lobbyOpenableButtons.Length; i++)
        {
            if (lobbyOpenableButtons[i] != this)
                lobbyOpenableButtons[i].CloseButton();
        }
    }

    protected virtual void OpenButton()
    {
        // Set to "open" sprites.
        buttonImage.sprite = buttonOpenedSprite;
        highlightImage.sprite = buttonOpenedHighlightSprite;

        // Enable content.
        openedContent.SetActive(true);

        OnChangedButtonState();

        // With an inner default item, the entry's own flow item is turned off and focus moves
        // inside; CloseButton turns that flow item back on.
        if (defaultInnerMenuAutoFlowItem != null)
        {
            menuAutoFlowItem.enabled = false;
            amh.GeneralMenuInputFlow.SetFocus(defaultInnerMenuAutoFlowItem._updatable);
        }

        // Only the first sibling resets the parent list to its stored Y position.
        if (transform.GetSiblingIndex() == 0)
        {
            lobbyOpenableButtonsParent.ResetToOriginalYPosition();
        }
    }

    protected virtual void CloseButton()
    {
        // Set to "close" sprites.
        buttonImage.sprite = buttonClosedSprite;
        highlightImage.sprite = buttonClosedHighlightSprite;

        // Disable content.
        openedContent.SetActive(false);

        OnChangedButtonState();
        menuAutoFlowItem.enabled = true;
    }

    /// <summary>
    /// SetNativeSize resizes each Image to its new sprite's pixel size, so opened and closed
    /// sprites of different sizes change the entry's layout.
    /// </summary>
    private void OnChangedButtonState()
    {
        // Force sprite resolutions to stick.
        buttonImage.SetNativeSize();
        highlightImage.SetNativeSize();
    }
}

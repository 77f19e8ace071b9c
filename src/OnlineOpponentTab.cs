/*
 * Shows one opponent in the online lobby. Setup fills the tab from a match info list item:
 * background, character model, name, status, rank, ready icon and badge. It then turns on ping
 * display, which Update refreshes on a one-second repeating timer. Clear returns the tab to its
 * empty waiting look and stops ping updates. Start saves the background sprite for Clear to
 * restore, and optional text, label and image fields are skipped when they are unassigned.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Melvorio;
using static Melvorio.OnlineConnections;
using static Melvorio.OnlineLobby;

public class OnlineOpponentTab : MonoBehaviour
{
    [SerializeField] SetSlotPortrait backgroundSlotPortrait;
    [SerializeField] RenderVisualizer characterRenderVisualizer;
    [SerializeField] TextMeshProUGUI pingText;
    [SerializeField] TextMeshProUGUI playerNameText;
    [SerializeField] TextMeshProUGUI statusText;
    [SerializeField] MenuTextContent statusMenuText;
    [SerializeField] TextMeshProUGUI rankingText;
    [SerializeField] Image readyImage;
    [SerializeField] Sprite readySprite;
    [SerializeField] Sprite notReadySprite;
    [SerializeField] Image backgroundImage;
    [SerializeField] CharacterMetaData randomCharacterMetaData;
    [SerializeField] GameObject rankingLabel;
    [SerializeField] SetSlotPortrait badgeImage;

    User user;
    int connectingStringIndex;
    float updateStatusTimer;
    bool updatingPing;
    Sprite originalBackgroundSprite;

    private void Start()
    {
        originalBackgroundSprite = backgroundImage.sprite;
    }

    public static OnlineOpponentTab CreateOnlineOpponentTab(OnlineOpponentTab onlineOpponentTabPrefab, Transform parent)
    {
        OnlineOpponentTab onlineOpponentTab = Instantiate(onlineOpponentTabPrefab, parent);
        return onlineOpponentTab;
    }

    public void Setup(OnlineMatchInfoListItem onlineMatchInfoListItem)
    {
        user = onlineMatchInfoListItem.currUser;

        backgroundSlotPortrait.SetSprite(onlineMatchInfoListItem._versusBackground.image.sprite);
        characterRenderVisualizer.ShowCharacter(onlineMatchInfoListItem.characterMetaData, false);
        playerNameText.text = user.Melvorio;

        // The status string is kept for the ready check below. The icon switches to readySprite
        // only when the status equals the waiting text, and otherwise keeps whatever sprite it
        // has.
        string status = OnlineLobby.LocalStatusToString(user.LocalStatus);
        if (statusText != null)
        {
            statusText.text = OnlineLobby.LocalStatusToString(user.LocalStatus);
        }

        if (statusMenuText != null)
        {
            statusMenuText.SetString(OnlineLobby.LocalStatusToString(user.LocalStatus));
        }

        if (rankingText != null)
        {
            long rank = VersusPlayerSlot.GetPlayerRank(onlineMatchInfoListItem);
            // A rank of 0, which GetPlayerRank returns when currUser is null, leaves the ranking
            // text and label as they were.
            if (rank != 0)
            {
                rankingText.text = Localization.menu_player_comp_stat + ": " + rank.ToString();
                if (rankingLabel != null)
                {
                    rankingLabel.gameObject.SetActive(true);
                }
            }
        }

        if (readyImage != null && status == Localization.wait_other_players)
        {
            readyImage.sprite = readySprite;
        }

        // Ping refresh starts with the next Update and stops again in Clear.
        updatingPing = true;

        UpdateBadge(onlineMatchInfoListItem);
    }

    private void UpdateBadge(OnlineMatchInfoListItem onlineMatchInfoListItem)
    {
        // The tag sprite id is used directly as an index into the badge unlock items, so it must
        // be in range for them. An empty image path leaves the badge object unchanged.
        var tagId = VersusPlayerSlot.GetPlayerTagSpriteId(onlineMatchInfoListItem);
        
        // This is from the badge list, which for now is just using the playerTag list
        var badgeSpritePath = MenuSystem.CurrentSystem.BadgeUnlocks.GetItems()[tagId]
            .ItemInfo.imagePath;

        if (!badgeSpritePath.Equals("") && badgeImage != null)
        {
            badgeImage.gameObject.SetActive(true);
            badgeImage.SetNativeSize = false;
            badgeImage.SetResourceTexture(badgeSpritePath);
        }
    }

    void Update()
    {
        if (updatingPing)
        {
            HandlePingUpdate();
        }
    }

    /// <summary>
    /// Chooses one of three displays: "!!" for a connection that exists and is disconnected, a
    /// cycling connecting animation while there is no connection or its ping is unresolved, and
    /// otherwise the average ping in milliseconds. Each animation call advances
    /// connectingStringIndex by one, wrapping at the length of PlayerButton.connectingString.
    /// </summary>
    void UpdatePing()
    {
        Connection connection = user.Connection;

        if (pingText != null)
        {
            if (connection != null && connection.ConnectionStatus == Status.Disconnected)
            {
                pingText.text = "!!";
            }
            else if (connection == null || !connection.ResolvedPing)
            {
                connectingStringIndex = (connectingStringIndex + 1) % PlayerButton.connectingString.Length;
                pingText.text = PlayerButton.connectingString[connectingStringIndex];
            }
            else
            {
                pingText.text = connection.AveragePing.ToString() + " ms";
            }
        }
    }

    /// <summary>
    /// updateStatusTimer wraps within [0, 1). UpdatePing runs only on a frame where the timer moves
    /// from below 0.5 to 0.5 or above. For example, 0.45 plus a 0.1 s frame gives 0.55 and
    /// refreshes, while the next frame at 0.65 does not.
    /// </summary>
    private void HandlePingUpdate()
    {
        float lastTime = updateStatusTimer;
        updateStatusTimer = Mathf.Repeat(updateStatusTimer + Time.deltaTime, 1.0f);

        if (updateStatusTimer >= 0.5f
            && lastTime < 0.5f)
        {
            UpdatePing();
        }
    }

    /// <summary>
    /// Besides resetting the visuals, this drops user and stops ping updates, so UpdatePing, which
    /// reads user.Connection, is no longer reached.
    /// </summary>
    public void Clear()
    {
        user = null;
        backgroundSlotPortrait.SetSprite(originalBackgroundSprite);
        characterRenderVisualizer.ShowCharacter(randomCharacterMetaData, false);
        playerNameText.text = Localization.wait_other_players;
        if (statusText != null)
        {
            statusText.text = string.Empty;
        }
        if (statusMenuText != null)
        {
            statusMenuText.SetString(string.Empty);
        }
        if (rankingText != null)
        {
            rankingText.text = Localization.online_ranking + ":";
        }

        if (readyImage != null)
        {
            readyImage.sprite = notReadySprite;
        }

        if (rankingLabel != null)
        {
            rankingLabel.gameObject.SetActive(false);
        }

        if (badgeImage != null)
        {
            badgeImage.gameObject.SetActive(false);
        }

        updatingPing = false;
    }
}

/*
 * Fills a versus-screen player slot either from local game setup player data or from an online
 * lobby list item. Two static helpers read a list item's user for its tag sprite id and
 * competitive rank. Online setup falls back to the random character and default background when
 * the item or its user is missing. It shows status text only for remote users.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Melvorio;

public class VersusPlayerSlot : MonoBehaviour
{
    [SerializeField] MenuTextContent playerName;
    [SerializeField] RenderVisualizer characterRenderVisualizer;
    [SerializeField] SetSlotPortrait characterBackground;
    [SerializeField] CharacterMetaData randomCharacterMetaData;
    [SerializeField] Sprite defaultCharacterBackgroundTexture;
    [SerializeField] PlayerInformation playerInformation;
    [SerializeField] MenuTextContent statusText;

    /// <summary>
    /// For local setup the player information panel is hidden, and the name shown is the
    /// character's localized name rather than a player name. The background is the character's VS
    /// background from the preloaded UI data.
    /// </summary>
    public void Setup(GameSetup.PlayerData playerData)
    {
        playerInformation.gameObject.SetActive(false);

        playerName.SetString(Localization.GetText(playerData.charMeta.locName));
        characterRenderVisualizer.ShowCharacter(playerData.charMeta, false);
        characterBackground.SetSprite(CharactersDataPreload.GetCharacterUIElement(playerData.charMeta.id).VSBackground);
    }

    /// <summary>
    /// Setup information using the OnlineMatchInfoListItem that also contains information about the character
    /// </summary>
    public void Setup(OnlineMatchInfoListItem onlineMatchInfoList)
    {
        // No info? This means that the slot is technically not in use, so just set it up as random input
        if (onlineMatchInfoList == null || onlineMatchInfoList.currUser == null)
        {
            characterRenderVisualizer.ShowCharacter(randomCharacterMetaData, false);
            characterBackground.SetSprite(defaultCharacterBackgroundTexture);
            playerInformation.gameObject.SetActive(false);
            statusText.gameObject.SetActive(false);
            return;
        }

        // character pic
        characterRenderVisualizer.ShowCharacter(onlineMatchInfoList.characterMetaData, false);
        characterBackground.SetSprite(onlineMatchInfoList._versusBackground.image.sprite);

        // The null check above ensures currUser is set here, so both static helpers return real
        // values instead of logging errors.
        playerInformation.SetPlayerInformation(GetPlayerTagSpriteId(onlineMatchInfoList),
            onlineMatchInfoList._nameText._text.text, GetPlayerRank(onlineMatchInfoList),
            onlineMatchInfoList.currUser.IsCompetitive, false);
        playerInformation.gameObject.SetActive(true);

        // For a local user the status text is left in whatever state it had, neither shown nor
        // hidden here.
        if (!onlineMatchInfoList.currUser.IsLocal)
        {
            statusText.gameObject.SetActive(true);
            statusText.SetString(Melvorio.OnlineLobby.LocalStatusToString(onlineMatchInfoList.currUser.LocalStatus));
        }
    }

    /// <summary>
    /// Returns the user's sprite id, or 0 with an error log when currUser is null. The item itself
    /// must not be null. OnlineOpponentTab uses the result as an index into the badge unlocks.
    /// </summary>
    public static int GetPlayerTagSpriteId(OnlineMatchInfoListItem onlineMatchInfoList)
    {
        int tagId = 0;
        if (onlineMatchInfoList.currUser != null)
        {
            tagId = onlineMatchInfoList.currUser.SpriteId;
        }
        else
        {
            Debug.LogError("Error: Incomplete currUser info");
        }

        return tagId;
    }

    /// <summary>
    /// Returns the score that GetCompetitiveScore writes out, or 0 with an error log when currUser
    /// is null. OnlineOpponentTab treats 0 as having no rank to show.
    /// </summary>
    public static long GetPlayerRank(OnlineMatchInfoListItem onlineMatchInfoList)
    {
        long rank = 0;
        if (onlineMatchInfoList.currUser != null)
        {
            onlineMatchInfoList.currUser.GetCompetitiveScore(out rank);
        }
        else
        {
            Debug.LogError("Error: Incomplete currUser info");
        }

        return rank;
    }
}

/*
 * Fills one row from a lobby user: the name comes from user.Melvorio and the icon from the user's
 * match request mode.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Melvorio;

/// <summary>
/// Row showing one user's melvorio and an icon for player or spectator.
/// </summary>
public class MatchPlayer : MonoBehaviour
{
    private OnlineLobby.User user;

    [SerializeField]
    private TextMeshProUGUI nameText;
    [SerializeField]
    private Image iconImage;
    [SerializeField]
    private Sprite playerIconSprite;
    [SerializeField]
    private Sprite spectatorIconSprite;

    public void Initialize(OnlineLobby.User user)
    {
        this.user = user;

        nameText.text = user.Melvorio;
        SetupIcon();
    }

    private void SetupIcon()
    {
        // Any request mode other than Spectating shows the player icon; the image is then resized
        // to the chosen sprite.
        if(user.MatchRequest.requestMode == OnlineLobby.Match.RequestMode.Spectating)
            iconImage.sprite = spectatorIconSprite;
        else
            iconImage.sprite = playerIconSprite;

        iconImage.SetNativeSize();
    }
}

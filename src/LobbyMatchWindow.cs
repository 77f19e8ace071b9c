/*
 * Fills a lobby match preview. The title is copied from the list item's text, then every player
 * tag is hidden and one is re-enabled and filled for each user in the match.
 */
using System.Collections.Generic;
using Melvorio;
using TMPro;
using UnityEngine;

public class LobbyMatchWindow : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI matchWindowTitle;
    [SerializeField] private OnlinePlayerListItem[] playerTagsList;

    private void Awake()
    {
        TogglePlayerTags(false);
    }

    public void UpdateMatchWindow(OnlineMatchListItem match)
    {
        matchWindowTitle.text = match._matchTitle._tmpText.text;
        TogglePlayerTags(false);
        List<OnlineLobby.User> users = match.GetUsersList();
        // User i fills tag i, so the list needs at least as many tags as there are users.
        for (int i = 0; i < users.Count; i++)
        {
            var user = users[i];
            var playerTag = playerTagsList[i];
            
            playerTag.Apply(user, null);
            playerTag.gameObject.SetActive(true);
        }
    }

    private void TogglePlayerTags(bool on)
    {
        foreach (var tag in playerTagsList)
        {
            tag.gameObject.SetActive(on);
        }
    }
}

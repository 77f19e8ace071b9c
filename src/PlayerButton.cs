/*
 * Shows one lobby user as an openable entry with a name and a live ping readout. Initialize sets
 * the name, decides whether this component should keep updating, and hides the profile button.
 * While enabled, Update refreshes the ping text once per second: a disconnected peer shows "!!",
 * an unresolved one cycles through the connectingString frames, and a resolved one shows its
 * average ping in ms.
 */
using TMPro;
using UnityEngine;
using Melvorio;

public class PlayerButton : LobbyOpenableButton
{
    public OnlineLobby.User User { get; private set; }
    public static string[] connectingString = new string[]{ ".     ", "  .   ", "     .", "   .  " };

    [SerializeField]
    private TextMeshProUGUI nameText;
    [SerializeField]
    private MenuPlatformTextDecorator nameTextDecorator;
    [SerializeField]
    private TextMeshProUGUI pingText;

    [SerializeField]
    private MenuActionFunc onPressedPlayerProfile;

    [SerializeField]
    private GameObject playerProfileButton;
    
    private float updateStatusTimer;
    private int connectingStringIndex;
    private bool displayPing = true;

    public void Initialize(OnlineLobbyContent onlineLobbyContent, MenuScrollView menuScrollView, OnlineLobby.User user)
    {
        base.Initialize(onlineLobbyContent, menuScrollView);

        User = user;

        SetupName(user);
        SetupPing(user);

        SetupActions(onlineLobbyContent);

        SetupPlayerProfileButton();
    }

    private void SetupActions(OnlineLobbyContent onlineLobbyContent)
    {
        onPressedPlayerProfile.Func = (a) => { onlineLobbyContent.OnPressedPlayerProfile(this); };
    }

    private void SetupPlayerProfileButton()
    {
        playerProfileButton.SetActive(false);
    }

    private void SetupName(OnlineLobby.User user)
    {
        // An assigned decorator writes the name itself; the plain text is only a fallback.
        if (nameTextDecorator)
        {
            nameTextDecorator.SetUserName(user);
            return;
        }
        nameText.text = user.Melvorio;
    }

    private void SetupPing(OnlineLobby.User user)
    {
        if (displayPing)
        {
            // The local user has no ping, so it shows a placeholder and the component is disabled
            // to stop Update.
            if (user.IsLocal)
            {
                if (pingText)
                {
                    pingText.text = "- - -";
                }
                enabled = false;
                return;
            }
            UpdatePing(user);
            enabled = true;
            return;
        }
        enabled = false;
    }

    private void UpdatePing(OnlineLobby.User user)
    {
        if (pingText != null)
        {
            OnlineConnections.Connection connection = user.Connection;
            if (connection != null && connection.ConnectionStatus == OnlineConnections.Status.Disconnected)
            {
                pingText.text = "!!";
                return;
            }
            if (connection == null || !connection.ResolvedPing)
            {
                // Each call advances one frame and wraps, so with four frames index 3 goes back to
                // 0.
                connectingStringIndex = (connectingStringIndex + 1) % connectingString.Length;
                pingText.text = connectingString[connectingStringIndex];
                return;
            }
            pingText.text = connection.AveragePing + " ms";
        }
    }

    private void Update()
    {
        if (User == null)
        {
            enabled = false;
            return;
        }
        HandlePingUpdate();
    }

    private void HandlePingUpdate()
    {
        float num = updateStatusTimer;
        // The timer wraps into [0, 1) and the update fires only when it crosses 0.5, for example
        // from 0.45 to 0.55, which happens once per second.
        updateStatusTimer = Mathf.Repeat(updateStatusTimer + Time.deltaTime, 1f);
        if (updateStatusTimer >= 0.5f && num < 0.5f)
        {
            UpdatePing(User);
        }
    }
}

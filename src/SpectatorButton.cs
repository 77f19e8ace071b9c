/*
 * Binds a spectator button to a lobby user. Initialize stores the user, shows their name, and sets
 * the press action to hand this button to SetUpGame.OnPressedSpectatorButton, which can read User
 * from it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Melvorio;
using static Melvorio.OnlineLobby;

public class SpectatorButton : MonoBehaviour
{
    public User User;

    [SerializeField] MenuActionFunc onPressed;
    [SerializeField] MenuButton menuButton;
    [SerializeField] TextMeshProUGUI nameText;

    public void Initialize(User user, SetUpGame setUpGame)
    {
        User = user;

        onPressed.Func = (object a) => setUpGame.OnPressedSpectatorButton(this);
        nameText.text = user.Melvorio;
    }
}

using UnityEngine;
using UnityEngine.UI;
using Melvorio;

/// <summary>
/// A character-select token that a cursor can pick up; it remembers where it started so it can be
/// put back there.
/// </summary>
public class PlayerToken : MonoBehaviour, ICursorEvent
{
    public Transform originalParent { get; set; }
    public CircleCollider2D circleCollider2D;
    public PlayerSlotContainer playerSlot { get; set; }
    
    [SerializeField] MenuTextContent playerNumberText;

    void Awake()
    {
        originalParent = transform.parent;
        // Hidden from the start; it must be switched on from outside before anyone can see it.
        gameObject.SetActive(false);
    }

    private void Start()
    {
        // Slot indexes start at zero and the label starts at one, so index 0 shows as the player
        // abbreviation followed by 1.
        playerNumberText.SetString(Localization.abbr_player + (playerSlot.playerSlotIndex+1).ToString());
    }

	public void CursorClick(MenuSystem.UpdContext ctx, CursorMovement cursor)
    {
        // i want one player to be able to pick up another controller's token, but we have to prevent that after it has been dropped into the slot by CursorMovement
        if(cursor.currentPlayerToken == null && ClickedTokenIsFromAnotherPlayer(cursor) == false)
        {
            cursor.SetCurrentPlayerToken(this);
            // Picking a token up clears the slot it was in.
            cursor.currentPlayerToken.playerSlot.Clear();
            cursor.ResetColliders();
        }
    }

    public void OnHoverOut(CursorMovement cursor)
    {

    }

	public void OnHoverOver(CursorMovement cursor)
	{

	}

	bool ClickedTokenIsFromAnotherPlayer(CursorMovement cursor)
    {
        return playerSlot.state == PlayerSlotContainer.State.PlayerSlot && playerSlot != cursor.playerSlot;
    }
}

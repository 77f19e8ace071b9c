/*
 * Cycles the skin or the color of the character chosen in one player slot each time a cursor
 * clicks, wrapping back to the first after the last.
 */
namespace Melvorio {
using UnityEngine;

// Sets the skin and color for the currently selected character in a player slot
public class SetAppreanceButton : MonoBehaviour, ICursorEvent
{
    public enum Mode 
    {
        Skin,
        Color
    }
    
    [SerializeField]
    private PlayerSlotContainer playerSlot;
    
    [SerializeField]
    private Mode mode;
    
    public void NextSkin()
    {
        int skinBefore = playerSlot.PlayerSetup.skin;
        // A character must be selected, since the count comes from CurrentCharMeta; with 3 skins,
        // skin 2 goes to (2 + 1) % 3 = 0.
        int skinCount = playerSlot.CurrentCharMeta.skins.Length;
        int newSkin = (skinBefore+1)%skinCount;
        playerSlot.SetSkin(newSkin);
    }

    public void NextColor()
    {
        int colorBefore = playerSlot.PlayerSetup.color;
        // The color count is read from the current skin's locNames, so colors wrap per skin: with
        // 4 names, color 3 goes to 0.
        int colorCount = playerSlot.CurrentCharMeta.skins[playerSlot.PlayerSetup.skin].locNames.Length;
        int newColor = (colorBefore+1)%colorCount;
        playerSlot.SetColor(newColor);
    }

    public void OnHoverOver (CursorMovement cursor)
    {
    }
    
    public void OnHoverOut(CursorMovement cursor)
    {
    }
    
    public void CursorClick(MenuSystem.UpdContext ctx, CursorMovement cursor)
    {
        if (mode == Mode.Skin)
        {
            NextSkin();
        }
        else if (mode == Mode.Color)
        {
            NextColor();
        }
        else
        {
            Debug.LogWarning("Invalid appearance mode");
        }
    }
}
}

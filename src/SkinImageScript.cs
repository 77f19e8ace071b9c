/*
 * Menu action holding a skin and a color index, set by SetSkinData; SetSkin writes both into the
 * slot's PlayerSetup.
 */
using Melvorio;

public class SkinImageScript : MenuAction
{
    public PlayerSlotContainer playerContainer;

    public int skinindex;
    public int colorindex;

    public void SetSkin()
    {
        playerContainer.PlayerSetup.skin = skinindex;
        playerContainer.PlayerSetup.color = colorindex;
    }
}

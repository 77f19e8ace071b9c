/*
 * Menu action that cycles gallery focus through a set of input flows. It hides the current flow
 * and steps the shared focus index by cycle, wrapping over loopLength. It then shows the new flow,
 * makes it the screen's first updated flow and resets its focus.
 */
using Melvorio;
using UnityEngine;

public class SwitchMenuFlow : MenuAction
{
    public override void Happen(MenuSystem.UpdContext upd)
    {
        this.menuInputFlows[this.fc.galleryfocus].gameObject.SetActive(false);
        this.fc.galleryfocus += this.cycle;
        int num = this.fc.galleryfocus;
        // With loopLength 3: focus 2 and cycle 1 gives 3, which wraps to 0; focus 0 and cycle -1
        // gives -1, which becomes 2.
        if (num >= this.loopLength)
        {
            num %= this.loopLength;
        }
        else if (num < 0)
        {
            num += this.loopLength;
        }
        this.fc.galleryfocus = num;
        this.menuInputFlows[num].gameObject.SetActive(true);
        this.menuScreen.update[0] = this.menuInputFlows[num];
        this.menuInputFlows[num].SetFocus(0);
        this.arrays.currentFlow = this.menuInputFlows[num];
    }

    public MenuScreen menuScreen;

    public MenuInputFlow[] menuInputFlows;

    public GalleryFocusContainer fc;

    public GallerySetArraySlots arrays;

    public int cycle = 1;

    public bool loop = true;

    public int loopLength = 1;
}

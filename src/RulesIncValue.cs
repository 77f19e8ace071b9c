/*
 * Menu action that raises the linked counter by one; LinkDataToValue wraps it on its next Update.
 */
using Melvorio;
using UnityEngine;

public class RulesIncValue : MenuAction
{
    public LinkDataToValue link;

    public override void Happen(MenuSystem.UpdContext upd)
    {
        link.dataValue++;
    }
}

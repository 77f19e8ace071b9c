/*
 * Editor-creatable asset holding per-stage sprite sets keyed by a string ID. GetStageUIElement
 * scans the list to return the set for an ID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "StagesUIMetaData", menuName = "ScriptableObjects/StagesUIMetaData", order = 1000)]
public class StagesUIMetaData : ScriptableObject
{
    public StagesUIMetaData.StageUIElements GetStageUIElement(string id)
    {
        StagesUIMetaData.StageUIElements result = null;
        // The loop never breaks, so with duplicate IDs the last match wins; it returns null when
        // nothing matches.
        foreach (StagesUIMetaData.StageUIElements stageUIElements in this.StageUIElementsList)
        {
            if (stageUIElements.ID.Equals(id))
            {
                result = stageUIElements;
            }
        }
        return result;
    }

    public List<StagesUIMetaData.StageUIElements> StageUIElementsList;

    [Serializable]
    public class StageUIElements
    {
        public string ID;

        public Sprite StageLarge;

        public Sprite StageMedium;

        public Sprite StageSmall;

        public Sprite StageSelectThumbnail;
    }
}

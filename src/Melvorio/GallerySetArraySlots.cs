/*
 * Fills a gallery menu with one button per character and one per valid stage when the menu opens.
 * Clicking a button shows its localized name in the header and its gallery description in the
 * body. Each button is created from a template under its parent, receives its slot data, and gets
 * an action bound to a closure that captures that button's own slot.
 */
using System;

using UnityEngine;
using TMPro;

namespace Melvorio
{
    public class GallerySetArraySlots : MenuUpdatable
    {
        public MenuInputFlow itemsFlow;
        public MenuInputFlow backgroundFlow;
        public MenuInputFlow currentFlow;

        public GameObject charParentObj;
        public GameObject stageParentObj;
        public GameObject itemParentObj;
        public GameObject npcParentObj;

        public GameObject galleryChar;
        public GameObject galleryStage;

        public GameMetaData gmd;

        public TMP_Text headerText;
        public TMP_Text descText;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            // The loop stops one entry short of the array's end, so the last character meta gets
            // no button. The entry with id char_cb is skipped as well.
            for (int i = 0; i < gmd.characterMetas.Length - 1; i++)
            {
                CharacterMetaData meta = gmd.characterMetas[i];

                if (meta.id == "char_cb")
                    continue;

                var iconObj = UnityEngine.Object.Instantiate(galleryChar, charParentObj.transform, false);
                iconObj.name = "gallerycharbutton";

                CharacterSlotData csd = iconObj.GetComponent<CharacterSlotData>();
                csd.Apply(meta);
                // csd is declared inside the loop, so each closure captures its own slot rather
                // than the last one created.
                iconObj.GetComponentInChildren<MenuActionFunc>().Func = (_) => SelectChar(csd);
            }


            var stages = gmd.GetValidStages();
            for (int i = 0; i < stages.Count; i++)
            {
                var iconObj = UnityEngine.Object.Instantiate(galleryStage, stageParentObj.transform, false);
                iconObj.name = "galleryStageObj";

                StageSlotData ssd = iconObj.GetComponent<StageSlotData>();
                ssd.Apply(stages[i], false);
                iconObj.GetComponentInChildren<MenuActionFunc>().Func = (_) => SelectStage(ssd);
            }
        }

        private void SelectChar(CharacterSlotData slot)
        {
            // The description key is the locName with _gallery_text appended; for example, char_x
            // becomes char_x_gallery_text.
            descText.text = Localization.GetText(slot.slotcmd.locName + "_gallery_text");
            headerText.text = Localization.GetText(slot.slotcmd.locName);

        }

        private void SelectStage(StageSlotData slot)
        {
            descText.text  = Localization.GetText(slot.slotsmd.locName + "_gallery_text");
            headerText.text  = Localization.GetText(slot.slotsmd.locName);
        }
    }
}

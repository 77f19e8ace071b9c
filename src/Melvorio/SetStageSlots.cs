/*
 * Builds the stage select grid from a stage list plus a random entry, shows a large preview of the
 * focused slot and stores the chosen stage in shared menu state. MenuOpen picks the local or
 * online preview widgets, resets the selection guard and fills the grid the first time it opens.
 * Choosing a slot is taken only once per opening, and a coroutine then stores the stage and fires
 * onSelect.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class SetStageSlots : MenuUpdatable
    {
        [SerializeField]
        private MenuInputFlow inputFlow;

        [SerializeField]
        private StageSlotData ss;

        [SerializeField]
        private GameMetaData gmd;

        [SerializeField]
        private MenuAction onSelect;

        //Stage preview slots, we have one for local and online because of the different preview sizes
        [SerializeField]
        private MenuTextContent largePreviewLocal;
        [SerializeField]
        private RenderVisualizer stageRenderVisualizerLocal;
        [SerializeField]
        private MenuTextContent largePreviewTextLocal;

        [SerializeField]
        private MenuTextContent largePreviewOnline;
        [SerializeField]
        private RenderVisualizer stageRenderVisualizerOnline;
        [SerializeField]
        private MenuTextContent largePreviewTextOnline;

        [SerializeField]
        private StageMetaData randomStage;

        [SerializeField]
        private FlexibleGridLayout menu;

        [SerializeField]
        private MenuScreen menuScreen;

        [SerializeField]
        private GameObject mainContainer;

        [SerializeField]
        private Transform onlineMainContainerPosition;

        //Plumbing
        private RenderVisualizer stageRenderVisualizer;
        private MenuTextContent largePreviewText;
        private MenuSystem menuSys;
        private MenuSharedState menuShared;
        private StageMetaData[] currentStages;
        private List<StageSlotData> stageSlots;
        /// <summary>
        /// Guards against a second choice until the next MenuOpen resets it.
        /// </summary>
        private bool stageSelected;

        //Populate stages
        public void Apply(StageMetaData[] stages)
        {
            currentStages = stages;

            var allstages = new List<StageMetaData>(stages);
            allstages.Add(randomStage);
            var smallerGrid = false;
            menu.rowOffset = 50.0f;
            if (allstages.Count <= 5)
            {
                smallerGrid = true;
                menu.rowOffset = 70.0f;
            }
            stageSlots = new List<StageSlotData>();
            foreach (var s in allstages)
            {
                var slot = Object.Instantiate(ss, menu.transform, false);
                stageSlots.Add(slot);
                slot.Apply(s, smallerGrid);
                slot.GetComponentInChildren<StageSelection>().OnSelectFunc = SelectStage;
                slot.GetComponentInChildren<MenuActionFunc>().Func = _ => {
                    ShowPreview(slot);
                };
            }
            // The canvases are updated and the grid is switched off and on so that the new slots
            // are laid out before the navigation limits are set.
            Canvas.ForceUpdateCanvases();
            menu.enabled = false;
            menu.enabled = true;

            // Slots at index 0 modulo menu.rows keep left navigation on themselves, and slots at
            // index 4 modulo menu.rows, plus the random slot, keep right navigation on themselves.
            // For example, with rows 5, slots 0 and 5 stop left and slots 4 and 9 stop right.
            for (int i = 0; i < stageSlots.Count; i++)
            {
                if(i % menu.rows == 0)
                {
                    MenuButton m = stageSlots[i].GetComponentInChildren<MenuButton>();
                    m.ForcedLeftMenuUpdatable = m;
                    if(stageSlots[i].slotsmd == randomStage)
                    {
                        m.ForcedRightMenuUpdatable = m;
                    }
                }
                else if (i % menu.rows == 4 || stageSlots[i].slotsmd == randomStage)
                {
                    MenuButton m = stageSlots[i].GetComponentInChildren<MenuButton>();
                    m.ForcedRightMenuUpdatable = m;
                }
            }
        }

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            menuSys = sys;
            menuShared = sharedState;
            stageSelected = false;
            //reset all the large sprites & names
            stageRenderVisualizerLocal.gameObject.SetActive(false);
            largePreviewTextLocal.gameObject.SetActive(false);
            stageRenderVisualizerOnline.gameObject.SetActive(false);
            largePreviewTextOnline.gameObject.SetActive(false);

            //Add the stage preview as either the small or large size depending on whether we're doing online play
            stageRenderVisualizer = stageRenderVisualizerLocal;
            largePreviewText = largePreviewTextLocal;
            if (CharacterSelectScreen.ModeIsOnline(sharedState.retrieveCharacterSelectMode()))
            {
                stageRenderVisualizer = stageRenderVisualizerOnline;
                largePreviewText = largePreviewTextOnline;
                mainContainer.transform.position = onlineMainContainerPosition.position;
                largePreviewOnline.gameObject.SetActive(true);
            }
            else
            {
                largePreviewLocal.gameObject.SetActive(true);
            }

            stageRenderVisualizer.gameObject.SetActive(true);
            largePreviewText.gameObject.SetActive(true);

            // The grid is only filled the first time, from the game's valid stages; later openings
            // keep the existing slots.
            if (currentStages == null)
            {
                Apply(gmd.GetValidStages().ToArray());
            }

            if (menuShared.setFocusStage)
            {
                menuShared.setFocusStage = false;
            }
        }

        void ShowPreview(StageSlotData slot)
        {
            stageRenderVisualizer.ShowStage(slot.slotsmd, false);
            largePreviewText.SetLocalizedString(slot.slotsmd.locName);
        }

        void SelectStage(StageMetaData smd)
        {
            if(!stageSelected)
            {
                stageSelected = true;
                StageSelection.Stage stage;
                // The random entry picks a stage from currentStages, which does not contain the
                // random entry itself. The announcer line still comes from the random entry.
                if (smd.id == "__random")
                {
                    stage = StageSelection.StageForMeta(gmd, currentStages[Random.Range(0, currentStages.Length)]);
                }
                else
                {
                    stage = StageSelection.StageForMeta(gmd, smd);
                }
                // Stops any selection coroutine still running before starting the new one.
                StopAllCoroutines();
                StartCoroutine(SelectStageCoroutine(smd.stageNameAnnouncerId, stage));
            }
        }

        System.Collections.IEnumerator SelectStageCoroutine(string stageLineId, StageSelection.Stage stage)
        {
            // Waits one frame when the screen is not consuming inputs, then turns input
            // consumption off before storing the stage and firing onSelect.
            if (!menuScreen.ConsumingInputs)
            {
                yield return null;
            }
            menuScreen.ConsumingInputs = false;
            menuShared.StoreStageSelection(stage);
            if (onSelect != null)
            {
                onSelect.Happen(new MenuSystem.UpdContext(menuSys, menuShared));
            }
            yield return null;
        }
    }
}

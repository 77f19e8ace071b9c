using UnityEngine;
using TMPro;

namespace Melvorio
{
    public class StageSlotData : MonoBehaviour
    {
        public StageMetaData slotsmd { get; private set; }

        [SerializeField] TMP_Text stagenametext;
        [SerializeField] RenderVisualizer stageRenderVisualizer;
        [SerializeField] GameObject smallPreview;

        /// <summary>
        /// Used to determine stage and setup what it needs for itself within the game world.
        /// </summary>
        public void Apply(StageMetaData data, bool isCompetitive)
        {
            if (isCompetitive)
            {
                // Competitive slots are drawn at 1.5 times their size. The scale is never reset,
                // so a slot later applied as non-competitive stays enlarged.
                transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
            }
            slotsmd = data;

            stageRenderVisualizer.ShowStage(data, false);

            stagenametext.text = Localization.GetText(data.locName);
        }
    }
}

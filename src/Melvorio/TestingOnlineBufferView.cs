/*
 * Text readout of the online runner's lastBuffer followed by " frames", refreshed on every UI
 * update.
 */
using UnityEngine;

namespace Melvorio
{
    public class TestingOnlineBufferView : GameUIObject
    {
        public TextMesh text;

        OnlineGameRunner ogr;
        public override void Prepare(GameRunner gr, GameInstance game)
        {
            // Stays null unless the runner is an OnlineGameRunner, in which case UpdateUI leaves
            // the text untouched.
            ogr = gr as OnlineGameRunner;
        }

        public override void DestroyCleanUp()
        {
            ogr = null;
        }

        public override void UpdateUI()
        {
            if (ogr == null) return;

            text.text = ogr.lastBuffer.ToString() + " frames";
        }
    }
}

/*
 * Keeps a rules counter, edited by RulesIncValue and RulesDecValue, in range and mirrors it into
 * textMesh each frame. An object named time_limit_data follows the game mode: outside Timed mode
 * it wraps over 0 to 99, while in Timed mode 0 is skipped and any nonzero value sets timedStock.
 */
using Melvorio;
using TMPro;
using UnityEngine;

public class LinkDataToValue : MonoBehaviour
{
    public int dataValue;
    public TMP_Text textMesh;
    public SetTextFromKey locKey;
    public SpawnRules rulesMain;

    void Start()
    {
        if(this.gameObject.name != "time_limit_data")
        {
            if (dataValue == 0)
            {
                // Other counters treat 0 as unset and start at 3.
                dataValue = 3;
            }
        }
    }

    private void Update()
    {
        if (this.gameObject.name != "time_limit_data")
        {
            // Wraps over 1 to 99, so decrementing from 1 gives 0, which becomes 99.
            if (dataValue < 1)
            {
                dataValue = 99;
            }
            if (dataValue > 99)
            {
                dataValue = 1;
            }
            textMesh.text = dataValue.ToString();
        }
        else
        {
            if(rulesMain.gms.modeCfg.mode != GameModeSetup.Mode.Timed)
            {
                if (dataValue < 0)
                {
                    dataValue = 99;
                    textMesh.text = dataValue.ToString();
                }
                else if (dataValue > 99)
                {
                    // The text is not written in this branch; the next frame's else branch shows
                    // the 0.
                    dataValue = 0;
                }
                else
                {
                    textMesh.text = dataValue.ToString();
                }
            }
            else
            {
                if (dataValue != 0)
                {
                    rulesMain.gms.modeCfg.timedStock = true;
                }
                // Zero is not a valid timed limit, so decrementing from 1 gives 0, which snaps
                // back to 1.
                if(dataValue > 99 || dataValue == 0)
                {
                    dataValue = 1;
                    textMesh.text = dataValue.ToString();
                }
                else if (dataValue < 0)
                {
                    dataValue = 99;
                    textMesh.text = dataValue.ToString();
                }
                else
                {
                    textMesh.text = dataValue.ToString();
                }
            }

        }
    }
}

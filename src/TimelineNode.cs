/*
 * Draws one timeline node. Initialize picks among four sprites by single versus choice and on
 * versus off, and shows the current-node tag only for a node that is on.
 */
using UnityEngine;
using UnityEngine.UI;

public class TimelineNode : MonoBehaviour
{
    [SerializeField] Image nodeImage;
    [SerializeField] Sprite singleNodeOffSprite;
    [SerializeField] Sprite singleNodeOnSprite;
    [SerializeField] Sprite choiceNodeOffSprite;
    [SerializeField] Sprite choiceNodeOnSprite;
    [SerializeField] GameObject currentNodeTag;

    public void Initialize(bool isSingle, bool isOn)
    {
        SetupNodeImage(isSingle, isOn);
    }

    private void SetupNodeImage(bool isSingle, bool isOn)
    {
        // Hidden first so that a node that is off never keeps the tag from an earlier Initialize
        // call.
        currentNodeTag.SetActive(false);

        if (isSingle)
        {
            if (isOn)
            {
                currentNodeTag.SetActive(true);
                nodeImage.sprite = singleNodeOnSprite;
            }
            else
            {
                nodeImage.sprite = singleNodeOffSprite;
            }
        }
        else
        {
            if (isOn)
            {
                currentNodeTag.SetActive(true);
                nodeImage.sprite = choiceNodeOnSprite;
            }
            else
            {
                nodeImage.sprite = choiceNodeOffSprite;
            }
        }
    }
}

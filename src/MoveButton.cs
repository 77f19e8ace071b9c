/*
 * Fills a move entry from move metadata: the input display, an optional portrait, a localized name
 * and an optional description.
 */
using UnityEngine;
using TMPro;
using Melvorio;

public class MoveButton : MonoBehaviour {

    [SerializeField]
    private MoveButtonControl moveButtonControl;

    [SerializeField]
    private SetSlotPortrait movePortrait;

    [SerializeField]
    private TextMeshProUGUI nameText;

    [SerializeField]
    private TextMeshProUGUI nameDescription;

    [SerializeField]
    private Transform descriptionlessNamePosition;

    public void Initialize(MovesMetaData.MoveMetaData moveMetaData)
    {
        moveButtonControl.Initialize(moveMetaData.Input);

        // ImagePath and LocalizationDescription must be non-null, since Equals is called on them;
        // an empty ImagePath leaves the portrait as it was.
        bool portraitFound = !moveMetaData.ImagePath.Equals("");

        if (portraitFound)
        {
            movePortrait.SetResourceTexture(moveMetaData.ImagePath);
        }

        // Setup name.
        nameText.text = Localization.GetText(moveMetaData.LocalizationName);

        bool descriptionFound = !moveMetaData.LocalizationDescription.Equals("");
        // Without a description, the description text is hidden and the name is moved to sit at
        // the origin of descriptionlessNamePosition.
        if (!descriptionFound)
        {
            nameDescription.gameObject.SetActive(false);
            nameText.transform.SetParent(descriptionlessNamePosition, false);
            nameText.transform.localPosition = Vector3.zero;
            return;
        }
        // Setup description.
        string moveDescription = Localization.GetText(moveMetaData.LocalizationDescription);
        nameDescription.text = moveDescription;
    }
}

/*
 * Builds a vertical column of skin buttons, one clone of image for each mini portrait. Each clone
 * loads its portrait by resource path and carries its own index and the skin number for
 * SkinImageScript.
 */
using Melvorio;
using UnityEngine;

public class SetSkinData : MonoBehaviour
{
    public CharacterMetaData.CharacterSkinMetaData skindata;
    public GameObject[] images;
    public GameObject image;
    public int skinNumber;
    public PlayerSlotContainer slotContainer;

    public void SetSkinButtons()
    {
        images = new GameObject[skindata.resMiniPortraits.Length];

        int num = 0;

        Vector3 currentpos = new Vector3(gameObject.transform.position.x, gameObject.transform.position.y, 0);

        foreach (var skin in skindata.resMiniPortraits)
        {
            var miniImage = Instantiate(image, gameObject.transform);
            images[num] = miniImage;
            miniImage.name = "skinImage";
            miniImage.transform.position = currentpos;
            // Each clone sits 0.52 units below the previous one, so three portraits land at y,
            // y-0.52 and y-1.04.
            currentpos.y += -0.52f;
            string path = skindata.resMiniPortraits[num];
            miniImage.GetComponent<SetSlotPortrait>().SetResourceTexture(path);

            var script = miniImage.GetComponent<SkinImageScript>();
            // The portrait's position in the list becomes its color index.
            script.colorindex = num;
            script.skinindex = skinNumber;
            script.playerContainer = slotContainer;
            num++;
        }
    }
}

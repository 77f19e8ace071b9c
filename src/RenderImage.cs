/*
 * Shows a character or stage picture at a chosen size, either by loading a texture from a resource
 * path or by taking a preloaded sprite. In path mode SetTexture only hands the path to
 * ResourceTextureMB and raises seekingTexture; Update then copies the loaded texture into rawImage
 * and shows it once it is available. In sprite mode the sprite comes from the menu system's
 * preloaded character and stage UI data and goes straight into image. Hiding clears whichever
 * source is in use.
 */
using UnityEngine;
using UnityEngine.UI;
using Melvorio;

public class RenderImage : MonoBehaviour
{
    public CharacterMetaData CharacterMetaData;
    public StageMetaData StageMetaData;

    [SerializeField]
    private RawImage rawImage;
    [SerializeField]
    private Image image;
    [SerializeField]
    private ResourceTextureMB resourceTexture;

    [SerializeField]
    private Material grayscaleMaterial;


    private bool usesPath;
    private bool seekingTexture;

    private void Awake()
    {
        rawImage.enabled = false;
    }

    public void ToggleShow(bool on, RenderVisualizer.RenderSize renderSize, bool blackAndWhite = false, bool usesPath = true)
    {
        this.usesPath = usesPath;

        MenuSystem currentMenuSystem = FindObjectOfType<MenuSystem>();
        CharactersUIMetaData.CharacterUIElements characterUIElement = null;
        StagesUIMetaData.StageUIElements stageUIElement = null;

        // Both images start hidden on every call; in path mode rawImage reappears only when Update
        // sees the loaded texture.
        rawImage.enabled = false;
        image.enabled = false;

        if (!usesPath)
        {
            image.enabled = true;
            // After 0.2 seconds ForceImageEnable turns the Image off and back on.
            Invoke("ForceImageEnable", 0.2f);

            currentMenuSystem.GetMenuDataPreload(null);

            if (CharacterMetaData)
                characterUIElement = currentMenuSystem.GetCharactersPreload().CharactersUIMetaData.GetCharacterUIElement(CharacterMetaData.id);

            if (StageMetaData)
                stageUIElement = currentMenuSystem.GetStagesPreload().StagesUIMetaData.GetStageUIElement(StageMetaData.id);
        }

        // Deactivating the object also stops Update, so a pending texture is not copied while
        // hidden.
        gameObject.SetActive(on);

        if (on)
        {
            switch (renderSize)
            {
                // When both CharacterMetaData and StageMetaData are set, the stage branch runs
                // second and its path or sprite replaces the character's.
                case (RenderVisualizer.RenderSize.Large):
                    if (CharacterMetaData != null)
                    {
                        // Path mode always uses the first skin's first portrait of the requested
                        // size.
                        if (usesPath)
                            SetTexture(CharacterMetaData.skins[0].resPortraits[0]);
                        else
                            image.sprite = characterUIElement.CharacterLarge;
                    }

                    if (StageMetaData != null)
                    {
                        if (usesPath)
                            SetTexture(StageMetaData.resPortrait);
                        else
                            image.sprite = stageUIElement.StageLarge;
                    }
                break;
                case (RenderVisualizer.RenderSize.Medium):
                    if (CharacterMetaData != null)
                    {
                        if (usesPath)
                            SetTexture(CharacterMetaData.skins[0].resMediumPortraits[0]);
                        else
                            image.sprite = characterUIElement.CharacterMedium;
                    }

                    if (StageMetaData != null)
                    {
                        if (usesPath)
                            SetTexture(StageMetaData.resPortrait);
                        else
                            image.sprite = stageUIElement.StageMedium;
                    }
                break;
                case (RenderVisualizer.RenderSize.Small):
                    if (CharacterMetaData != null)
                    {
                        if (usesPath)
                            SetTexture(CharacterMetaData.skins[0].resMiniPortraits[0]);
                        else
                            image.sprite = characterUIElement.CharacterSmall;
                    }

                    if (StageMetaData != null)
                    {
                        if (usesPath)
                            SetTexture(StageMetaData.resMiniPortrait);
                        else
                            image.sprite = stageUIElement.StageSmall;
                    }
                break;
                case (RenderVisualizer.RenderSize.StageSelectThumbnail):
                    // This case reads stageUIElement, which is filled only in sprite mode with a
                    // StageMetaData set.
                    image.sprite = stageUIElement.StageSelectThumbnail;
                break;
            }

            // Apply the material AFTER all loading has been done, or else it won't work.
            if (blackAndWhite)
            {
                image.material = grayscaleMaterial;
                rawImage.material = grayscaleMaterial;
            }
            else
            {
                image.material = null;
                rawImage.material = null;
            }
        }
        else
        {
            // The branch follows the usesPath value of this call, not the one used when the
            // picture was shown.
            if (usesPath)
                ClearTexture();
            else
            {
                image.sprite = null;
                image.enabled = false;
            }
        }
    }

    private void ForceImageEnable()
    {
        image.enabled = false;
        image.enabled = true;
    }

    private void SetTexture(string texturePath)
    {
        resourceTexture.ResourcePath = texturePath;
        seekingTexture = true;
    }

    /// <summary>
    /// Resets the resource path and hides rawImage, and clears seekingTexture so a late-loading
    /// texture is not shown by Update.
    /// </summary>
    private void ClearTexture()
    {
        resourceTexture.ResourcePath = "";
        seekingTexture = false;
        rawImage.texture = null;
        rawImage.enabled = false;
    }

    
    private void Update()
    {
        if (usesPath)
        {
            // seekingTexture is cleared after the copy, so each SetTexture call assigns the
            // texture once.
            if(seekingTexture && resourceTexture.ResTexture != null)
            {
                rawImage.texture = resourceTexture.ResTexture;
                rawImage.enabled = true;

                seekingTexture = false;
            }
        }
    }
}

/*
 * Shows one stage or character render out of the RenderImage children under two parent transforms.
 * Each Show call gathers those children into a list and switches every one off. It then finds the
 * image whose metadata id matches and turns it on with this component's size and path settings.
 */
using Melvorio;
using System.Collections.Generic;
using UnityEngine;

public class RenderVisualizer : MonoBehaviour {

    #region Variables and Initialization
    public enum RenderSize { Large, Medium, Small, StageSelectThumbnail}
    /// <summary>
    /// Passed unchanged to the ToggleShow call for the shown image. In ShowCharacter's hide-all
    /// branch, usesPath is replaced by true.
    /// </summary>
    [SerializeField] private RenderSize renderSize;
    [SerializeField] private Transform charactersParent;
    [SerializeField] private Transform stagesParent;
    [SerializeField] private bool usesPath;

    private List<RenderImage> charactersList = new List<RenderImage>();
    private List<RenderImage> stagesList = new List<RenderImage>();

    private void InitializeCharacters() {
        for(int i=0; i<charactersParent.childCount; i++) {
            RenderImage renderImage = charactersParent.GetChild(i).gameObject.GetComponent<RenderImage>();
            charactersList.Add(renderImage);
        }
    }

    private void InitializeStages() {
        for(int i=0; i<stagesParent.childCount; i++) {
            RenderImage renderImage = stagesParent.GetChild(i).gameObject.GetComponent<RenderImage>();
            stagesList.Add(renderImage);
        }
    }
    #endregion

    private void ToggleAllCharacters(bool on) {
        foreach(RenderImage renderImage in charactersList) {
            renderImage.gameObject.SetActive(on);
        }
    }

    private void ToggleAllStages(bool on) {
        foreach(RenderImage renderImage in stagesList) {
            renderImage.gameObject.SetActive(on);
        }
    }

    public void ShowStage(StageMetaData stageMetaData, bool isBlackAndWhite = false) {
        InitializeStages();
        ToggleAllStages(false);
        RenderImage stageRenderImage = GetStageWithMetadata(stageMetaData);
        stageRenderImage.ToggleShow(true, renderSize, isBlackAndWhite, usesPath);
    }

    public void ShowCharacter(CharacterMetaData characterMetaData, bool isBlackAndWhite = false) {
        InitializeCharacters();
        ToggleAllCharacters(false);
        RenderImage characterRenderImage = GetCharacterWithMetadata(characterMetaData);
        // A null metadata, or an id that no child has, leads here. Every image gets
        // ToggleShow(false, ...) with black-and-white off and true for the path argument.
        if(characterRenderImage == null) {
            foreach(RenderImage currentRenderImage in charactersList) {
                currentRenderImage.ToggleShow(false, renderSize, false, true);
            }
        } else {
            characterRenderImage.ToggleShow(true, renderSize, isBlackAndWhite, usesPath);
        }
    }

    /// <summary>
    /// Compares ids with Equals and keeps scanning after a hit, so with duplicate ids the last
    /// child in the list wins. Null metadata returns null without scanning.
    /// </summary>
    private RenderImage GetCharacterWithMetadata(CharacterMetaData characterMetaData) {
        RenderImage result = null;
        if(characterMetaData != null) {
            foreach(RenderImage renderImage in charactersList) {
                if(renderImage.CharacterMetaData.id.Equals(characterMetaData.id)) {
                    result = renderImage;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Uses the same last-match scan as for characters; with no matching id the result is null.
    /// </summary>
    private RenderImage GetStageWithMetadata(StageMetaData stageMetaData) {
        RenderImage result = null;
        foreach(RenderImage renderImage in stagesList) {
            if(renderImage.StageMetaData.id.Equals(stageMetaData.id)) {
                result = renderImage;
            }
        }
        return result;
    }
}

/*
 * Shows one arcade ladder entry. Visualize looks up the match's stage and opponent ids through
 * GameMetaData, renders both, then redraws according to ChallengeState. In Locked state the
 * opponent and gradient are hidden and the stage is drawn with its flag set to true. Open shows
 * both, and Cleared is Open plus the trophy tag. OnFocus moves the progress screen's shared player
 * marker under this entry's anchor, so focusing different entries moves that one marker between
 * them.
 */
using UnityEngine;
using Melvorio;

public class ArcadeChallenge : MenuFocusable
{
    public enum ArcadeChallengeState
    {
        Locked,
        Open,
        Cleared
    }

    public MenuButton button;
    public MenuActionFunc onSelect;
    public GameObject hide;
    public RenderVisualizer stage;
    public RenderVisualizer opponent;

    public Transform playerTransform;

    public GameObject TrophyTag;
    public GameObject Gradient;

    public ArcadeProgressScreen arcadeProgressScreen;

    /// <summary>
    /// Kept by Visualize so the Show methods can redraw the stage without the match data.
    /// </summary>
    StageMetaData stageMetaData;

    public ArcadeChallengeState ChallengeState
    {
        get;
        set;
    }

    public void Visualize(ArcadeProgressScreen.ArcadeMatchData match, GameMetaData gmd)
    {
        stageMetaData = gmd.GetStageById(match.stage);

        if (stageMetaData != null)
            stage.ShowStage(stageMetaData, false);

        var opponentMetaData = gmd.GetCharacterById(match.opponentChar);
        if (opponentMetaData != null)
        {
            opponent.ShowCharacter(opponentMetaData, false);
        }

        // ChallengeState must already be set by the caller, because the state visuals are applied
        // only here.
        UpdateState();
    }

    void UpdateState()
    {
        switch (ChallengeState)
        {
            case ArcadeChallengeState.Locked:
                ShowLocked();
                break;
            case ArcadeChallengeState.Open:
                ShowOpen();
                break;
            case ArcadeChallengeState.Cleared:
                ShowCleared();
                break;
        }
    }

    public override void OnFocus()
    {
        arcadeProgressScreen.PlayerTransform.gameObject.SetActive(true);
        arcadeProgressScreen.PlayerTransform.SetParent(playerTransform, false);
        arcadeProgressScreen.PlayerTransform.localPosition = Vector3.zero;
        arcadeProgressScreen.PlayerTransform.localScale = Vector3.one;
    }

    void ShowLocked()
    {
        stage.ShowStage(stageMetaData, true);
        opponent.gameObject.SetActive(false);
        Gradient.gameObject.SetActive(false);
    }

    void ShowOpen()
    {
        stage.ShowStage(stageMetaData, false);
        opponent.gameObject.SetActive(true);
        Gradient.gameObject.SetActive(true);
    }

    void ShowCleared()
    {
        ShowOpen();
        TrophyTag.gameObject.SetActive(true);
    }
}

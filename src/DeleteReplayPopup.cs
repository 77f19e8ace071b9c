/*
 * Confirms or cancels deleting one replay. ReplaysScreen opens this popup and passes in the
 * focused ReplayButton and itself through Initialize. MenuOpen binds the cancel and confirm
 * actions. Confirm deletes that button's replay file by name, rebuilds the screen's button list
 * and goes back.
 */
using Melvorio;
using UnityEngine;

public class DeleteReplayPopup : MenuUpdatable {
    [SerializeField] MenuInputFlow menuInutFlow;
    [SerializeField] MenuActionFunc onPressedCancel;
    [SerializeField] MenuActionFunc onPressedConfirm;

    private MenuSystem menuSystem;
    private ReplayButton replayButton;
    private ReplaysScreen replaysScreen;

    public void Initialize(ReplayButton replayButton, ReplaysScreen replaysScreen) {
        this.replayButton = replayButton;
        this.replaysScreen = replaysScreen;
    }

    public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
        menuSystem = sys;
        SetupActions();
    }

    /// <summary>
    /// Before the base close runs, focus returns to the flow's default position and that item gets
    /// OnFocus.
    /// </summary>
    public override void MenuClose() {
        menuInutFlow.SetFocus(menuInutFlow.positionDefault);
        menuInutFlow.GetCurrent().OnFocus();
        base.MenuClose();
    }

    private void SetupActions() {
        onPressedCancel.Func = _ => OnPressedCancel();
        onPressedConfirm.Func = _ => OnPressedConfirm();
    }

    private void OnPressedCancel() {
        menuSystem.RequestBack();
    }

    private void OnPressedConfirm() {
        ReplayFiles.DeleteReplay(replayButton.ReplayName);
        replaysScreen.SetupReplaysScreen();
        menuSystem.RequestBack();
    }
}

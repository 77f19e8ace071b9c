/*
 * On opening, saves the recorded replay under a filename built from the game metadata when that
 * metadata exists and saving is allowed; otherwise it logs and requests back.
 */
using Melvorio;

public class SaveReplayPopup : MenuUpdatable {
    public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
        GameMetaData gmd = sharedState.gameStartScript.gmd;
        if(gmd != null && ReplayFiles.CanSaveReplay()) {
            var data = GameReplay.replayData;
            ReplayFiles.SaveCurrentReplay(data.GetReplayFilename(gmd), data.RecordedFrames, data);
        } else {
            UnityEngine.Debug.Log("Replay couldn't be saved, going back");
            sys.RequestBack();
        }
    }
}

/*
 * Forwards both transition-finished calls to the matching handlers on MenuSystem.CurrentSystem.
 */
using UnityEngine;

public class SlimeTransition : MonoBehaviour {
    public void OnFinishedSlimeOutTransition() {
        Melvorio.MenuSystem.CurrentSystem.OnFinishedPlayingSlimeOutTransition();
    }

    public void OnFinishedSlimeTransition() {
        Melvorio.MenuSystem.CurrentSystem.OnFinishedSlimeTransition();
    }
}

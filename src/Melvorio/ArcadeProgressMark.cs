/*
 * One step on the arcade progress track, holding a single-challenge view and two choice views. The
 * Mark methods give all three views the same state. Visualize fills and activates either the
 * single view or the choice pair, depending on the node. The Get methods expose the views through
 * out parameters.
 */
namespace Melvorio {
using UnityEngine;

public class ArcadeProgressMark : MonoBehaviour {

	[SerializeField] ArcadeChallenge singleChallenge;
	[SerializeField] ArcadeChallenge choiceChallenge0;
	[SerializeField] ArcadeChallenge choiceChallenge1;

	/// <summary>
	/// Sets all three views, including whichever ones Visualize has deactivated.
	/// </summary>
	public void MarkCleared() {
		singleChallenge.ChallengeState = ArcadeChallenge.ArcadeChallengeState.Cleared;
		choiceChallenge0.ChallengeState = ArcadeChallenge.ArcadeChallengeState.Cleared;
		choiceChallenge1.ChallengeState = ArcadeChallenge.ArcadeChallengeState.Cleared;
	}
	public void MarkLocked() {
		singleChallenge.ChallengeState = ArcadeChallenge.ArcadeChallengeState.Locked;
		choiceChallenge0.ChallengeState = ArcadeChallenge.ArcadeChallengeState.Locked;
		choiceChallenge1.ChallengeState = ArcadeChallenge.ArcadeChallengeState.Locked;
	}
	public void MarkCurrent() {
		singleChallenge.ChallengeState = ArcadeChallenge.ArcadeChallengeState.Open;
		choiceChallenge0.ChallengeState = ArcadeChallenge.ArcadeChallengeState.Open;
		choiceChallenge1.ChallengeState = ArcadeChallenge.ArcadeChallengeState.Open;
	}

	/// <summary>
	/// For a choice node, match0 and match1 fill the two choice views and the single view's object
	/// is deactivated. Otherwise match0 alone fills the single view and both choice objects are
	/// deactivated.
	/// </summary>
	public void Visualize(ArcadeProgressScreen.ArcadeMatchNode node, GameMetaData gmd) {

        if (node.CHOICE) {
			singleChallenge.hide.SetActive(false);
			choiceChallenge0.Visualize(node.match0,gmd);
			choiceChallenge1.Visualize(node.match1,gmd);
			choiceChallenge0.hide.SetActive(true);
			choiceChallenge1.hide.SetActive(true);
        }
        else {
			choiceChallenge0.hide.SetActive(false);
			choiceChallenge1.hide.SetActive(false);
			singleChallenge.Visualize(node.match0,gmd);
			singleChallenge.hide.SetActive(true);
        }
    }

	public void GetSingleChallengeVis(out ArcadeChallenge c) {
		c = singleChallenge;
	}
	public void GetChoiceChallengeVis(out ArcadeChallenge c0, out ArcadeChallenge c1) {
		c0 = choiceChallenge0;
		c1 = choiceChallenge1;
	}

}

}

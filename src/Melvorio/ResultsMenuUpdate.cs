/*
 * Runs the results phase of the menu. DisplayResults stores a Data with the mode and a job tag
 * under DataKey, switches to the arcade or normal results screen, and clears the key once the job
 * settles. MenuOpen reads that Data, defaulting to Normal, and listens for invites. Each state
 * update advances the results runner by frame time. An invite clears online lobby data, rejects
 * the pending job and joins.
 */
using System;
using Quatevik.Async;
using SlapNetwork;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace Melvorio
{
	// this object represents the current results menu system to which we can communicate stuff  
	public class ResultsMenuUpdate : MenuUpdatable {
		public const string DataKey = "resultsmenudata";

		MenuSharedState currState;
		Data      currData;
		
		private InvitesDelegateListener.Tag invitesTag;

		public class Data {
			private JobTag<ResultsReturnValue> currJob;
			
			public ResultsMode Mode {
				get;
				private set;
			}

			public Data (ResultsMode mode, JobTag<ResultsReturnValue> job) {		
				currJob = job;
				Mode = mode;
			}

			/// <summary>
			/// Return and Reject settle the job handed out by DisplayResults, whose handlers then
			/// clear DataKey in both cases.
			/// </summary>
			public void Return(ResultsReturnValue value) {
				currJob.Resolve(value);
			}

			public void Reject(Exception err) {
				currJob.Reject(err);
			}
		}

		public override void MenuOpen(MenuSharedState sharedState) {
			currState = sharedState;
			currData = sharedState.GetData<Data>(DataKey);
			
			if (currData != null) {
				Setup (currData.Mode);
			} else {
				Setup(ResultsMode.Normal);
			}
			invitesTag = InvitesDelegateListener.Activate(gameObject, null, GotInvite);

		}

		public override void MenuClose() {
			if (invitesTag != null)
				invitesTag.Clear();
		}
		
		private void Setup(ResultsMode mode) {
			
		}

		void GotInvite(MainInvitesListener.Invite invite) {
			Debug.Log("ResultsMenuUpdate got invite; clear online data");

			// N.B: we need to clear this here because of the specific of our menu 
			//system and the way that we use the MenuSharedState.

			OnlineLobbyContent.ClearData(currState);

			// Rejecting runs DisplayResults' error handler, which removes the Data from shared
			// state; currData itself stays set.
			if (currData != null)
				currData.Reject(new SystemCancelException("Invite cancel"));

			invite.Join();

		}

		public override void MenuStateUpdate(MenuSystem.UpdContext upd) {
			// Scales frame time so that 60 frames per second advances by 1 per frame; at 30 frames
			// per second a deltaTime of about 0.033 gives about 2.
			upd.sharedState.resultsrunner.UpdateResults(Time.deltaTime * 60f);
		}


		// exposed API

		public static Job<ResultsReturnValue> DisplayResults(MenuSystem sys, ResultsMode mode) {
			var tag = new JobTag<ResultsReturnValue>();
			var state = sys.sharedState;

			// go switch screens
			state.StoreData(DataKey, new Data(mode, tag));

			// The mode only chooses which screen is shown; both screens read the same Data.
			if (mode == ResultsMode.Arcade) {
				sys.RequestSwitchScreen("arcaderesultscreen", null, false, false);
			}
			else {
				sys.RequestSwitchScreen("resultscreen", null, false, false);
			}

			var job = tag.Job;
			job.Then(
				(ResultsReturnValue v) => { state.ClearData(ResultsMenuUpdate.DataKey); },
				(Exception err)        => { state.ClearData(ResultsMenuUpdate.DataKey); });
			return job;
		}

		/// <summary>
		/// Switches to the game over screen without storing Data, so nothing waits on a result.
		/// </summary>
		public static void DisplayGameOver(MenuSystem sys) {
			var tag   = new JobTag<ResultsReturnValue>();
			var state = sys.sharedState;

			// go switch screens
			sys.RequestSwitchScreen("arcadegameover", null, false, false);
		}
	}

}

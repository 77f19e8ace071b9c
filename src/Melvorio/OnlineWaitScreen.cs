/*
 * Shows a cancelable online wait screen while a job runs. Wait switches to the screen, then DoWait
 * sets the texts, wires the cancel button and runs the job, settling a JobTag whose job goes back
 * to the caller. The cancel button, closing the menu or a failed job rejects that tag; currTag
 * holds a tag still pending so MenuClose rejects only one left unsettled.
 */
using System;
using TMPro;
using Quatevik.Async;

namespace Melvorio
{
	public class OnlineWaitScreen : MenuUpdatable
	{
		public MenuActionFunc _cancelBtn;
		public MenuTextContent _titleText;
		public MenuTextContent _infoText;

		bool canceled;
		Quatevik.Async.JobTag currTag;

		/// <summary>
		/// A synchronous exception from job(this) also rejects the tag.
		/// </summary>
		private void DoWait(string titleStr, string infoStr, Func<OnlineWaitScreen, Quatevik.Async.Job> job, Quatevik.Async.JobTag tag)
		{
			if (_titleText != null)
			{
				_titleText.SetString(titleStr);
			}
			if (_infoText != null)
			{
				_infoText.SetString(infoStr);
			}
			_cancelBtn.Func = (_) =>
			{
				canceled = true;
				tag.Reject(new System.OperationCanceledException("User cancel"));
			};
			currTag = tag;
			try
			{
				job(this).Then(() => {
					currTag = null;
					if (canceled)
					{
						tag.Reject(new System.OperationCanceledException("User cancel"));
					}
					tag.Resolve();
				}, (err) => { currTag = null; tag.Reject(err); });
			}
			catch (System.Exception err)
			{
				currTag = null;
				tag.Reject(err);
			}
		}

		public override void MenuClose()
		{
			if (currTag != null)
			{
				var tag = currTag;
				canceled = true;
				currTag = null;
				tag.Reject(new System.OperationCanceledException("User cancel"));
			}
		}

		/// <summary>
		/// Adapter for jobs that do not need the screen instance.
		/// </summary>
		public static Job Wait(MenuSystem sys, string titleStr, string infoStr, Func<Job> job)
		{
			return Wait(sys, titleStr, infoStr, (_) => job());
		}

		public static Job Wait(MenuSystem sys, string titleStr, string infoStr, Func<OnlineWaitScreen, Job> job)
		{
			var waiter = sys.SwitchAndFetch<OnlineWaitScreen>("onlinewait");
			return waiter.Then((ws) =>
			{
				var tag = new Quatevik.Async.JobTag();
				ws.DoWait(titleStr, infoStr, job, tag);
				return tag.Job;
			});
		}
	}
}

/*
 * Shows a prompt popup whose buttons resolve a job with the clicked button's result code. Display
 * opens the screen and calls Init, which creates the pending job. MenuOpen binds every button to
 * ClickedButton along with its code. A click takes the pending job, closes the popup, and resolves
 * the job through the menu action queue. Closing the popup any other way rejects the pending job
 * with a cancellation.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    public class MenuPrompt : MenuUpdatable
    {
        [Serializable]
        public class Button
        {
            public MenuActionFunc btn;
            public string resultCode;
        }

        public struct Result
        {
            public string code;

            public Result(string code)
            {
                this.code = code;
            }
        }

        [SerializeField]
        private Button[] _buttons;

        private MenuSystem currSys;
        private Quatevik.Async.JobTag<Result> job;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
            currSys = sys;
            foreach (var b in _buttons)
            {
                if (b.btn != null)
                {
                    b.btn.SetFunc(ClickedButton, b.resultCode);
                }
            }
        }

        public override void MenuClose()
        {
            // The job is cleared before Reject runs, so at most one outcome is ever delivered.
            var pending = job;
            job = null;
            if (pending != null)
            {
                pending.Reject(new OperationCanceledException("Prompt cancelled"));
            }
        }

        private Quatevik.Async.Job<Result> Init()
        {
            job = new Quatevik.Async.JobTag<Result>();
            return job.Job;
        }

        private void ClickedButton(object state)
        {
            string code = (string)state;
            var tag = job;
            // Taking the job first means that a second click, or the MenuClose triggered by the
            // close request, finds no job to act on.
            job = null;
            if (tag != null)
            {
                currSys.RequestClosePopup();
                // Resolution is queued as a menu action, so it comes after the close request made
                // just above.
                currSys.QueueAction(() => { tag.Resolve(new Result(code)); });
            }
        }

        public static Quatevik.Async.Job<Result> Display(MenuSystem sys, string screen)
        {
            return sys.PopupAndFetch<MenuPrompt>(screen)
                .Then<Result>(prompt => prompt.Init());
        }
    }
}

using UnityEngine;
using System.Collections.Generic;

namespace Melvorio {
    /// <summary>
    /// Parents UI objects under anchor transforms and drives their per-frame updates. Only the
    /// first uicount entries of holdingUI are updated, so a value of 0 pauses all of them.
    /// </summary>
    public class GameUI : MonoBehaviour {
        /// <summary> The current size of the queue for processing UI objects. </summary>
        private int uicount;

        /// <summary> True while updates are stopped, so added objects wait for a resume. </summary>
        private bool uiStopped;

        /// <summary> All of the objects that are currently being displayed. </summary>
        private List<GameUIObject> holdingUI = new List<GameUIObject>();

        /// <summary> The camera used to display the UI. </summary>
        [SerializeField]
        private Camera uiCam;
        public Camera UICAM {
            get {
                return uiCam;
            }
        }

        [SerializeField]
        private Transform mid;
        public Transform Mid {
            get {
                return mid;
            }
            set {
                mid = value;
            }
        }

        /// <summary> Returns the point in the world that corresponds to a point on the screen. </summary>
        public Vector3 GetUIWorldPos(Vector3 screenPos) {
            // Without a camera this returns the world origin.
            if (uiCam == null)
                return Vector3.zero;
            return uiCam.ScreenToWorldPoint(screenPos);
        }

        /// <summary> Clears and destroys all current ui objects. </summary>
        public void ClearUI() {
            uicount = holdingUI.Count;
            for (int i = 0; i < uicount; i++) {
                var obj = holdingUI[i];
                // Cleanup runs before Destroy so the object can release what it holds while it
                // still exists.
                obj.DestroyCleanUp();
                Destroy(obj.gameObject);
            }
            holdingUI.Clear();
            // Resetting the count keeps UpdateUI from indexing the list after it has been cleared.
            uicount = 0;
        }

        /// <summary> Stops updating any of the ui. </summary>
        public void StopUIUpdates() {
            uiStopped = true;
            uicount = 0;
        }

        /// <summary> Resumes updating any of the ui. </summary>
        public void ResumeUIUpdates() {
            // Resuming always updates every held object, including those added while updates were
            // stopped.
            uiStopped = false;
            uicount = holdingUI.Count;
        }

        /// <summary> Adds an object to the ui. </summary>
        public void AddUIObject(GameUIObject obj) {
            switch (obj.anchor) {
                case Anchor.mid:
                    // An anchor whose transform is unassigned parents the object to the scene
                    // root.
                    obj.transform.SetParent(mid);
                    break;
                case Anchor.midRight:
                    obj.transform.SetParent(midRight);
                    break;
                case Anchor.midLeft:
                    obj.transform.SetParent(midLeft);
                    break;
                case Anchor.top:
                    obj.transform.SetParent(top);
                    break;
                case Anchor.topRight:
                    obj.transform.SetParent(topRight);
                    break;
                case Anchor.topLeft:
                    obj.transform.SetParent(topLeft);
                    break;
                case Anchor.bottom:
                    obj.transform.SetParent(bottom);
                    break;
                case Anchor.bottomRight:
                    obj.transform.SetParent(bottomRight);
                    break;
                case Anchor.bottomLeft:
                    obj.transform.SetParent(bottomLeft);
                    break;
            }
            // offset is local to the anchor, so it is applied after parenting.
            obj.transform.localPosition = obj.offset;
            holdingUI.Add(obj);
            if (!uiStopped)
                ++uicount;
        }

        public void UpdateUI() {
            for (int i = 0; i < uicount; i++) {
                holdingUI[i].UpdateUI();
            }
        }

        [SerializeField]
        private Transform midRight;
        [SerializeField]
        private Transform midLeft;
        [SerializeField]
        private Transform top;
        [SerializeField]
        private Transform topRight;
        [SerializeField]
        private Transform topLeft;
        [SerializeField]
        private Transform bottom;
        [SerializeField]
        private Transform bottomRight;
        [SerializeField]
        private Transform bottomLeft;

        public enum Anchor {
            mid
            , midRight
            , midLeft
            , top
            , topRight
            , topLeft
            , bottom
            , bottomRight
            , bottomLeft
        }
    }
}

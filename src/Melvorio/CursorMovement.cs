/*
 * Runs one player's menu cursor: it moves across the canvas from a game controller's input, tracks
 * the 2D trigger objects it overlaps, and sends hover and click events to them. Refresh, called
 * with a MenuSystem, sends input either to a pushed MenuInputFlow override (the cursor stays
 * hidden meanwhile) or to button handling followed by movement. Activate binds a controller,
 * player number, slot visuals and held token. PushSlotHandling and PopSlotHandling swap the label,
 * color and sprite to act for another slot and then restore them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XInputDotNetPure;


namespace Melvorio
{
    public class CursorMovement : MonoBehaviour
    {
        [SerializeField]
        private SetUpGame gs;

        [SerializeField]
        private Image cursorImage;

        [SerializeField]
        private MenuTextContent cursorTextContent;

        [SerializeField]
        private TextMeshProUGUI cursorColoredText;

        [SerializeField]
        private Sprite p1CursorSprite;

        [SerializeField]
        private Sprite p2CursorSprite;

        [SerializeField]
        private Sprite p3CursorSprite;

        [SerializeField]
        private Sprite p4CursorSprite;

        [SerializeField]
        private Color p1CursorColor;

        [SerializeField]
        private Color p2CursorColor;

        [SerializeField]
        private Color p3CursorColor;

        [SerializeField]
        private Color p4CursorColor;

        [SerializeField]
        private Transform tokenParent;

        [SerializeField]
        private Collider2D collider;

        /// <summary>
        /// Speed cap while at least one object is hovered; fastCursorSpeed caps it otherwise.
        /// </summary>
        [SerializeField]
        private float slowCursorSpeed;
        [SerializeField]
        private float fastCursorSpeed;
        /// <summary>
        /// Floor applied to currentSpeed on every movement call, so motion never starts slower than
        /// this.
        /// </summary>
        [SerializeField]
        private float startSpeed;
        /// <summary>
        /// Added once per MoveCursor call, not scaled by delta time, so the ramp-up depends on call
        /// rate.
        /// </summary>
        [SerializeField]
        private float acceleration;

        private float smoothTime = 0.06f;
        /// <summary>
        /// Reset to 0 whenever a move leaves the position unchanged, so the next motion ramps again
        /// from startSpeed.
        /// </summary>
        private float currentSpeed = 0f;

        // Number of the player owning this cursor
        public int playerNumber { get; private set; }

        // Describes if cursor is enabled for game input
        public bool cursorActive { get; private set; }

        // Player slot this cursor belongs to
        public PlayerSlotContainer playerSlot { get; set; }

        public float stopShowingCharacterSlotBackgroundTime;

        public GameController controller { get; private set; }

        [HideInInspector]
        public MenuInput menuInput = new MenuInput();

        /// <summary>
        /// While set, Refresh gives every input event to this flow and skips clicks and movement.
        /// </summary>
        private MenuInputFlow overrideInput = null;

        public PlayerToken currentPlayerToken { get; private set; } = null;

        //whole object that the cursor is hovering 
        private List<GameObject> hoverObjects = new List<GameObject>();

        public bool IsInSubMenu { get => overrideInput != null; }

        /// <summary>
        /// Pool of reusable lists, one per nesting depth of ForEachCursorEvent, so a handler that
        /// triggers another dispatch gets its own list instead of overwriting the one being
        /// iterated.
        /// </summary>
        private List<List<ICursorEvent>> cursorEventList = new List<List<ICursorEvent>>();
        /// <summary>
        /// Grows the pool the first time a depth is reached, then clears and hands out the list for
        /// the current depth and advances the depth.
        /// </summary>
        private List<ICursorEvent> PushCursorEventStack()
        {
            if(cursorEventList.Count <= cursorEventStackIdx) {
                cursorEventList.Add(new List<ICursorEvent>());
            }
            var ret = cursorEventList[cursorEventStackIdx++];
            ret.Clear();
            return ret;
        }

        /// <summary>
        /// Calls must pair with PushCursorEventStack; a depth below zero is only logged.
        /// </summary>
        private void PopCursorEventStack()
        {
            --cursorEventStackIdx;
            if(cursorEventStackIdx < 0) {
                Debug.LogError("Cursor event stack operations mismatch");
            }
        }

        /// <summary>
        /// A slot pushed through PushSlotHandling takes precedence over the cursor's own playerSlot
        /// until popped.
        /// </summary>
        public PlayerSlotContainer ActiveSlot {
            get {
                if(otherSlot != null) {
                    return otherSlot;
                }
                return playerSlot;
            }
        }
        #region Cursor Movement
        /// <summary>
        /// Kept apart from the transform; the clamp below runs after the transform is written, so
        /// it takes effect from the next move.
        /// </summary>
        private Vector2 cursorPos;

        /// <summary>
        /// Falls back to an Image on this object; with no controller bound yet the cursor starts
        /// inactive and hidden.
        /// </summary>
        void Start()
        {
            if (cursorImage == null) {
                cursorImage = this.gameObject.GetComponent<Image>();
            }
            if (controller == null) {
                Deactivate();
            }
        }

        Vector2 movement;
        Vector2 velocity;
        /// <summary>
        /// Smooths from the controller's current stick magnitude toward dir, with velocity carried
        /// across calls. Example: movement (1,0), speed 800, dt 0.016 moves the cursor 12.8 units
        /// right.
        /// </summary>
        private void MoveCursor(Vector2 dir, float dt)
        {
            Vector2 oldPos = new Vector2(cursorPos.x, cursorPos.y);

            movement = Vector2.SmoothDamp(controller.MenuCurrentCtrlMagnitude(), dir, ref velocity, smoothTime);
            var speed = getCurrentSpeed();
            cursorPos += new Vector2(movement.x, movement.y) * speed * dt;
            gameObject.transform.localPosition = cursorPos;

            if (oldPos.Equals(cursorPos)) {
                currentSpeed = 0f;
            }

            // Limits the position to half the canvas size around the local origin; a 1920-wide
            // canvas gives x in [-960, 960].
            cursorPos.x = Mathf.Clamp(cursorPos.x, -gs.canvasRect.rect.width / 2, gs.canvasRect.rect.width / 2);
            cursorPos.y = Mathf.Clamp(cursorPos.y, -(gs.canvasRect.rect.height / 2), gs.canvasRect.rect.height / 2);
        }

        /// <summary>
        /// Example with startSpeed 200, acceleration 50, fast cap 1000: the first call gives
        /// max(200, 50) = 200, then 250, 300, and so on up to 1000. While hovering, the slow cap
        /// applies instead.
        /// </summary>
        private float getCurrentSpeed() {            
            currentSpeed += acceleration;
            currentSpeed = Mathf.Max(startSpeed, currentSpeed);
            float max = hoverObjects.Count > 0 ? slowCursorSpeed : fastCursorSpeed;
            currentSpeed = Mathf.Min(currentSpeed, max);

            return currentSpeed;
        }
        #endregion
        #region Button Activaion
        /// <summary>
        /// Reads one event on unscaled time so the menu still responds when time scale is 0.
        /// Exceptions are logged so the event is always recycled.
        /// </summary>
        private void UpdateOverride(MenuSystem sys)
        {
            MenuInputEvent ev;
            if (menuInput.Update(out ev, Time.unscaledDeltaTime))
            {
                try
                {
                    overrideInput.ConsumeInput(new MenuSystem.UpdContext(sys, sys.sharedState), ev);
                }
                catch(Exception e) {
                    Debug.LogException(e);
                }
                finally
                {
                    menuInput.RecycleEvent(ev);
                }
            }
            // Checked again so the per-update call is skipped once the override has been set to
            // null.
            if (overrideInput != null)
            {
                overrideInput.MenuStateUpdate(new MenuSystem.UpdContext(sys, sys.sharedState));
            }
        }

        /// <summary>
        /// Yes is tested first; because of the else-if, a No button is only examined when Yes was
        /// not consumed.
        /// </summary>
        private void CheckActions(MenuSystem sys, MenuInputEvent inputEv)
        {
            if(inputEv.ConsumeButton(MenuAction.ActionButton.Yes))
            {
                if(hoverObjects.Count > 0)
                {
                    // The most recently entered hover object acts by default.
                    GameObject actingObject = hoverObjects[hoverObjects.Count - 1];
                    var charData = GetHoveredCharacterSlotData();
                    // While a token is held, the last hovered character slot takes over as the
                    // target.
                    if (currentPlayerToken != null && charData != null) {
                        actingObject = charData.gameObject;
                    }
                    var ctx = new MenuSystem.UpdContext(sys, sys.sharedState);
                    // ICursorEvent handlers run before the object's MenuAction fires.
                    ForEachCursorEvent(actingObject, (i, mc) => i.CursorClick(ctx, mc));

                    MenuAction ma = actingObject.GetComponent<MenuAction>();
                    if (ma != null)
                    {
                        ma.Happen(new MenuSystem.UpdContext(sys, sys.sharedState));
                    }
                }
            }
            else if(inputEv.ConsumeButton(MenuAction.ActionButton.No)) {
                // Callback supplied to Activate; stays null if the cursor was never activated with
                // one.
                if(onClickedNo != null) {
                    onClickedNo(this);
                }
            }
        }

        /// <summary>
        /// Returns the last match in hover order, or null when no hovered object has the component.
        /// </summary>
        private CharacterSlotData GetHoveredCharacterSlotData() {
            CharacterSlotData ret = null;
            foreach (var hobj in hoverObjects) {
                var cc = hobj.GetComponent<CharacterSlotData>();
                if (cc != null) {
                    ret = cc;
                }
            }
            return ret;
        }
        #endregion
        #region Activation
        private Action<CursorMovement> onClickedNo;

        /// <summary>
        /// The override path returns early, so no clicks or movement happen in a submenu. Movement
        /// uses scaled Time.deltaTime, so the cursor stops while time scale is 0.
        /// </summary>
        public void Refresh(MenuSystem sys) {
            if (overrideInput != null) {
                UpdateOverride(sys);
                return;
            }
            MenuInputEvent ev;
            if (menuInput.Update(out ev, Time.unscaledDeltaTime)) {
                try {
                    CheckActions(sys, ev);
                }
                catch(Exception e) {
                    Debug.LogException(e);
                }
                finally {
                    menuInput.RecycleEvent(ev);
                }
            }
            MoveCursor(menuInput.MoveDir, Time.deltaTime);
        }

        public void Show()
        {
            this.gameObject.SetActive(true);
        }

        public void Hide()
        {
            this.gameObject.SetActive(false);
        }


       
        /// <summary>
        /// playerSlot must already be set and hold a playerToken, since both are dereferenced here.
        /// Color and sprite come from the slot's index, not from playerIndex. Index 0 gives the
        /// abbreviation followed by 1.
        /// </summary>
        public void Activate(int playerIndex, GameController ctrl, Color color, Action<CursorMovement> onNo)
        {
            menuInput.Reassign(ctrl);
            controller = ctrl;

            playerNumber = playerIndex;
            playerSlot.SetState(PlayerSlotContainer.State.PlayerSlot, null);
            cursorTextContent.SetString(Localization.GetText("abbr_player") + (playerIndex + 1));
            cursorColoredText.color = GetPlayerSlotColor(playerSlot);
            cursorImage.sprite = GetPlayerSlotSprite(playerSlot);

            SetCurrentPlayerToken(playerSlot.playerToken);

            currentPlayerToken.gameObject.SetActive(true);
            onClickedNo = onNo;
           
            Activate();
        }

        /// <summary>
        /// Only flags and shows the cursor; it binds no controller.
        /// </summary>
        public void Activate() {
            cursorActive = true;
            Show();
        }

        public void Deactivate()
        {
            cursorActive = false;
            Hide();
        }
        #endregion
        #region Input Override
        public void OnTriggerEnter2D(Collider2D collision)
        {
            // The hover list keeps entry order, which decides the acting object in CheckActions.
            hoverObjects.Add(collision.gameObject);
            ForEachCursorEvent(collision.gameObject, (i, mc) => i.OnHoverOver(mc));
        }
        private void OnTriggerExit2D(Collider2D collision)
        {
            // Only tracked objects raise OnHoverOut, and only their first occurrence is removed.
            int idx = hoverObjects.IndexOf(collision.gameObject);
            if(idx != -1)
            {
                hoverObjects.RemoveAt(idx);
                ForEachCursorEvent(collision.gameObject, (i, mc) => i.OnHoverOut(mc));
            }
        }
        private void ForEachCursorEvent(GameObject go, Action<ICursorEvent, CursorMovement> func)
        {
            var cursorEvents = PushCursorEventStack();
            // Fills the pooled list for this depth with every ICursorEvent on the object.
            go.GetComponents(cursorEvents);
            foreach (var e in cursorEvents)
            {
                func(e,this);
            }
            PopCursorEventStack();
        }

        /// <summary>
        /// Replaces any current override without stacking it, then hides the cursor.
        /// </summary>
        public void PushInputOverride(MenuInputFlow input)
        {
            overrideInput = input;
            Hide();
        }
        public void PopInputOverride(MenuInputFlow input)
        {
            // Ignores a pop for a flow that is no longer the current override.
            if(overrideInput == input)
            {
                overrideInput = null;
                Show();
            }
        }
        #endregion 
        #region Slot Handling
        private int cursorEventStackIdx = 0;
        private PlayerSlotContainer otherSlot;

        /// <summary>
        /// Labels the cursor with the CPU text and the slot number, so index 2 shows 3.
        /// </summary>
        public void PushCPUHandling(PlayerSlotContainer slot)
        {
            PushSlotHandling(slot, Localization.GetText("menu_cpu") + (slot.playerSlotIndex + 1));
        }

        public void PushSlotHandling(PlayerSlotContainer slot, string text) 
        {
            // Popping first restores the saved player visuals, so they are saved again below
            // rather than the previous slot's.
            if(otherSlot != null)
            {
                PopSlotHandling();
            }
            otherSlot = slot;
            // oldText being null means nothing is saved yet; this keeps the player's own look
            // across repeated pushes.
            if(oldText == null)
            {
                oldText = cursorColoredText.text;
                oldColor = cursorColoredText.color;
            }
            if(oldSprite == null)
            {
                oldSprite = cursorImage.sprite;
            }
            cursorTextContent.SetString(text);
            cursorColoredText.color = GetPlayerSlotColor(slot);
            cursorImage.sprite = GetPlayerSlotSprite(slot);
        }

        /// <summary>
        /// Returns whether a slot was being handled; visuals are restored and the saved state is
        /// reset to its empty markers.
        /// </summary>
        public bool PopSlotHandling()
        {
            if(otherSlot != null)
            {
                otherSlot = null;
                cursorTextContent.SetString(oldText);
                //For some reason when you disable this script the text will set the color back to white
                cursorColoredText.color = oldColor;
                cursorImage.sprite = oldSprite;
                oldText = null;
                oldColor = p1CursorColor;
                oldSprite = null;
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Indices outside 0 to 3 fall back to the player 1 color.
        /// </summary>
        Color GetPlayerSlotColor(PlayerSlotContainer playerSlotContainer)
        {
            Color color = p1CursorColor;

            switch (playerSlotContainer.playerSlotIndex)
            {
                case 0:
                    color = p1CursorColor;
                    break;
                case 1:
                    color = p2CursorColor;
                    break;
                case 2:
                    color = p3CursorColor;
                    break;
                case 3:
                    color = p4CursorColor;
                    break;
            }

            return color;
        }
        /// <summary>
        /// Indices outside 0 to 3 give a null sprite.
        /// </summary>
        Sprite GetPlayerSlotSprite(PlayerSlotContainer playerSlotContainer)
        {
            Sprite sprite = null;

            switch (playerSlotContainer.playerSlotIndex)
            {
                case 0:
                    sprite = p1CursorSprite;
                    break;
                case 1:
                    sprite = p2CursorSprite;
                    break;
                case 2:
                    sprite = p3CursorSprite;
                    break;
                case 3:
                    sprite = p4CursorSprite;
                    break;
            }

            return sprite;
        }


        /// <summary>
        /// Shows the character's background on the token's slot and parents the token under
        /// tokenParent at the local origin. Its collider stays off until ReleasePlayerToken.
        /// </summary>
        public void SetCurrentPlayerToken(PlayerToken playerToken)
        {
            currentPlayerToken = playerToken;
            currentPlayerToken.playerSlot.backgroundImage.SetSprite(CharactersDataPreload.GetCharacterUIElement(currentPlayerToken.playerSlot.randomCharacterMetData.id).PlayerSlotBackground);
            currentPlayerToken.transform.SetParent(tokenParent, false);
            currentPlayerToken.transform.localPosition = Vector2.zero;
            currentPlayerToken.circleCollider2D.enabled = false;
        }

        public void ReleasePlayerToken()
        {
            if(currentPlayerToken)
            {
                currentPlayerToken.circleCollider2D.enabled = true;
                // Keeps the world position, so the token stays where the cursor left it.
                currentPlayerToken.transform.SetParent(currentPlayerToken.originalParent, true);
                currentPlayerToken = null;
            }
        }

        /// <summary>
        /// The zero-delay Invoke turns the collider back on in a later update, so overlaps are
        /// detected afresh instead of persisting.
        /// </summary>
        public void ResetColliders()
        {
            collider.enabled = false;
            Invoke(nameof(SetColliderOn), 0f);
        }

        void SetColliderOn()
        {
            collider.enabled = true;
        }

        public void OnStopShowingCharacterSlotBackgroundTimerFinished()
        {
            // Reverts to the default background only when the held token's slot has no selected
            // character.
            if (currentPlayerToken && !currentPlayerToken.playerSlot.characterIsSelected)
            {
                currentPlayerToken.playerSlot.backgroundImage.image.sprite = currentPlayerToken.playerSlot.DefaultBackground;
            }
        }

        /// <summary>
        /// Rebinds input only; slot visuals and the held token are untouched.
        /// </summary>
        public void AssignController(GameController gc)
        {
            menuInput.Reassign(gc);
            controller = gc;
        }

        /// <summary>
        /// Saved player visuals while another slot is handled; null marks that nothing is saved.
        /// </summary>
        private string oldText;
        private Color oldColor;
        private Sprite oldSprite;
    }
}

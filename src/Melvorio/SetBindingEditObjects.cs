/*
 * Runs the controller binding editor for one player slot. Show copies the slot controller's
 * bindings into a slot-name-to-action map and into one slot list per editable action, fills one
 * edit button per list, and wires done, cancel and default. Edits go through BindingCallback,
 * which keeps the map, the lists and the buttons in step and marks the state changed. Done closes,
 * pushes the map to the controller and saves only if something changed; cancel closes without
 * pushing, and the next Show rebuilds everything from the controller.
 */
namespace Melvorio {
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

using Object = UnityEngine.Object;

public class SetBindingEditObjects : MonoBehaviour
{
    /// <summary>
    /// Actions that get an edit button, in display order; bindings of other actions are kept in the
    /// map but get no list.
    /// </summary>
    private static readonly GIA[] wantEditBindings = {
        GIA.Attack, GIA.Strong, GIA.Special, GIA.Jump,
        GIA.Defend,
        GIA.GrabMacro, GIA.Fun, GIA.Taunt
    };

    [SerializeField]
    private PlayerSlotContainer playerSlot;

    [SerializeField]
    private EditBindingContainer editButtonObj;

    [SerializeField]
    private Transform root;

    [SerializeField]
    private MenuActionFunc onDone;

    [SerializeField]
    private MenuActionFunc onCancel;

    [SerializeField]
    private MenuActionFunc onDefault;

    private List<EditBindingContainer> editBtnList = new List<EditBindingContainer>();
    /// <summary>
    /// Slot name to bound action, the form the controller loads back in PushCurrentBindings.
    /// </summary>
    private Dictionary<string, GIA> editBindsDict = new Dictionary<string, GIA>();
    private List<ControlBindingList> editBindsLists = new List<ControlBindingList>();

    private GameController currCtrl;
    /// <summary>
    /// Set by edits that change the map and cleared on rebuild and push, so done only saves real
    /// changes.
    /// </summary>
    private bool changed;
    
    public PlayerSlotContainer Slot => playerSlot;
    public bool Opened => gameObject.activeInHierarchy;
    
    
    private bool TryGetBindList(GIA act, out ControlBindingList cbl)
    {
        // Linear search over the editable lists; any action outside wantEditBindings gives false.
        for (int i = editBindsLists.Count, j = 0;  j < i;  j++) {
            ControlBindingList cbl2 = editBindsLists[j];
            if (cbl2.action == act) {
                cbl = cbl2;
                return true;
            }
        }
        cbl = null;
        return false;
    }

    public void Show(Action onMenuDone)
    {
        SetCurrentBindings();
        gameObject.SetActive(true);

        // The window closes before the push, and onMenuDone runs last, so the caller's cleanup
        // follows the save.
        onDone.Func = (_) => {
            gameObject.SetActive(false);
            PushCurrentBindings();
            onMenuDone();
        };

        if (onCancel != null) {
            onCancel.Func = (_) => {
                gameObject.SetActive(false);
                onMenuDone();
            };
        }

        if (onDefault != null) {
            // Resets the controller to defaults, rebuilds the lists from them and saves at once;
            // the rebuild clears changed, so a later done does not save again.
            onDefault.Func = (_) => {
                currCtrl.AssignDefaults();
                // No need to push current bindings, it's either this or exitting menu to regular too.
                SetCurrentBindings();
                currCtrl.SaveCurrentConfig();
                Debug.Log("Controller mapping reverted to default and saved");
            };
        }
    }

    private void PushCurrentBindings()
    {
        // Nothing is loaded or saved unless an edit changed the map.
        if (!changed) {
            return;
        }
        changed = false;
        currCtrl.loadBinding(editBindsDict);
        currCtrl.SaveCurrentConfig();
        Debug.Log("Controller mapping updated");
    }

    private void SetCurrentBindings()
    {
        SetUpGame.PlayerSetup ps = playerSlot.PlayerSetup;
        GameController ctrl = ps.ctrl;
        ControlBinding[] arr = ctrl.Bindings;
        
        editBindsLists.Clear();
        for (int ai = 0;  ai < wantEditBindings.Length;  ai++) {
            ControlBindingList cbl = new ControlBindingList();
            cbl.action = wantEditBindings[ai];
            editBindsLists.Add(cbl);
        }

        editBindsDict.Clear();
        for (int i = 0;  i < arr.Length;  i++) {
            ControlBinding cb = arr[i];
            editBindsDict[cb.slotName] = cb.action;
            if (TryGetBindList(cb.action, out ControlBindingList cbl)) {
                cbl.slots.Add(cb.slotName);
            }
        }
        
        currCtrl = ctrl;
        changed = false;

        ArrayUtility.MapComponentPool(editButtonObj, editBtnList, editBindsLists, (EditBindingContainer btn, ControlBindingList data) => {
            // Each button gets its list and the controller, with BindingCallback as the handler
            // for presses.
            btn.Apply(data, ctrl, BindingCallback);
        }, root);
    }

    private void BindingCallback(string btn, EditBindingContainer editBindingContainer)
    {
        // Called with the slot name that was pressed and the button of the action being edited.
        ControlBindingList curBindList = editBindingContainer.ctrlList;
        
        if (editBindsDict.TryGetValue(btn, out GIA existing)) {
            // Slots bound to Pause are never taken over.
            if (existing == GIA.Pause) { //First slot index is for Pause binding, keep that binding, but allow bindings shifting
                return;
            }
            
            if (existing != curBindList.action)
            {
                // When the owning action has no editable list, nothing changes.
                if (TryGetBindList(existing, out ControlBindingList existingBindList)) {
                    // If the other action keeps a slot afterwards, the slot just moves: with Jump
                    // [A, B] and Attack [C], pressing A for Attack gives Jump [B] and Attack [C,
                    // A].
                    if (existingBindList.slots.Count > 1) {
                        existingBindList.slots.Remove(btn);
                        curBindList.slots.Add(btn);
                        editBindsDict[btn] = curBindList.action;
                        editBindingContainer.UpdateSlot(curBindList, currCtrl);
                        foreach (EditBindingContainer ebc in editBtnList) {
                            if (ebc.ctrlList.action == existing) {
                                ebc.UpdateSlot(existingBindList, currCtrl);
                                break;
                            }
                        }
                        changed = true;
                        return;
                    } else {
                        // If it is the other action's only slot, the two swap: the current
                        // action's last slot goes to the other action so it stays bound. With Jump
                        // [A] and Attack [C], pressing A for Attack gives Jump [C] and Attack [A].
                        if (curBindList.slots.Count > 0)
                        {
                            string last = curBindList.slots[curBindList.slots.Count - 1];
                            existingBindList.slots.Remove(btn);
                            existingBindList.slots.Add(last);
                            curBindList.slots.Remove(last);
                            curBindList.slots.Add(btn);
                            editBindsDict[btn] = curBindList.action;
                            editBindsDict[last] = existingBindList.action;
                            editBindingContainer.UpdateSlot(curBindList, currCtrl);
                            foreach (EditBindingContainer ebc in editBtnList) {
                                if (ebc.ctrlList.action == existing) {
                                    ebc.UpdateSlot(existingBindList, currCtrl);
                                    break;
                                }
                            }
                            changed = true;
                            return;
                        }
                        else
                        {
                            // When the current action has no slot to give back, the slot moves
                            // anyway and the other action is left with none.
                            existingBindList.slots.Remove(btn);
                            curBindList.slots.Add(btn);
                            editBindsDict[btn] = curBindList.action;
                            editBindingContainer.UpdateSlot(curBindList, currCtrl);
                            foreach (EditBindingContainer ebc in editBtnList) {
                                if (ebc.ctrlList.action == existing) {
                                    ebc.UpdateSlot(existingBindList, currCtrl);
                                    break;
                                }
                            }
                            changed = true;
                            return;
                        }
                        
                    }
                }
            }
            else
            {
                // A slot the action already owns is moved to the end of its list, without marking
                // a change.
                curBindList.slots.Remove(btn);
                curBindList.slots.Add(btn);
                editBindingContainer.UpdateSlot(curBindList, currCtrl);
                return;
            }
        }
        else
        {
            // A slot name missing from the map is simply added to the current action.
            curBindList.slots.Add(btn);
            editBindsDict[btn] = curBindList.action;
            editBindingContainer.UpdateSlot(curBindList, currCtrl);
            changed = true;
        }
    }
}
}

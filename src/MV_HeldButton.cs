/*
 * Invokes onHeld on every selected-object update while the pointer is down on this object, so a
 * held button repeats its action each frame. FormerlySerializedAs lets data saved under onClick
 * load into onHeld.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;

public class MV_HeldButton : MonoBehaviour, IUpdateSelectedHandler, IPointerDownHandler, IPointerUpHandler
{
    [FormerlySerializedAs("onClick")] [SerializeField] private Button.ButtonClickedEvent onHeld = new Button.ButtonClickedEvent();

    private bool isHolding = false;

    public void OnPointerDown(PointerEventData data)
        => isHolding = true;
    public void OnPointerUp(PointerEventData data)
        => isHolding = false;

    public void OnUpdateSelected(BaseEventData data)
    {
        if (isHolding)
            onHeld.Invoke();
    }
}

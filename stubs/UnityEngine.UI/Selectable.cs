// Stand-in for UnityEngine.UI's selectables (Unity is not available here): they hold their state and raise their
// events; where the scene holds an EventSystem, a move goes to the nearest interactable Selectable that way, and a
// submit clicks a Button or flips a Toggle.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, IMoveHandler
    {
        public bool interactable = true;
        public Image image;

        public bool IsInteractable() => interactable && isActiveAndEnabled;

        // The selection moves to the active, interactable Selectable ahead in the direction, the nearest counting
        // twice what lies off to the side.
        public virtual void OnMove(AxisEventData eventData)
        {
            Vector3 way = eventData.moveDir == MoveDirection.Left ? Vector3.left : eventData.moveDir == MoveDirection.Right ? Vector3.right
                : eventData.moveDir == MoveDirection.Up ? Vector3.up : Vector3.down;
            Selectable best = null;
            float bestScore = float.MaxValue;
            foreach (var other in FindObjectsOfType<Selectable>())
            {
                Vector3 to = other.transform.position - transform.position;
                float ahead = Vector3.Dot(to, way);
                float score = ahead + 2f * (to - ahead * way).magnitude;
                if (other != this && other.IsInteractable() && ahead > 0.01f && score < bestScore)
                {
                    best = other;
                    bestScore = score;
                }
            }
            if (best != null && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(best.gameObject);
            }
        }
    }

    public class Button : Selectable, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public void OnSubmit(BaseEventData eventData)
        {
            if (IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable, ISubmitHandler
    {
        private bool m_IsOn;

        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn != value)
                {
                    m_IsOn = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (IsInteractable())
            {
                isOn = !isOn;
            }
        }
    }
}

// Stand-in for UnityEngine.EventSystems (Unity is not available here): the base class of UI components, the event data,
// the handler interfaces, and the EventSystem with its StandaloneInputModule, which take the keyboard for the UI of a
// scene that holds them: a selected object, the arrows to move the selection, Submit (Return, Space) and Cancel
// (Escape). A scene without an EventSystem sends no UI events.
using System;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }

    public class BaseEventData
    {
    }

    public class PointerEventData : BaseEventData
    {
    }

    public enum MoveDirection
    {
        Left,
        Up,
        Right,
        Down,
        None
    }

    public class AxisEventData : BaseEventData
    {
        public MoveDirection moveDir;
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IUpdateSelectedHandler : IEventSystemHandler
    {
        void OnUpdateSelected(BaseEventData eventData);
    }

    public interface IMoveHandler : IEventSystemHandler
    {
        void OnMove(AxisEventData eventData);
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public interface ICancelHandler : IEventSystemHandler
    {
        void OnCancel(BaseEventData eventData);
    }

    // The scene's event system: the selected object (the first selected one from its Start), and the input module beside
    // it, which it runs each frame.
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject firstSelectedGameObject { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }

        void OnEnable()
        {
            current = this;
        }

        void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
        }

        void Start()
        {
            if (currentSelectedGameObject == null)
            {
                SetSelectedGameObject(firstSelectedGameObject);
            }
        }

        void Update()
        {
            if (current == this)
            {
                GetComponent<BaseInputModule>()?.Process();
            }
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();

        // Sends an event to the components of an active object that handle it.
        protected static void Execute<T>(GameObject target, Action<T> send) where T : class, IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy)
            {
                return;
            }
            foreach (var handler in target.GetComponents<T>())
            {
                if (!(handler is Behaviour b) || b.isActiveAndEnabled)
                {
                    send(handler);
                }
            }
        }
    }

    // The keyboard's UI input: each frame the selected object gets OnUpdateSelected; an arrow sends it a move, Return or
    // Space a submit and a pointer down (a pointer up when released), Escape a cancel. With no active object selected, an
    // arrow or Submit selects the first selected object, or else the first active, interactable Selectable.
    public class StandaloneInputModule : BaseInputModule
    {
        static readonly KeyCode[] submitKeys = { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Space };
        GameObject pressed;

        public override void Process()
        {
            var system = GetComponent<EventSystem>();
            GameObject selected = system.currentSelectedGameObject;
            Execute<IUpdateSelectedHandler>(selected, h => h.OnUpdateSelected(new BaseEventData()));
            if (pressed != null && !Array.Exists(submitKeys, Input.GetKey))
            {
                Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(new PointerEventData()));
                pressed = null;
            }
            MoveDirection move = Input.GetKeyDown(KeyCode.LeftArrow) ? MoveDirection.Left : Input.GetKeyDown(KeyCode.RightArrow) ? MoveDirection.Right
                : Input.GetKeyDown(KeyCode.UpArrow) ? MoveDirection.Up : Input.GetKeyDown(KeyCode.DownArrow) ? MoveDirection.Down : MoveDirection.None;
            bool submit = Array.Exists(submitKeys, Input.GetKeyDown);
            if ((move != MoveDirection.None || submit) && (selected == null || !selected.activeInHierarchy))
            {
                system.SetSelectedGameObject(First(system));
                return;
            }
            if (move != MoveDirection.None)
            {
                Execute<IMoveHandler>(selected, h => h.OnMove(new AxisEventData { moveDir = move }));
            }
            if (submit)
            {
                Execute<ISubmitHandler>(selected, h => h.OnSubmit(new BaseEventData()));
                Execute<IPointerDownHandler>(selected, h => h.OnPointerDown(new PointerEventData()));
                pressed = selected;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Execute<ICancelHandler>(selected, h => h.OnCancel(new BaseEventData()));
            }
        }

        static GameObject First(EventSystem system)
        {
            GameObject first = system.firstSelectedGameObject;
            if (first != null && first.activeInHierarchy)
            {
                return first;
            }
            return Array.Find(Object.FindObjectsOfType<Selectable>(), s => s.IsInteractable())?.gameObject;
        }
    }
}

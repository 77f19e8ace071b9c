/*
 * Menu action that invokes a serialized UnityEvent, so listeners wired in the inspector run when
 * the action happens.
 */
namespace Melvorio{

using UnityEngine.Events;
using UnityEngine;

public class MenuActionSendEvent : MenuAction{
    [SerializeField] private UnityEvent _event;

    public override void Happen(MenuSystem.UpdContext upd) {
        _event.Invoke();
    }
}

}

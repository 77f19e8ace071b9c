/*
 * Menu actions that run a callback assigned in code, such as ArcadeGameOverScreen binding
 * Continue. The fallback variant delegates to another action when no callback is set.
 */
namespace Melvorio {
using System;

public class MenuActionFunc : MenuAction {
    public bool _oneshot = false;
    public object State { get; set; }
    public Action<object> Func { get; set; }
    
    public void SetFunc(Action<object> func, object state = null) {
        Func = func;
        State = state;
    }

    public override void Happen(MenuSystem.UpdContext upd) {
        if (Func != null) {
            // Func is cleared before the call, so a oneshot callback that assigns a new Func
            // inside itself keeps that new Func.
            Action<object> done = Func;
            if(_oneshot) Func = null;
            done(State);
        }
    }
}

public class MenuActionFuncFallback : MenuActionFunc {
    public MenuAction _fallback;

    public override void Happen(MenuSystem.UpdContext upd) {
        // Once a oneshot callback has run, later triggers go to _fallback instead.
        if (Func != null) {
            base.Happen(upd);
		} else if (_fallback != null) {
			_fallback.Happen(upd);
        }
    }
}
}

/*
 * Each update it mirrors another object's active state, updates its tracker, and optionally snaps
 * its own height to a target transform's y while keeping its x and z.
 */
using UnityEngine;

namespace Melvorio {
  public class ShadowTracker : UpdateMe {
    [SerializeField] TrackTransformMB tracker;
    [SerializeField] GameObject matchActiveState;
    [SerializeField] Transform matchObjPosY;
    public override void upd(float dt) {
      // matchActiveState and tracker are used without null checks; only matchObjPosY is optional.
      gameObject.SetActive(matchActiveState.activeInHierarchy);
      tracker.upd(dt);
      if(matchObjPosY!=null) {
        Vector3 pos = transform.position;
        pos.y = matchObjPosY.position.y;
        transform.position = pos;
      }
    }
  }
}

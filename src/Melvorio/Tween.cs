/*
 * Static easing helpers. The float overload forwards to EliasEase. The vector overloads ease each
 * component independently with the same t and ease, building the result from a zero vector.
 */
namespace Melvorio {

using UnityEngine;

public class Tween {
	public static float Tw(float a0, float a1, float t, EliasEase.Ease ease) {
		return EliasEase.Evaluate(a0, a1, t, ease);
	}

	public static Vector2 Tw(Vector2 v0, Vector2 v1, float t, EliasEase.Ease ease) {
		Vector2 value = Vector2.zero;
		value.x = Tw(v0.x, v1.x, t, ease);
		value.y = Tw(v0.y, v1.y, t, ease);
		return value;
	}

	public static Vector3 Tw(Vector3 v0, Vector3 v1, float t, EliasEase.Ease ease) {
		Vector3 value = Vector3.zero;
		value.x = Tw(v0.x, v1.x, t, ease);
		value.y = Tw(v0.y, v1.y, t, ease);
		value.z = Tw(v0.z, v1.z, t, ease);
		return value;
	}
}

}

/*
 * Keeps a MenuIntSource and a MenuBoolSource in step in both directions: any positive int reads as
 * true, and true and false write 1 and 0.
 */
using UnityEngine;

namespace Melvorio
{

public class MenuIntToBoolContent : MonoBehaviour
{
	[SerializeField]
	private MenuIntSource _from;

	[SerializeField]
	private MenuBoolSource _to;

	private MenuValueSource<int>.Tag intTag;

	private MenuValueSource<bool>.Tag boolTag;

	private static bool IntToBool(int v)
	{
		return v > 0;
	}

	private static int BoolToInt(bool v)
	{
		if (!v)
		{
			return 0;
		}
		return 1;
	}

	private void Awake()
	{
		// The int source is first seeded from the bool's current value, then both sides are
		// registered, so they agree before any change arrives.
		intTag = _from.PushAndRegister(BoolToInt(_to.CurrentValue), IntUpdated, this);
		boolTag = _to.RegisterListener(BoolUpdated, this);
	}

	private void OnDestroy()
	{
		intTag.Clear();
		intTag = null;
		boolTag.Clear();
		boolTag = null;
	}

	private void BoolUpdated(bool value, object ctx)
	{
		// Writing through a Tag skips that Tag's own callback, so setting the int here doesn't
		// call IntUpdated back; the ctx test also drops changes tagged with this component.
		if (ctx as MenuIntToBoolContent != this)
		{
			intTag.Value = BoolToInt(value);
		}
	}

	private void IntUpdated(int value, object ctx)
	{
		if (ctx as MenuIntToBoolContent != this)
		{
			boolTag.Value = IntToBool(value);
		}
	}
}
}

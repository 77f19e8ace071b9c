/*
 * Shows a MenuFloatSource value as text, scaled by a multiplier (100 by default) and rounded to
 * the set number of decimals. It subscribes in Awake, draws the current value once, and
 * unsubscribes on destroy.
 */
using UnityEngine;

namespace Melvorio
{

public class MenuFloatStringContent : MonoBehaviour
{
	[SerializeField]
	private MenuFloatSource _source;

	[SerializeField]
	private MenuTextContent _text;

	[SerializeField]
	private int _decimals;

	[SerializeField]
	private float _multiplier = 100f;

	private MenuValueSource<float>.Tag srcTag;

	private void Awake()
	{
		srcTag = _source.RegisterListener(Updated);
		Updated(_source.CurrentValue);
	}

	private void OnDestroy()
	{
		srcTag.Clear();
	}

	private void Updated(float v)
	{
		if (_decimals <= 0)
		{
			// With no decimals the value goes through SetInt; e.g. 0.456 times 100 shows as 46.
			int num = Mathf.RoundToInt(v * _multiplier);
			_text.SetInt(num, null, null);
			return;
		}
		// E.g. v 0.12346, multiplier 100, 2 decimals: 12.346 times 100 gives 1234.6, which rounds
		// to 1235 and divides back to 12.35.
		float num2 = Mathf.Pow(10f, _decimals);
		v = Mathf.Round(v * _multiplier * num2) / num2;
		_text.SetString(v.ToString());
	}
}
}

/*
 * Positions a slider transform between start and end points by where the float value lies in the
 * MenuUpdateFloat's Min to Max range, moving it again on each change.
 */
using UnityEngine;

namespace Melvorio
{

public class MenuSlider : MonoBehaviour
{
	[SerializeField]
	private Transform _slider;

	[SerializeField]
	private Transform _start;

	[SerializeField]
	private Transform _end;

	[SerializeField]
	private MenuUpdateFloat _source;

	private MenuValueSource<float>.Tag srcTag;

	private void Awake()
	{
		srcTag = _source.Source.RegisterListener(SourceChanged);
		DoSetValue(srcTag.Value);
	}

	private void OnDestroy()
	{
		srcTag.Clear();
	}

	private void DoSetValue(float v)
	{
		// E.g. Min 0, Max 10 and v 2.5 give t 0.25, a quarter of the way from start to end;
		// Vector3.Lerp clamps t to 0 to 1.
		float t = (v - _source.Min) / (_source.Max - _source.Min);
		_slider.position = Vector3.Lerp(_start.position, _end.position, t);
	}

	private void SourceChanged(float newValue)
	{
		DoSetValue(newValue);
	}
}
}

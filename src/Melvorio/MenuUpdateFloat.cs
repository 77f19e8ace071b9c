/*
 * Lets left/right buttons change a float held by a MenuFloatSource in fixed steps, clamped to the
 * min/max range. The listener tag is obtained in Awake and cleared in OnDestroy, and every read
 * and write goes through it.
 */
using UnityEngine;

namespace Melvorio
{
	public class MenuUpdateFloat : MenuUpdatable
	{
		[SerializeField]
		float _minVal;
		[SerializeField]
		float _maxVal = 1;
		[SerializeField]
		float _step = .1f;
		[SerializeField]
		MenuAction.ActionButton _decBtn = MenuAction.ActionButton.Left;
		[SerializeField]
		MenuAction.ActionButton _incBtn = MenuAction.ActionButton.Right;

		[SerializeField]
		MenuFloatSource _source;
		MenuValueSource<float>.Tag srcTag;

        public MenuFloatSource Source => _source;
        public float Min => _minVal;
        public float Max => _maxVal;

		void Awake()
		{
			srcTag = _source.RegisterListener(SourceChanged);
		}

		void OnDestroy()
		{
			srcTag.Clear();
		}

		public override bool ConsumeInput(MenuSystem.UpdContext upd, MenuInputEvent ev)
		{
			// Decrement is checked first, so if one event matches both buttons, it lowers the
			// value.
			if (MenuAction.CheckButton(_decBtn, ev))
			{
				SetValue(srcTag.Value - _step);
				return true;
			}
			if (MenuAction.CheckButton(_incBtn, ev))
			{
				SetValue(srcTag.Value + _step);
				return true;
			}
			return false;
		}

		void SetValue(float v)
		{
			// For example, 0.95 + 0.1 gives 1.05, which is clamped to the default max of 1.
			v = Mathf.Clamp(v, _minVal, _maxVal);
			srcTag.Value = v;
		}

		void SourceChanged(float newValue)
		{
		}
	}
}

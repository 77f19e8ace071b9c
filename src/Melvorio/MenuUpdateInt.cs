/*
 * Steps an int held by a MenuIntSource with buttons, either clamping it to the range or wrapping
 * it around. The step grows with the event's tick level. Additional buttons in _addIncBtns also
 * increase the value. The listener tag is acquired in Awake and released in OnDestroy.
 */
using UnityEngine;

namespace Melvorio
{
	public class MenuUpdateInt : MenuUpdatable
	{
		[SerializeField]
		int _minValue = 1;
		[SerializeField]
		int _maxValue = 99;
		[SerializeField]
		int _step = 1;
		[SerializeField]
		int _tickLVL1AddStep;
		[SerializeField]
		int _tickLVL2AddStep;
		[SerializeField]
		bool _wrap;
		[SerializeField]
		MenuAction.ActionButton _decBtn = MenuAction.ActionButton.Left;
		[SerializeField]
		MenuAction.ActionButton _incBtn = MenuAction.ActionButton.Right;
		[SerializeField]
		MenuAction.ActionButton[] _addIncBtns;
		[SerializeField]
		MenuIntSource _source;
		MenuValueSource<int>.Tag srcTag;

		public int GetMaxValue()
		{
			return _maxValue;
		}

		/// <summary>
		/// Only the bounds change here; the current value is clamped or wrapped on the next
		/// SetValue.
		/// </summary>
		public void SetRange(int min, int max)
		{
			_minValue = min;
			_maxValue = max;
		}

		/// <summary>
		/// Level 0 gives _step and level 1 adds the level-1 bonus. Any other level adds both
		/// bonuses.
		/// </summary>
		int GetStep(int tickLevel)
		{
			if (tickLevel == 0)
				return _step;
			if (tickLevel == 1)
				return _step + _tickLVL1AddStep;
			return _step + _tickLVL1AddStep + _tickLVL2AddStep;
		}

		void Awake()
		{
			srcTag = _source.RegisterListener(Updated);
		}

		void OnDestroy()
		{
			srcTag.Clear();
		}

		public override bool ConsumeInput(MenuSystem.UpdContext upd, MenuInputEvent ev)
		{
			if (MenuAction.CheckButton(_decBtn, ev))
			{
				SetValue(srcTag.Value - GetStep(ev.TickLevel));
				return true;
			}
			if (MenuAction.CheckButton(_incBtn, ev))
			{
				SetValue(srcTag.Value + GetStep(ev.TickLevel));
				return true;
			}
			if (_addIncBtns != null && _addIncBtns.Length > 0)
			{
				foreach (MenuAction.ActionButton btn in _addIncBtns)
				{
					if (MenuAction.CheckButton(btn, ev))
					{
						SetValue(srcTag.Value + GetStep(ev.TickLevel));
						return true;
					}
				}
			}
			return false;
		}

		void SetValue(int newValue)
		{
			if (_wrap)
			{
				// The C# remainder keeps the sign of the dividend, so negative offsets need their
				// own branch. For example, with range 1..99, 100 gives ov 0, so the value becomes
				// 1. A value of 0 gives ov -1, so it becomes 99 + -1 + 1 = 99.
				int ov = (newValue - _minValue) % (_maxValue - _minValue + 1);
				if (ov < 0)
				{
					newValue = _maxValue + ov + 1;
				}
				else
				{
					newValue = _minValue + ov;
				}
			}
			else
			{
				newValue = Mathf.Clamp(newValue, _minValue, _maxValue);
			}
			srcTag.Value = newValue;
		}

		/// <summary>
		/// Uses the base _step, with no tick-level bonus.
		/// </summary>
		public void StepForward()
		{
			SetValue(srcTag.Value + _step);
		}

		public void StepBackward()
		{
			SetValue(srcTag.Value - _step);
		}

		void Updated(int value)
		{
		}
	}
}
